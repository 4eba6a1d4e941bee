// Stand-in for XNA Framework 3.1: BoundingBox (axis-aligned).
using System;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Only the intersection tests are kept: XNA's Contains overloads, Merge, CreateFromPoints and
    /// GetCorners are not declared here.
    /// </summary>
    [Serializable]
    public struct BoundingBox
    {
        public Vector3 Min;
        public Vector3 Max;

        public BoundingBox(Vector3 min, Vector3 max) { Min = min; Max = max; }

        public bool Intersects(BoundingBox box)
        {
            return !(Max.X < box.Min.X || Min.X > box.Max.X ||
                     Max.Y < box.Min.Y || Min.Y > box.Max.Y ||
                     Max.Z < box.Min.Z || Min.Z > box.Max.Z);
        }

        public bool Intersects(BoundingSphere sphere)
        {
            Vector3 nearest = Vector3.Clamp(sphere.Center, Min, Max);
            return Vector3.DistanceSquared(sphere.Center, nearest) <= sphere.Radius * sphere.Radius;
        }

        /// <summary>Slab test: distance to entry, 0 if the ray starts inside, null on a miss.</summary>
        public float? Intersects(Ray ray)
        {
            float near = 0f, far = float.MaxValue;
            if (!Slab(ray.Position.X, ray.Direction.X, Min.X, Max.X, ref near, ref far)) return null;
            if (!Slab(ray.Position.Y, ray.Direction.Y, Min.Y, Max.Y, ref near, ref far)) return null;
            if (!Slab(ray.Position.Z, ray.Direction.Z, Min.Z, Max.Z, ref near, ref far)) return null;
            return near;
        }

        private static bool Slab(float position, float direction, float min, float max, ref float near, ref float far)
        {
            if (Math.Abs(direction) < 1e-06f) return position >= min && position <= max;
            float inverse = 1f / direction;
            float t1 = (min - position) * inverse;
            float t2 = (max - position) * inverse;
            if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
            near = Math.Max(t1, near);
            far = Math.Min(t2, far);
            return near <= far;
        }
    }
}
