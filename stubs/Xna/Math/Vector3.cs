// Stand-in for XNA Framework 3.1: Vector3.
using System;
using SN = System.Numerics;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Of XNA's unit vectors only UnitZ is defined here; UnitX and UnitY are not. Lerp, Reflect and
    /// Negate are also missing.
    /// </summary>
    [Serializable]
    public struct Vector3 : IEquatable<Vector3>
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vector3(float value) { X = value; Y = value; Z = value; }
        public Vector3(Vector2 value, float z) { X = value.X; Y = value.Y; Z = z; }

        public static Vector3 Zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 One { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 UnitZ { get { return new Vector3(0f, 0f, 1f); } }
        public static Vector3 Up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 Down { get { return new Vector3(0f, -1f, 0f); } }
        public static Vector3 Right { get { return new Vector3(1f, 0f, 0f); } }
        public static Vector3 Left { get { return new Vector3(-1f, 0f, 0f); } }
        public static Vector3 Forward { get { return new Vector3(0f, 0f, -1f); } }
        public static Vector3 Backward { get { return new Vector3(0f, 0f, 1f); } }

        public float Length() { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }
        public float LengthSquared() { return X * X + Y * Y + Z * Z; }

        public void Normalize() { this = Normalize(this); }

        public static Vector3 Normalize(Vector3 value) { return SN.Vector3.Normalize(value.ToSys()).ToXna(); }
        public static float Dot(Vector3 vector1, Vector3 vector2) { return vector1.X * vector2.X + vector1.Y * vector2.Y + vector1.Z * vector2.Z; }
        public static Vector3 Cross(Vector3 vector1, Vector3 vector2) { return SN.Vector3.Cross(vector1.ToSys(), vector2.ToSys()).ToXna(); }
        public static float Distance(Vector3 value1, Vector3 value2) { return (value1 - value2).Length(); }
        public static float DistanceSquared(Vector3 value1, Vector3 value2) { return (value1 - value2).LengthSquared(); }
        public static Vector3 Min(Vector3 value1, Vector3 value2) { return SN.Vector3.Min(value1.ToSys(), value2.ToSys()).ToXna(); }
        public static Vector3 Max(Vector3 value1, Vector3 value2) { return SN.Vector3.Max(value1.ToSys(), value2.ToSys()).ToXna(); }
        /// <summary>
        /// This applies the upper bound last, while XNA applies the lower bound last, so the two
        /// differ when min exceeds max. For example, with value 5, min 3 and max 1, this gives
        /// Max(5,3)=5 then Min(5,1)=1, where XNA gives 1 then raises it to 3.
        /// </summary>
        public static Vector3 Clamp(Vector3 value1, Vector3 min, Vector3 max) { return Min(Max(value1, min), max); }

        /// <summary>Row vector times matrix: (x, y, z, 1) * matrix.</summary>
        public static Vector3 Transform(Vector3 position, Matrix matrix)
        {
            return SN.Vector3.Transform(position.ToSys(), matrix.ToSys()).ToXna();
        }

        /// <summary>(x, y, z, 0) * matrix: the translation row is left out.</summary>
        public static Vector3 TransformNormal(Vector3 normal, Matrix matrix)
        {
            return SN.Vector3.TransformNormal(normal.ToSys(), matrix.ToSys()).ToXna();
        }

        public static Vector3 operator -(Vector3 value) { return new Vector3(-value.X, -value.Y, -value.Z); }
        public static Vector3 operator +(Vector3 value1, Vector3 value2) { return new Vector3(value1.X + value2.X, value1.Y + value2.Y, value1.Z + value2.Z); }
        public static Vector3 operator -(Vector3 value1, Vector3 value2) { return new Vector3(value1.X - value2.X, value1.Y - value2.Y, value1.Z - value2.Z); }
        public static Vector3 operator *(Vector3 value1, Vector3 value2) { return new Vector3(value1.X * value2.X, value1.Y * value2.Y, value1.Z * value2.Z); }
        public static Vector3 operator *(Vector3 value, float scaleFactor) { return new Vector3(value.X * scaleFactor, value.Y * scaleFactor, value.Z * scaleFactor); }
        public static Vector3 operator *(float scaleFactor, Vector3 value) { return new Vector3(value.X * scaleFactor, value.Y * scaleFactor, value.Z * scaleFactor); }
        public static Vector3 operator /(Vector3 value1, Vector3 value2) { return new Vector3(value1.X / value2.X, value1.Y / value2.Y, value1.Z / value2.Z); }
        public static Vector3 operator /(Vector3 value, float divider) { float f = 1f / divider; return new Vector3(value.X * f, value.Y * f, value.Z * f); }
        public static bool operator ==(Vector3 value1, Vector3 value2) { return value1.X == value2.X && value1.Y == value2.Y && value1.Z == value2.Z; }
        public static bool operator !=(Vector3 value1, Vector3 value2) { return !(value1 == value2); }

        public bool Equals(Vector3 other) { return this == other; }
        public override bool Equals(object obj) { return obj is Vector3 && this == (Vector3)obj; }
        public override int GetHashCode() { return X.GetHashCode() + Y.GetHashCode() + Z.GetHashCode(); }
    }
}
