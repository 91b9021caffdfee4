using System;
using System.Collections.Generic;

namespace LunarSaver
{
    // A closed outline: a Catmull-Rom spline through x,y pairs, sampled evenly by length.
    internal class Curve
    {
        const int SUB = 32;                  // spline pieces per segment while measuring
        readonly V3[] samples;               // evenly spaced round the outline

        public Curve(float[] xy, float scale, float step)
        {
            int n = xy.Length / 2;
            var dense = new List<V3>();
            for (int i = 0; i < n; i++)
                for (int j = 0; j < SUB; j++)
                    dense.Add(Spline(Point(xy, i - 1, scale), Point(xy, i, scale), Point(xy, i + 1, scale), Point(xy, i + 2, scale), j / (float)SUB));
            int m = dense.Count;
            float total = 0f;
            for (int i = 0; i < m; i++) total += (dense[(i + 1) % m] - dense[i]).Len;
            // a whole number of samples, each as near step apart as that allows
            int count = Math.Max(1, (int)Math.Round(total / step));
            float gap = total / count, at = 0f;    // at: length up to dense[k]
            samples = new V3[count];
            int k = 0;
            for (int s = 0; s < count; s++)
            {
                float seg = (dense[(k + 1) % m] - dense[k]).Len;
                while (at + seg < s * gap) { at += seg; k++; seg = (dense[(k + 1) % m] - dense[k]).Len; }
                samples[s] = V3.Lerp(dense[k], dense[(k + 1) % m], (s * gap - at) / seg);
            }
        }

        static V3 Point(float[] xy, int i, float scale)
        {
            int n = xy.Length / 2;
            i = (i % n + n) % n;
            return new V3(xy[2 * i] * scale, xy[2 * i + 1] * scale, 0f);
        }

        // uniform Catmull-Rom between p1 and p2
        static V3 Spline(V3 p0, V3 p1, V3 p2, V3 p3, float t)
        {
            return (p1 * 2f + (p2 - p0) * t + (p0 * 2f - p1 * 5f + p2 * 4f - p3) * (t * t) + (p1 * 3f - p0 - p2 * 3f + p3) * (t * t * t)) * 0.5f;
        }

        // The point at fraction u of the way round by length; u wraps.
        public V3 At(float u)
        {
            float f = (u - (float)Math.Floor(u)) * samples.Length;
            int i = Math.Min((int)f, samples.Length - 1);
            return V3.Lerp(samples[i], samples[(i + 1) % samples.Length], f - i);
        }
    }
}
