/*
 * Builds a collision mesh from a SkinnedModel file by copying each face's three vertex positions
 * into a Triangle, and also inserts every triangle into a TriangleOctTree sized from the model's
 * bounds. The ray and sphere queries do not use the octree; they test the triangle array one by
 * one and keep the smallest hit distance. Only Proximity and MaxSize go through the tree. Load
 * must run before any query because it allocates both the array and the tree, and the constructor
 * calls it; calling Load again replaces both.
 */
using System;
using Microsoft.Xna.Framework;

namespace ZalteRo
{
    public class CollisionModel
    {
        /// <summary>
        /// After Load, this equals triangles.Length, and every query loop is bounded by it.
        /// </summary>
        private int triangleCount;
        private Triangle[] triangles;
        TriangleOctTree octTree;

        public CollisionModel(string filename, int maxOctreeDepth)
        {
            Load(filename, maxOctreeDepth);
        }

        public void Load(string filename, int maxOctreeDepth)
        {
            SkinnedModel model = new SkinnedModel(filename);

            triangleCount = model.FaceNumber;
            triangles = new Triangle[triangleCount];

            // maxRange ends up as the largest absolute coordinate over both bounds. For example,
            // bounds (-3,0,-1)..(2,5,1) give maxRange 5 and a tree size of 10, which spans -5..+5
            // on every axis.
            float maxRange = Math.Abs(model.UpperBound.x);
            if (Math.Abs(model.UpperBound.y) > maxRange) maxRange = Math.Abs(model.UpperBound.y);
            if (Math.Abs(model.UpperBound.z) > maxRange) maxRange = Math.Abs(model.UpperBound.z);
            if (Math.Abs(model.LowerBound.x) > maxRange) maxRange = Math.Abs(model.LowerBound.x);
            if (Math.Abs(model.LowerBound.y) > maxRange) maxRange = Math.Abs(model.LowerBound.y);
            if (Math.Abs(model.LowerBound.z) > maxRange) maxRange = Math.Abs(model.LowerBound.z);

            octTree = new TriangleOctTree(maxRange * 2, maxOctreeDepth);

            for (int i = 0; i < triangleCount; i++)
            {
                triangles[i] = new Triangle();
                triangles[i].p[0] =
                    new Vector3(model.Vertices[model.Faces[i].v1].v.x,
                                model.Vertices[model.Faces[i].v1].v.y,
                                model.Vertices[model.Faces[i].v1].v.z);

                triangles[i].p[1] =
                    new Vector3(model.Vertices[model.Faces[i].v2].v.x,
                                model.Vertices[model.Faces[i].v2].v.y,
                                model.Vertices[model.Faces[i].v2].v.z);

                triangles[i].p[2] =
                    new Vector3(model.Vertices[model.Faces[i].v3].v.x,
                                model.Vertices[model.Faces[i].v3].v.y,
                                model.Vertices[model.Faces[i].v3].v.z);

                // CalcCN runs only after all three points are set, and before the triangle is
                // handed to the octree.
                triangles[i].CalcCN();
                octTree.Add(triangles[i]);
            }
        }

        /// <summary>
        /// Casts the ray o+d·t against every triangle and keeps the smallest dt reported by
        /// Intersect. When nothing is hit, it returns false with dist at +infinity and t null.
        /// Because the comparison is a strict &lt;, the earliest triangle wins a tie.
        /// </summary>
        public bool GetIntersect(Vector3 o, Vector3 d, out float dist, out Triangle t)
        {
            bool result = false;
            dist = float.PositiveInfinity;
            t = null;

            for (int i = 0; i < triangleCount; i++)
            {
                float dt;
                float df;
                float dg;
                if (triangles[i].Intersect(o, d, out dt, out df, out dg))
                {
                    if (dt < dist)
                    {
                        dist = dt;
                        t = triangles[i];
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// For each triangle, casts from o along that triangle's own reversed normal, so each face
        /// is probed straight toward its plane. The result is the smallest such hit distance over
        /// all triangles whose Intersect succeeds.
        /// </summary>
        public bool GetClosest(Vector3 o, out float dist, out Triangle t)
        {
            bool result = false;
            dist = float.PositiveInfinity;
            t = null;

            for (int i = 0; i < triangleCount; i++)
            {
                float dt;
                float df;
                float dg;
                if (triangles[i].Intersect(o, -triangles[i].n, out dt, out df, out dg))
                {
                    if (dt < dist)
                    {
                        dist = dt;
                        t = triangles[i];
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Works like GetClosest but first skips faces whose normal does not oppose d. With
        /// d=(0,0,1), a face with n=(0,0,-1) has a dot of -1 and is tested. Faces with n=(0,0,1) or
        /// with n perpendicular to d are skipped.
        /// </summary>
        public bool GetClosestForward(Vector3 o, Vector3 d, out float dist, out Triangle t)
        {
            bool result = false;
            dist = float.PositiveInfinity;
            t = null;

            for (int i = 0; i < triangleCount; i++)
            {
                if (Vector3.Dot(d, triangles[i].n) >= 0)
                    continue;
                float dt;
                float df;
                float dg;
                if (triangles[i].Intersect(o, -triangles[i].n, out dt, out df, out dg))
                {
                    if (dt < dist)
                    {
                        dist = dt;
                        t = triangles[i];
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Sweeps a sphere of the given radius along d, using the same facing filter as
        /// GetClosestForward. The contact point that IntersectSphere writes into point is
        /// discarded; only the distance and the triangle are returned.
        /// </summary>
        public bool GetSphereIntersect(Vector3 o, Vector3 d, float radius, out float dist, out Triangle t)
        {
            bool result = false;
            dist = float.PositiveInfinity;
            t = null;

            for (int i = 0; i < triangleCount; i++)
            {
                if (Vector3.Dot(d, triangles[i].n) >= 0)
                    continue;
                float dt;
                Vector3 point = Vector3.Zero;
                if (triangles[i].IntersectSphere(o, d, radius, out dt, out point))
                {
                    if (dt < dist)
                    {
                        dist = dt;
                        t = triangles[i];
                        result = true;
                    }
                }
            }

            return result;
        }

        public TriangleList Proximity(Vector3 point, float radius)
        {
            // This is the only query that uses the octree; it returns whatever TriangleList the
            // tree builds for the point and radius.
            return octTree.Proximity(point, radius);
        }

        public float MaxSize
        {
            get
            {
                // This is the root node size of the octree built in Load.
                return octTree.root.size;
            }
        }
    }
}
