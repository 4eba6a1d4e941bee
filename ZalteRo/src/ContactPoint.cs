/*
 * Records one contact: the point, the surface normal and the ICollidable involved, which may be
 * left null or reassigned when an existing point and normal are copied.
 */
using Microsoft.Xna.Framework;

namespace ZalteRo
{
    public struct ContactPoint
    {
        public Vector3 Point;
        public Vector3 Normal;

        public ICollidable Who;

        public ContactPoint(Vector3 point, Vector3 normal, ICollidable who)
        {
            Point = point;
            Normal = normal;
            Who = who;
        }

        public ContactPoint(Vector3 point, Vector3 normal)
        {
            Point = point;
            Normal = normal;
            Who = null;
        }

        public ContactPoint(ContactPoint point, ICollidable who)
        {
            Point = point.Point;
            Normal = point.Normal;
            Who = who;
        }
    }
}
