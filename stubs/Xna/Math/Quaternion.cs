// Stand-in for XNA Framework 3.1: Quaternion.
using System;
using SN = System.Numerics;

namespace Microsoft.Xna.Framework
{
    [Serializable]
    public struct Quaternion
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        public static Quaternion Identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        public static Quaternion CreateFromAxisAngle(Vector3 axis, float angle) { return SN.Quaternion.CreateFromAxisAngle(axis.ToSys(), angle).ToXna(); }
        public static Quaternion CreateFromRotationMatrix(Matrix matrix) { return SN.Quaternion.CreateFromRotationMatrix(matrix.ToSys()).ToXna(); }
        public static Quaternion Slerp(Quaternion quaternion1, Quaternion quaternion2, float amount) { return SN.Quaternion.Slerp(quaternion1.ToSys(), quaternion2.ToSys(), amount).ToXna(); }

        /// <summary>The rotation value1 followed by the rotation value2.</summary>
        public static Quaternion Concatenate(Quaternion value1, Quaternion value2) { return SN.Quaternion.Concatenate(value1.ToSys(), value2.ToSys()).ToXna(); }

        public static Quaternion operator *(Quaternion quaternion1, Quaternion quaternion2) { return (quaternion1.ToSys() * quaternion2.ToSys()).ToXna(); }
    }
}
