// Stand-in for XNA Framework 3.1: Vector4.
using System;
using SN = System.Numerics;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// This stub has no One, Length, Dot, Lerp or Transform(Vector3, Matrix), and no Vector2-based
    /// constructor, all of which XNA's Vector4 has.
    /// </summary>
    [Serializable]
    public struct Vector4 : IEquatable<Vector4>
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public Vector4(Vector3 value, float w) { X = value.X; Y = value.Y; Z = value.Z; W = w; }

        public static Vector4 Zero { get { return new Vector4(0f, 0f, 0f, 0f); } }

        public static Vector4 Normalize(Vector4 vector) { return SN.Vector4.Normalize(vector.ToSys()).ToXna(); }

        /// <summary>Row vector times matrix, all four components.</summary>
        public static Vector4 Transform(Vector4 vector, Matrix matrix)
        {
            return SN.Vector4.Transform(vector.ToSys(), matrix.ToSys()).ToXna();
        }

        public static Vector4 operator -(Vector4 value) { return new Vector4(-value.X, -value.Y, -value.Z, -value.W); }
        public static Vector4 operator +(Vector4 value1, Vector4 value2) { return new Vector4(value1.X + value2.X, value1.Y + value2.Y, value1.Z + value2.Z, value1.W + value2.W); }
        public static Vector4 operator -(Vector4 value1, Vector4 value2) { return new Vector4(value1.X - value2.X, value1.Y - value2.Y, value1.Z - value2.Z, value1.W - value2.W); }
        public static Vector4 operator *(Vector4 value1, Vector4 value2) { return new Vector4(value1.X * value2.X, value1.Y * value2.Y, value1.Z * value2.Z, value1.W * value2.W); }
        public static Vector4 operator *(Vector4 value, float scaleFactor) { return new Vector4(value.X * scaleFactor, value.Y * scaleFactor, value.Z * scaleFactor, value.W * scaleFactor); }
        public static Vector4 operator *(float scaleFactor, Vector4 value) { return value * scaleFactor; }
        public static Vector4 operator /(Vector4 value1, Vector4 value2) { return new Vector4(value1.X / value2.X, value1.Y / value2.Y, value1.Z / value2.Z, value1.W / value2.W); }
        public static Vector4 operator /(Vector4 value, float divider) { return value * (1f / divider); }
        public static bool operator ==(Vector4 value1, Vector4 value2) { return value1.X == value2.X && value1.Y == value2.Y && value1.Z == value2.Z && value1.W == value2.W; }
        public static bool operator !=(Vector4 value1, Vector4 value2) { return !(value1 == value2); }

        public bool Equals(Vector4 other) { return this == other; }
        public override bool Equals(object obj) { return obj is Vector4 && this == (Vector4)obj; }
        public override int GetHashCode() { return X.GetHashCode() + Y.GetHashCode() + Z.GetHashCode() + W.GetHashCode(); }
    }
}
