using System.Globalization;

namespace LunarSaver
{
    // Starts the saver: LunarSaver [seconds] [density] [scene-seconds]
    internal static class Program
    {
        static void Main(string[] args)
        {
            var inv = CultureInfo.InvariantCulture;
            var st = new Settings();
            if (args.Length > 1) st.DensityScale = float.Parse(args[1], inv);
            if (args.Length > 2) st.SceneSeconds = float.Parse(args[2], inv);
            // by default the screen stays open for one whole cycle of the three scenes
            float seconds = args.Length > 0 ? float.Parse(args[0], inv) : 3 * st.SceneSeconds;
            var screen = new Screen(seconds);
            var choreo = new Choreo(screen.Aspect, st);
            while (screen.Open)
            {
                Pose[] poses; float swoop;
                int n = choreo.Evaluate(screen.Time, out poses, out swoop);
                screen.Draw(choreo, poses, n, swoop);
            }
        }
    }
}
