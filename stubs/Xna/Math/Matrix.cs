// Stand-in for XNA Framework 3.1: Matrix (row vectors, translation in M41..M43, right-handed creators).
using System;
using SN = System.Numerics;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Only by-value overloads are given here; XNA's ref and out overloads, such as Multiply(ref,
    /// ref, out), are absent. So are the Left and Down properties, Decompose and CreateWorld.
    /// </summary>
    [Serializable]
    public struct Matrix : IEquatable<Matrix>
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public Matrix(float m11, float m12, float m13, float m14,
                      float m21, float m22, float m23, float m24,
                      float m31, float m32, float m33, float m34,
                      float m41, float m42, float m43, float m44)
        {
            M11 = m11; M12 = m12; M13 = m13; M14 = m14;
            M21 = m21; M22 = m22; M23 = m23; M24 = m24;
            M31 = m31; M32 = m32; M33 = m33; M34 = m34;
            M41 = m41; M42 = m42; M43 = m43; M44 = m44;
        }

        public static Matrix Identity { get { return new Matrix(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1); } }

        public Vector3 Right
        {
            get { return new Vector3(M11, M12, M13); }
            set { M11 = value.X; M12 = value.Y; M13 = value.Z; }
        }

        public Vector3 Up
        {
            get { return new Vector3(M21, M22, M23); }
            set { M21 = value.X; M22 = value.Y; M23 = value.Z; }
        }

        public Vector3 Backward
        {
            get { return new Vector3(M31, M32, M33); }
            set { M31 = value.X; M32 = value.Y; M33 = value.Z; }
        }

        public Vector3 Forward
        {
            get { return new Vector3(-M31, -M32, -M33); }
            set { M31 = -value.X; M32 = -value.Y; M33 = -value.Z; }
        }

        public Vector3 Translation
        {
            get { return new Vector3(M41, M42, M43); }
            set { M41 = value.X; M42 = value.Y; M43 = value.Z; }
        }

        public static Matrix CreateTranslation(Vector3 position) { return SN.Matrix4x4.CreateTranslation(position.ToSys()).ToXna(); }
        public static Matrix CreateTranslation(float xPosition, float yPosition, float zPosition) { return SN.Matrix4x4.CreateTranslation(xPosition, yPosition, zPosition).ToXna(); }
        public static Matrix CreateScale(float scale) { return SN.Matrix4x4.CreateScale(scale).ToXna(); }
        public static Matrix CreateScale(float xScale, float yScale, float zScale) { return SN.Matrix4x4.CreateScale(xScale, yScale, zScale).ToXna(); }
        public static Matrix CreateScale(Vector3 scales) { return SN.Matrix4x4.CreateScale(scales.ToSys()).ToXna(); }
        public static Matrix CreateRotationX(float radians) { return SN.Matrix4x4.CreateRotationX(radians).ToXna(); }
        public static Matrix CreateRotationY(float radians) { return SN.Matrix4x4.CreateRotationY(radians).ToXna(); }
        public static Matrix CreateRotationZ(float radians) { return SN.Matrix4x4.CreateRotationZ(radians).ToXna(); }

        /// <summary>Rotation about a unit-length axis.</summary>
        public static Matrix CreateFromAxisAngle(Vector3 axis, float angle) { return SN.Matrix4x4.CreateFromAxisAngle(axis.ToSys(), angle).ToXna(); }
        public static Matrix CreateFromYawPitchRoll(float yaw, float pitch, float roll) { return SN.Matrix4x4.CreateFromYawPitchRoll(yaw, pitch, roll).ToXna(); }

        public static Matrix CreateLookAt(Vector3 cameraPosition, Vector3 cameraTarget, Vector3 cameraUpVector)
        {
            return SN.Matrix4x4.CreateLookAt(cameraPosition.ToSys(), cameraTarget.ToSys(), cameraUpVector.ToSys()).ToXna();
        }

        public static Matrix CreatePerspectiveFieldOfView(float fieldOfView, float aspectRatio, float nearPlaneDistance, float farPlaneDistance)
        {
            return SN.Matrix4x4.CreatePerspectiveFieldOfView(fieldOfView, aspectRatio, nearPlaneDistance, farPlaneDistance).ToXna();
        }

        public static Matrix CreateOrthographic(float width, float height, float zNearPlane, float zFarPlane)
        {
            return SN.Matrix4x4.CreateOrthographic(width, height, zNearPlane, zFarPlane).ToXna();
        }

        /// <summary>Inverse; a singular matrix gives NaNs as XNA's division by a zero determinant would.</summary>
        public static Matrix Invert(Matrix matrix)
        {
            SN.Matrix4x4 result;
            // The bool that System.Numerics returns for a singular matrix is dropped. That call
            // fills the result with NaNs, so no exception reaches the caller.
            SN.Matrix4x4.Invert(matrix.ToSys(), out result);
            return result.ToXna();
        }

        public static Matrix Transpose(Matrix matrix) { return SN.Matrix4x4.Transpose(matrix.ToSys()).ToXna(); }
        public static Matrix Lerp(Matrix matrix1, Matrix matrix2, float amount) { return SN.Matrix4x4.Lerp(matrix1.ToSys(), matrix2.ToSys(), amount).ToXna(); }
        public static Matrix Multiply(Matrix matrix1, Matrix matrix2) { return matrix1 * matrix2; }

        public static Matrix operator *(Matrix matrix1, Matrix matrix2) { return (matrix1.ToSys() * matrix2.ToSys()).ToXna(); }
        public static Matrix operator *(Matrix matrix, float scaleFactor) { return (matrix.ToSys() * scaleFactor).ToXna(); }
        public static Matrix operator *(float scaleFactor, Matrix matrix) { return (matrix.ToSys() * scaleFactor).ToXna(); }
        public static Matrix operator +(Matrix matrix1, Matrix matrix2) { return (matrix1.ToSys() + matrix2.ToSys()).ToXna(); }
        public static Matrix operator -(Matrix matrix1, Matrix matrix2) { return (matrix1.ToSys() - matrix2.ToSys()).ToXna(); }
        public static Matrix operator -(Matrix matrix) { return (-matrix.ToSys()).ToXna(); }
        public static bool operator ==(Matrix matrix1, Matrix matrix2) { return matrix1.ToSys() == matrix2.ToSys(); }
        public static bool operator !=(Matrix matrix1, Matrix matrix2) { return !(matrix1 == matrix2); }

        public bool Equals(Matrix other) { return this == other; }
        public override bool Equals(object obj) { return obj is Matrix && this == (Matrix)obj; }
        public override int GetHashCode() { return this.ToSys().GetHashCode(); }
    }
}
