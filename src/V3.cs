/*
 * 3D vector holding a position or direction, with length, normalisation, sum, difference, scaling,
 * cross product and linear interpolation. Curve, Q and Choreo build points and rotations from it.
 */
using System;

namespace LunarSaver
{
    // A position or direction in scene space.
    internal struct V3
    {
        public float X, Y, Z;

        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public float Len { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
        /// <summary>
        /// Norm divides by Len, so a zero vector gives NaN components.
        /// </summary>
        public V3 Norm { get { float l = Len; return new V3(X / l, Y / l, Z / l); } }

        public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V3 operator *(V3 a, float k) { return new V3(a.X * k, a.Y * k, a.Z * k); }

        public static V3 Cross(V3 a, V3 b) { return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        /// <summary>
        /// k is not clamped: 0 gives a, 1 gives b, and values outside that range extrapolate.
        /// </summary>
        public static V3 Lerp(V3 a, V3 b, float k) { return a + (b - a) * k; }
    }
}
