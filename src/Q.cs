using System;

namespace LunarSaver
{
    // A unit quaternion: an instance's rotation.
    internal struct Q
    {
        public float X, Y, Z, W;

        public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        public static readonly Q Id = new Q(0, 0, 0, 1);

        // angle radians about axis; callers pass the axis unnormalised
        public static Q Axis(V3 axis, float angle)
        {
            V3 n = axis.Norm;
            float s = (float)Math.Sin(angle / 2);
            return new Q(n.X * s, n.Y * s, n.Z * s, (float)Math.Cos(angle / 2));
        }

        // a * b turns by b first, then by a
        public static Q operator *(Q a, Q b)
        {
            return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                         a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                         a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                         a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }

        public static Q Slerp(Q a, Q b, float k)
        {
            float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            // q and -q are the same rotation: flip b to take the shorter arc
            if (d < 0) { d = -d; b = new Q(-b.X, -b.Y, -b.Z, -b.W); }
            float wa = 1 - k, wb = k;
            // nearly equal rotations blend linearly, since sin(th) nears zero
            if (d < 0.9995f)
            {
                float th = (float)Math.Acos(d), s = (float)Math.Sin(th);
                wa = (float)Math.Sin((1 - k) * th) / s;
                wb = (float)Math.Sin(k * th) / s;
            }
            var q = new Q(wa * a.X + wb * b.X, wa * a.Y + wb * b.Y, wa * a.Z + wb * b.Z, wa * a.W + wb * b.W);
            float l = (float)Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
            return new Q(q.X / l, q.Y / l, q.Z / l, q.W / l);
        }
    }
}
