// Stand-in for XNA Framework 3.1: BoundingSphere.
using System;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Unlike XNA's BoundingSphere, this stub has no Contains(Vector3), Contains(BoundingBox),
    /// Transform, CreateMerged, CreateFromPoints or Intersects(Plane).
    /// </summary>
    [Serializable]
    public struct BoundingSphere
    {
        public Vector3 Center;
        public float Radius;

        public BoundingSphere(Vector3 center, float radius)
        {
            if (radius < 0f) throw new ArgumentException("The radius cannot be negative.", "radius");
            Center = center;
            Radius = radius;
        }

        public bool Intersects(BoundingSphere sphere)
        {
            float r = Radius + sphere.Radius;
            return Vector3.DistanceSquared(Center, sphere.Center) <= r * r;
        }

        public bool Intersects(BoundingBox box) { return box.Intersects(this); }

        /// <summary>Distance along the ray (Direction taken as unit length) to the first hit, 0 if the origin is inside, null on a miss.</summary>
        public float? Intersects(Ray ray)
        {
            Vector3 toCenter = Center - ray.Position;
            float lengthSquared = toCenter.LengthSquared();
            float radiusSquared = Radius * Radius;
            if (lengthSquared <= radiusSquared) return 0f;
            float along = Vector3.Dot(toCenter, ray.Direction);
            if (along < 0f) return null;
            float missSquared = lengthSquared - along * along;
            if (missSquared > radiusSquared) return null;
            return along - (float)Math.Sqrt(radiusSquared - missSquared);
        }

        public ContainmentType Contains(BoundingSphere sphere)
        {
            float distance = Vector3.Distance(Center, sphere.Center);
            if (Radius + sphere.Radius < distance) return ContainmentType.Disjoint;
            if (Radius - sphere.Radius < distance) return ContainmentType.Intersects;
            return ContainmentType.Contains;
        }
    }
}
