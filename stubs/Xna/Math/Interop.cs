// Stand-in for XNA Framework 3.1: internal conversions to and from System.Numerics, which does the arithmetic.
using SN = System.Numerics;

namespace Microsoft.Xna.Framework
{
    internal static class NumericsInterop
    {
        internal static SN.Vector2 ToSys(this Vector2 v) { return new SN.Vector2(v.X, v.Y); }
        internal static SN.Vector3 ToSys(this Vector3 v) { return new SN.Vector3(v.X, v.Y, v.Z); }
        internal static SN.Vector4 ToSys(this Vector4 v) { return new SN.Vector4(v.X, v.Y, v.Z, v.W); }

        /// <summary>
        /// The matrix is copied element by element with no transpose, because System.Numerics also
        /// uses row vectors and keeps translation in M41..M43.
        /// </summary>
        internal static SN.Matrix4x4 ToSys(this Matrix m)
        {
            return new SN.Matrix4x4(m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
                                    m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44);
        }

        internal static Vector2 ToXna(this SN.Vector2 v) { return new Vector2(v.X, v.Y); }
        internal static Vector3 ToXna(this SN.Vector3 v) { return new Vector3(v.X, v.Y, v.Z); }
        internal static Vector4 ToXna(this SN.Vector4 v) { return new Vector4(v.X, v.Y, v.Z, v.W); }

        internal static Matrix ToXna(this SN.Matrix4x4 m)
        {
            return new Matrix(m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
                              m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44);
        }
    }
}
