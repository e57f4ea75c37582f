// Stand-in for the Unity engine (UnityEngine), which can't be had here: the vector, rotation,
// bounds, noise and random members that the project calls, doing the plain work from their input.
using System;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);

        public static Vector3 one => new Vector3(1, 1, 1);

        public static Vector3 forward => new Vector3(0, 0, 1);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3((a.y * b.z) - (a.z * b.y), (a.z * b.x) - (a.x * b.z), (a.x * b.y) - (a.y * b.x));

        public static float Distance(Vector3 a, Vector3 b)
        {
            var d = a - b;

            return (float)Math.Sqrt((d.x * d.x) + (d.y * d.y) + (d.z * d.z));
        }

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>
        /// Degrees about z, then x, then y, as the engine applies them.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) =>
            Axis(0, 1, 0, y) * Axis(1, 0, 0, x) * Axis(0, 0, 1, z);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            (a.w * b.x) + (a.x * b.w) + (a.y * b.z) - (a.z * b.y),
            (a.w * b.y) - (a.x * b.z) + (a.y * b.w) + (a.z * b.x),
            (a.w * b.z) + (a.x * b.y) - (a.y * b.x) + (a.z * b.w),
            (a.w * b.w) - (a.x * b.x) - (a.y * b.y) - (a.z * b.z));

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);

            return new Vector3(r.x, r.y, r.z);
        }

        private static Quaternion Axis(float x, float y, float z, float degrees)
        {
            var half = degrees * Math.PI / 360;
            var sin = (float)Math.Sin(half);

            return new Quaternion(x * sin, y * sin, z * sin, (float)Math.Cos(half));
        }
    }

    /// <summary>
    /// Holds a translation, rotation and scale, the only matrices the project makes.
    /// </summary>
    public struct Matrix4x4
    {
        private Vector3 position;
        private Quaternion rotation;
        private Vector3 scale;

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) =>
            new Matrix4x4 { position = position, rotation = rotation, scale = scale };

        public Vector3 MultiplyPoint3x4(Vector3 point) => position + (rotation * Vector3.Scale(scale, point));
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public bool Contains(Vector3 point) =>
            Math.Abs(point.x - center.x) <= size.x / 2 &&
            Math.Abs(point.y - center.y) <= size.y / 2 &&
            Math.Abs(point.z - center.z) <= size.z / 2;
    }

    public static class Mathf
    {
        /// <summary>
        /// Gradient noise in [0, 1]: each lattice point gets a hashed diagonal gradient, blended
        /// with a quintic fade. Every integer lattice point gives 0.5.
        /// </summary>
        public static float PerlinNoise(float x, float y)
        {
            var x0 = (int)Math.Floor(x);
            var y0 = (int)Math.Floor(y);
            var fx = x - x0;
            var fy = y - y0;
            var u = Fade(fx);
            var v = Fade(fy);
            var bottom = Lerp(Gradient(x0, y0, fx, fy), Gradient(x0 + 1, y0, fx - 1, fy), u);
            var top = Lerp(Gradient(x0, y0 + 1, fx, fy - 1), Gradient(x0 + 1, y0 + 1, fx - 1, fy - 1), u);

            // The clamp keeps results in [0, 1]; Unity's PerlinNoise may come out slightly below 0
            // or above 1.
            return Math.Clamp((Lerp(bottom, top, v) + 1) / 2, 0, 1);
        }

        private static float Fade(float t) => t * t * t * ((t * ((t * 6) - 15)) + 10);

        private static float Lerp(float a, float b, float t) => a + ((b - a) * t);

        /// <summary>
        /// This hashed gradient is not Unity's, so the same input gives other values than Unity's
        /// PerlinNoise.
        /// </summary>
        private static float Gradient(int x, int y, float dx, float dy)
        {
            var hash = unchecked((uint)((x * 374761393) + (y * 668265263)));
            hash = unchecked((hash ^ (hash >> 13)) * 1274126177);
            hash ^= hash >> 16;

            return ((hash & 1) == 0 ? dx : -dx) + ((hash & 2) == 0 ? dy : -dy);
        }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        /// <summary>
        /// An int from min up to max, max excluded.
        /// </summary>
        public static int Range(int min, int max) => max > min ? random.Next(min, max) : min;

        /// <summary>
        /// max is never reached here, since NextDouble stays below 1; Unity's float Range can
        /// return max itself.
        /// </summary>
        public static float Range(float min, float max) => min + ((float)random.NextDouble() * (max - min));
    }
}
