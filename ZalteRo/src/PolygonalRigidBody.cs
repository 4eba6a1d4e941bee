#region Using Statements
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

#endregion

namespace ZalteRo
{
    /// <summary>
    /// A rigid body whose collision information is defined by a list of
    /// polygons. In most cases, this list will be taken directly from
    /// a Visual, since we are really only interested in collision handlin
    /// on the exterior of objects; when speed is an issue, though, we can
    /// provide our own list with simpler version of that information.
    /// </summary>
    public class PolygonalRigidBody : RigidBody
    {
        #region Field Region
        /// <summary>
        /// The geometry encapsulated in this rigid body.
        /// </summary>
        List<Triangle> triangles = new List<Triangle>();

        /// <summary>
        /// Lower corner of the bounding box. Used for determining our axis-aligned
        /// bounding box, which we can use to easily determine broad-phase collisions.
        /// </summary>
        Vector3 minBound = Vector3.Zero;

        /// <summary>
        /// Upper corner of the bounding box.
        /// </summary>
        Vector3 maxBound = Vector3.Zero;

        /// <summary>
        /// ID of the query from which the last collision volume was obtained.
        /// This can be used to approximate reachable space, or to find out how
        /// long a sensor has had an character within its sensing area, etc.
        /// </summary>
        int lastQueryID = -1;
        #endregion

        #region Constructors
        /// <summary>
        /// A list of the triangles that define this object's form.
        /// </summary>
        /// <param name="triangles"></param>
        public PolygonalRigidBody(List<Triangle> triangles)
        {
            // Make copies of triangles from input list
            for (int p = 0; p < triangles.Count; p++)
            {
                // Only the copies are stored, so later edits to the caller's list or triangles do
                // not reach this body.
                Triangle current = triangles[p];
                this.triangles.Add(new Triangle(current));

                // Calculate maximum and minimum points to make bounding boxes

                for (int j = 0; j < 3; j++)
                {
                    // The bounds start at zero, not at the first vertex, so the box always
                    // contains the local origin. Geometry lying entirely on one side of the origin
                    // gets a box stretched back to it.
                    if (current.p[j].X < minBound.X)
                        minBound.X = current.p[j].X;
                    if (current.p[j].Y < minBound.Y)
                        minBound.Y = current.p[j].Y;
                    if (current.p[j].Z < minBound.Z)
                        minBound.Z = current.p[j].Z;
                    if (current.p[j].X > maxBound.X)
                        maxBound.X = current.p[j].X;
                    if (current.p[j].Y > maxBound.Y)
                        maxBound.Y = current.p[j].Y;
                    if (current.p[j].Z > maxBound.Z)
                        maxBound.Z = current.p[j].Z;
                }
            }

            // This prevents slight inaccuracy in the collision calculation
            minBound += minBound * 0.1f;
            // Each bound is scaled away from the origin by 10%. For example, min (-2, 1, 0)
            // becomes (-2.2, 1.1, 0) and max (4, 5, 0) becomes (4.4, 5.5, 0). A component at zero
            // gets no padding.
            maxBound += maxBound * 0.1f;

            broadPhaseDepth = CollisionDepth.Box;
            narrowPhaseDepth = CollisionDepth.Triangles;

            // The body is marked static and its box built once with query ID -1, using the world
            // transformation that holds at construction.
            IsStatic = true;
            UpdateCollisionVolumes(lastQueryID);
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="source">Rigidbody to copy</param>
        /// <param name="position">Position copy will start at</param>
        public PolygonalRigidBody(PolygonalRigidBody source, Vector3 position)
        {
            // The position is set before the bounds so that the box built at the end already
            // reflects it.
            this.position = position;

            // Make copies of triangles from input list
            foreach (Triangle triangle in source.triangles)
            {
                triangles.Add(new Triangle(triangle));

                // Calculate maximum and minimum points to make bounding boxes
                for (int p = 0; p < 3; p++)
                {
                    // This is the copy just appended, so the bounds come from the new triangle
                    // rather than the source one.
                    Triangle current = triangles[triangles.Count - 1];
                    if (current.p[p].X < minBound.X)
                        minBound.X = current.p[p].X;
                    if (current.p[p].Y < minBound.Y)
                        minBound.Y = current.p[p].Y;
                    if (current.p[p].Z < minBound.Z)
                        minBound.Z = current.p[p].Z;
                    if (current.p[p].X > maxBound.X)
                        maxBound.X = current.p[p].X;
                    if (current.p[p].Y > maxBound.Y)
                        maxBound.Y = current.p[p].Y;
                    if (current.p[p].Z > maxBound.Z)
                        maxBound.Z = current.p[p].Z;
                }
            }

            // This prevents slight inaccuracy in the collision calculation
            minBound += minBound * 0.1f;
            maxBound += maxBound * 0.1f;

            broadPhaseDepth = CollisionDepth.Box;
            narrowPhaseDepth = CollisionDepth.Triangles;

            IsStatic = true;
            UpdateCollisionVolumes(lastQueryID);
        }
        #endregion

        #region Collision Volumes
        /// <summary>
        /// Update the axis aligned bounding box for this rigid body, taking
        /// the most recent object world transformation into account.
        /// </summary>
        public override void UpdateCollisionVolumes(int queryID)
        {
            // The ID is stored first; triangle transforms made later are tagged with it.
            lastQueryID = queryID;

            Matrix worldTransformation = this.WorldTransformation;

            Vector3[] corner = new Vector3[8];
            corner[0] = new Vector3(minBound.X, minBound.Y, minBound.Z);
            corner[1] = new Vector3(maxBound.X, minBound.Y, minBound.Z);
            corner[2] = new Vector3(minBound.X, maxBound.Y, minBound.Z);
            corner[3] = new Vector3(maxBound.X, maxBound.Y, minBound.Z);
            corner[4] = new Vector3(minBound.X, minBound.Y, maxBound.Z);
            corner[5] = new Vector3(maxBound.X, minBound.Y, maxBound.Z);
            corner[6] = new Vector3(minBound.X, maxBound.Y, maxBound.Z);
            corner[7] = new Vector3(maxBound.X, maxBound.Y, maxBound.Z);

            // All eight corners of the local box are transformed so that the axis-aligned box
            // still encloses the body after rotation. This can make it larger than the rotated
            // box.
            Vector3 min = Vector3.Transform(corner[0], worldTransformation);
            Vector3 max = Vector3.Transform(corner[0], worldTransformation);

            for (int i = 1; i < 8; i++)
            {
                min = Vector3.Min(min, Vector3.Transform(corner[i], worldTransformation));
                max = Vector3.Max(max, Vector3.Transform(corner[i], worldTransformation));
            }

            aabb = new BoundingBox(min, max);
        }
        #endregion

        #region Collision Test Methods
        /// <summary>
        /// Returns all of the triangles in the base RigidBody.
        /// Primarily used for obstacles and as a part of the Visual class.
        /// </summary>
        public override List<Triangle> Triangles
        {
            // Each read builds a new list of newly transformed triangles, costing time
            // proportional to the triangle count.
            get
            {
                List<Triangle> ts = new List<Triangle>();
                Matrix worldTransformation = this.WorldTransformation;

                foreach (Triangle t in triangles)
                {
                    Triangle newT = t.TransformTriangle(worldTransformation, lastQueryID);
                    ts.Add(newT);
                }

                return ts;
            }
        }

        /// <summary>
        /// Returns all of the triangle in the base RigidBody.
        /// Disregards arguments used by other RigidBody forms.
        /// Used for collision detection.
        /// </summary>
        public override List<Triangle> GetTriangles(BoundingBox box)
        {
            // The box is ignored and every triangle is returned, so callers still need to test
            // each one.
            List<Triangle> ts = new List<Triangle>();
            Matrix worldTransformation = this.WorldTransformation;

            foreach (Triangle t in triangles)
            {
                Triangle newT = t.TransformTriangle(worldTransformation, lastQueryID);
                ts.Add(newT);
            }

            return ts;
        }

        /// <summary>
        /// Returns all of the triangle in the base RigidBody.
        /// Disregards arguments used by other RigidBody forms.
        /// Used for collision detection.
        /// </summary>
        public override List<Triangle> GetTriangles(BoundingSphere sphere)
        {
            List<Triangle> ts = new List<Triangle>();
            Matrix worldTransformation = this.WorldTransformation;

            for (int i = 0; i < triangles.Count; i++)
            {
                Triangle t = triangles[i];
                Triangle newT = t.TransformTriangle(worldTransformation, lastQueryID);
                ts.Add(newT);
            }

            return ts;
        }

        /// <summary>
        /// If a ray intersects one of the object's triangles within the given
        /// range, returns the distance along the ray to the nearest hit and
        /// that triangle; otherwise returns positive infinity.
        /// </summary>
        public override float GetTriangle(Ray ray, float range, out Triangle triangle)
        {
            triangle = null;
            // Hits beyond range are dropped. Since the range shrinks to each hit found, the result
            // is the nearest hit, and on equal distances the later triangle wins.
            float currentRange = range;

            Matrix worldTransformation = WorldTransformation;

            foreach (Triangle t in triangles)
            {
                Triangle newT = t.TransformTriangle(worldTransformation, lastQueryID);

                float length = 0;
                float pu, pv;

                if (newT.Intersect(ray.Position, ray.Direction, out length, out pu, out pv))
                {
                    if (length <= currentRange)
                    {
                        triangle = newT;
                        currentRange = length;
                    }
                }
            }

            // With no hit the result is infinity, not range, and triangle stays null.
            if (triangle == null)
                return float.PositiveInfinity;

            return currentRange;
        }
        #endregion
    }
}
