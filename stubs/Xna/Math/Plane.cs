// Stand-in for XNA Framework 3.1: Plane (points p on it satisfy Dot(Normal, p) + D = 0).
using System;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// This stub has no Normalize, DotNormal or three-point constructor, which XNA's Plane has.
    /// </summary>
    [Serializable]
    public struct Plane
    {
        public Vector3 Normal;
        public float D;

        public Plane(float a, float b, float c, float d) { Normal = new Vector3(a, b, c); D = d; }
        public Plane(Vector3 normal, float d) { Normal = normal; D = d; }

        public float DotCoordinate(Vector3 value) { return Vector3.Dot(Normal, value) + D; }

        public PlaneIntersectionType Intersects(BoundingSphere sphere)
        {
            float distance = DotCoordinate(sphere.Center);
            if (distance > sphere.Radius) return PlaneIntersectionType.Front;
            if (distance < -sphere.Radius) return PlaneIntersectionType.Back;
            return PlaneIntersectionType.Intersecting;
        }
    }
}
