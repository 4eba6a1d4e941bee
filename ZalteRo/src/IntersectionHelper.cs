using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    /// <summary>
    /// Intersection helper class.
    /// </summary>
    public class IntersectionHelper
    {
        /// <summary>
        /// Ray to Plane intersection
        /// </summary>
        /// <param name="plane"></param>
        /// <param name="ray"></param>
        /// <param name="dist"></param>
        /// <returns></returns>
        public static bool IntersectRayPlane(Plane plane, Ray ray, out float dist)
        {
            float? dist2 = ray.Intersects(plane);
            // dist is set on every path because it is an out parameter. A miss leaves it at
            // positive infinity.
            dist = float.PositiveInfinity;
            if (dist2 != null)
            {
                // The distance is measured along the ray in units of the ray's direction vector.
                dist = (float)dist2;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ray to Sphere intersection
        /// </summary>
        /// <param name="sphere"></param>
        /// <param name="ray"></param>
        /// <param name="dist"></param>
        /// <returns></returns>
        public static bool IntersectRaySphere(BoundingSphere sphere, Ray ray, out float dist)
        {
            // When the ray starts inside the sphere, XNA reports a distance of 0.
            float? dist2 = ray.Intersects(sphere);
            dist = float.PositiveInfinity;
            if (dist2 != null)
            {
                dist = (float)dist2;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ray to Axis aligned bounding box intersection
        /// </summary>
        /// <param name="box"></param>
        /// <param name="ray"></param>
        /// <param name="dist"></param>
        /// <returns></returns>
        public static bool IntersectRayAABB(BoundingBox box, Ray ray, out float dist)
        {
            // The box must be axis-aligned in the same space as the ray.
            float? dist2 = ray.Intersects(box);
            dist = float.PositiveInfinity;
            if (dist2 != null)
            {
                dist = (float)dist2;
                return true;
            }

            return false;
        }
    }
}
