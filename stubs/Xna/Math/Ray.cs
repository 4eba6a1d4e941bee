// Stand-in for XNA Framework 3.1: Ray. Distances are in units of Direction, as in XNA.
using System;

namespace Microsoft.Xna.Framework
{
    [Serializable]
    public struct Ray
    {
        public Vector3 Position;
        public Vector3 Direction;

        public Ray(Vector3 position, Vector3 direction) { Position = position; Direction = direction; }

        /// <summary>Distance to where the ray enters the box, 0 if it starts inside, null on a miss.</summary>
        public float? Intersects(BoundingBox box) { return box.Intersects(this); }

        /// <summary>Distance to the first hit (Direction taken as unit length), 0 if it starts inside, null on a miss.</summary>
        public float? Intersects(BoundingSphere sphere) { return sphere.Intersects(this); }

        /// <summary>Distance to the plane, null when parallel or the plane is behind.</summary>
        public float? Intersects(Plane plane)
        {
            float denominator = Vector3.Dot(plane.Normal, Direction);
            if (Math.Abs(denominator) < 1e-05f) return null;
            float distance = (-plane.D - Vector3.Dot(plane.Normal, Position)) / denominator;
            if (distance < 0f)
            {
                if (distance < -1e-05f) return null;
                distance = 0f;
            }
            return distance;
        }
    }
}
