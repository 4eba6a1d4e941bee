// Stand-in for XNA Framework 3.1: BoundingFrustum, built from a view * projection matrix; plane normals point outwards.
using System;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Keeps only the six planes and the sphere test; XNA's frustum also offers the planes as
    /// properties, its corners, and other Contains and Intersects overloads.
    /// </summary>
    [Serializable]
    public class BoundingFrustum
    {
        private Matrix matrix;
        private readonly Plane[] planes = new Plane[6];

        private const int NearIndex = 0, FarIndex = 1, LeftIndex = 2, RightIndex = 3, TopIndex = 4, BottomIndex = 5;

        public BoundingFrustum(Matrix value) { Matrix = value; }

        public Matrix Matrix
        {
            get { return matrix; }
            set
            {
                matrix = value;
                Matrix m = value;
                planes[NearIndex] = new Plane(-m.M13, -m.M23, -m.M33, -m.M43);
                planes[FarIndex] = new Plane(m.M13 - m.M14, m.M23 - m.M24, m.M33 - m.M34, m.M43 - m.M44);
                planes[LeftIndex] = new Plane(-m.M14 - m.M11, -m.M24 - m.M21, -m.M34 - m.M31, -m.M44 - m.M41);
                planes[RightIndex] = new Plane(m.M11 - m.M14, m.M21 - m.M24, m.M31 - m.M34, m.M41 - m.M44);
                planes[TopIndex] = new Plane(m.M12 - m.M14, m.M22 - m.M24, m.M32 - m.M34, m.M42 - m.M44);
                planes[BottomIndex] = new Plane(-m.M14 - m.M12, -m.M24 - m.M22, -m.M34 - m.M32, -m.M44 - m.M42);
                for (int i = 0; i < planes.Length; i++)
                {
                    float length = planes[i].Normal.Length();
                    planes[i].Normal /= length;
                    planes[i].D /= length;
                }
            }
        }

        /// <summary>Plane test: Disjoint when wholly outside one plane, Contains when inside all.</summary>
        public ContainmentType Contains(BoundingSphere sphere)
        {
            bool crossing = false;
            foreach (Plane plane in planes)
            {
                PlaneIntersectionType side = plane.Intersects(sphere);
                if (side == PlaneIntersectionType.Front) return ContainmentType.Disjoint;
                if (side == PlaneIntersectionType.Intersecting) crossing = true;
            }
            return crossing ? ContainmentType.Intersects : ContainmentType.Contains;
        }
    }
}
