// Stand-in for the saver's full-screen OpenGL window, which is not rebuilt here: a 1920x1080 screen
// that shows 60 frames to each second of saver time without real waiting, and in place of drawing
// prints one line of figures for each whole second.
using System;
using System.Globalization;

namespace LunarSaver
{
    internal class Screen
    {
        const int FPS = 60;
        public readonly float Aspect = 1920f / 1080f;
        readonly float seconds;              // how long the screen stays open
        int frame;

        public Screen(float seconds) { this.seconds = seconds; }

        public bool Open { get { return frame < seconds * FPS; } }
        public double Time { get { return frame / (double)FPS; } }

        public void Draw(Choreo choreo, Pose[] poses, int n, float swoop)
        {
            double t = Time;
            if (frame++ % FPS != 0) return;      // one line per whole second
            float[] pal = choreo.Palette(t);
            float x0 = float.MaxValue, x1 = float.MinValue, y0 = float.MaxValue, y1 = float.MinValue, size = 0f, glow = 0f;
            int tinted = 0;
            for (int i = 0; i < n; i++)
            {
                V3 p = poses[i].P;
                x0 = Math.Min(x0, p.X); x1 = Math.Max(x1, p.X);
                y0 = Math.Min(y0, p.Y); y1 = Math.Max(y1, p.Y);
                size += poses[i].S * choreo.KindSize(choreo.Kind[i]);
                glow += poses[i].Glow;
                if (poses[i].Tint > 0f) tinted++;
            }
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "t={0} n={1} swoop={2:0.00} bg={3:0.000},{4:0.000},{5:0.000} x={6:0.00}..{7:0.00} y={8:0.00}..{9:0.00} size={10:0.000} glow={11:0.00} tinted={12}",
                (int)t, n, swoop, pal[6], pal[7], pal[8], x0, x1, y0, y1, size / n, glow / n, tinted));
        }
    }
}
