// Stand-in for the Unity engine's math types and clock; vector and rotation math hands on to
// System.Numerics.
using System.Globalization;
using Numerics = System.Numerics;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's vector, rotation and clock types, handing rotation math to System.Numerics.
    /// </summary>
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one
        {
            get { return new Vector3(1f, 1f, 1f); }
        }

        public static Vector3 up
        {
            get { return new Vector3(0f, 1f, 0f); }
        }

        public float sqrMagnitude
        {
            get { return x * x + y * y + z * z; }
        }

        internal Numerics.Vector3 ToNumerics()
        {
            return new Numerics.Vector3(x, y, z);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        public override string ToString()
        {
            // Unity prints fixed decimals; this drops trailing zeros, giving the (0, 0, 20) the
            // tests expect.
            return string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", x, y, z);
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion LookRotation(Vector3 forward)
        {
            return LookRotation(forward, Vector3.up);
        }

        /// <summary>
        /// The rotation whose z axis is forward and whose y axis leans toward upwards.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            // A zero forward vector normalizes to NaN here; Unity returns the identity rotation.
            Numerics.Vector3 f = Numerics.Vector3.Normalize(forward.ToNumerics());
            Numerics.Vector3 r = Numerics.Vector3.Normalize(Numerics.Vector3.Cross(upwards.ToNumerics(), f));
            Numerics.Vector3 u = Numerics.Vector3.Cross(f, r);
            Numerics.Quaternion q = Numerics.Quaternion.CreateFromRotationMatrix(new Numerics.Matrix4x4(
                r.X, r.Y, r.Z, 0f, u.X, u.Y, u.Z, 0f, f.X, f.Y, f.Z, 0f, 0f, 0f, 0f, 1f));
            return new Quaternion { x = q.X, y = q.Y, z = q.Z, w = q.W };
        }
    }

    public static class Mathf
    {
        public static float Abs(float f)
        {
            return System.Math.Abs(f);
        }
    }

    public static class Time
    {
        /// <summary>
        /// Seconds of the last frame, and of all frames since the scene was loaded; Engine sets both.
        /// </summary>
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }
}
