/*
 * Builds a skinned collision mesh from a SkinnedModel file and casts rays or moving spheres
 * against it in a given pose. Load copies each face's three vertex positions and their four bone
 * indices and weights into AnimatedTriangle objects. Every query re-skins each stored triangle
 * with the supplied pose, then applies the public transform, and keeps the nearest hit. The
 * triangle returned is that posed world-space copy, not the stored one. The constructor runs Load,
 * so queries always see a loaded mesh.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace ZalteRo
{
    public class AnimatedCollisionModel
    {
        #region Member vars
        private int triangleCount;
        private AnimatedTriangle[] triangles;

        /// <summary>
        /// Applied after skinning in every query, so changing it takes effect on the next call
        /// without reloading.
        /// </summary>
        public Matrix transform = Matrix.Identity;
        #endregion

        #region Constructors
        public AnimatedCollisionModel(string filename)
        {
            Load(filename);
        }
        #endregion 

        #region Methods
        public void Load(string filename)
        {
            SkinnedModel mdModel = new SkinnedModel(filename);

            // Faces[i].v1, v2 and v3 index into Vertices, and one stored triangle is made per
            // face; zero faces give an empty array, and every query then returns false.
            triangleCount = mdModel.FaceNumber;
            triangles = new AnimatedTriangle[triangleCount];

            float maxRange = Math.Abs(mdModel.UpperBound.x);

            if (Math.Abs(mdModel.UpperBound.y) > maxRange)
                maxRange = Math.Abs(mdModel.UpperBound.y);
            if (Math.Abs(mdModel.UpperBound.z) > maxRange)
                maxRange = Math.Abs(mdModel.UpperBound.z);
            if (Math.Abs(mdModel.LowerBound.x) > maxRange)
                maxRange = Math.Abs(mdModel.LowerBound.x);
            if (Math.Abs(mdModel.LowerBound.y) > maxRange)
                maxRange = Math.Abs(mdModel.LowerBound.y);
            if (Math.Abs(mdModel.LowerBound.z) > maxRange)
                maxRange = Math.Abs(mdModel.LowerBound.z);

            for (int i = 0; i < triangleCount; ++i)
            {
                triangles[i] = new AnimatedTriangle();

                triangles[i].p[0] = new Vector3(mdModel.Vertices[mdModel.Faces[i].v1].v.x, mdModel.Vertices[mdModel.Faces[i].v1].v.y, mdModel.Vertices[mdModel.Faces[i].v1].v.z);
                triangles[i].p[1] = new Vector3(mdModel.Vertices[mdModel.Faces[i].v2].v.x, mdModel.Vertices[mdModel.Faces[i].v2].v.y, mdModel.Vertices[mdModel.Faces[i].v2].v.z);
                triangles[i].p[2] = new Vector3(mdModel.Vertices[mdModel.Faces[i].v3].v.x, mdModel.Vertices[mdModel.Faces[i].v3].v.y, mdModel.Vertices[mdModel.Faces[i].v3].v.z);

                // Row 0, 1 and 2 of bones and weights belong to corners p[0], p[1] and p[2], with
                // four influences copied for each corner.
                for (int j = 0; j < 4; ++j)
                {
                    triangles[i].bones[0, j] = mdModel.Vertices[mdModel.Faces[i].v1].bones[j];
                    triangles[i].weights[0, j] = mdModel.Vertices[mdModel.Faces[i].v1].weights[j];
                }

                for (int j = 0; j < 4; ++j)
                {
                    triangles[i].bones[1, j] = mdModel.Vertices[mdModel.Faces[i].v2].bones[j];
                    triangles[i].weights[1, j] = mdModel.Vertices[mdModel.Faces[i].v2].weights[j];
                }

                for (int j = 0; j < 4; ++j)
                {
                    triangles[i].bones[2, j] = mdModel.Vertices[mdModel.Faces[i].v3].bones[j];
                    triangles[i].weights[2, j] = mdModel.Vertices[mdModel.Faces[i].v3].weights[j];
                }

                // The normal computed here uses bind-pose positions; queries rely on the normal
                // recomputed on each skinned copy instead.
                triangles[i].CalcCN();
            }
        }

        public bool GetIntersect(Matrix[] pose, Vector3 o, Vector3 d, out float dist, out Triangle t)
        {
            bool found = false;

            // With no hit, dist stays infinite and t stays null; because the test is rt < dist, an
            // equal-distance hit on a later face does not replace an earlier one.
            dist = float.PositiveInfinity;
            t = null;

            for (int i = 0; i < triangleCount; ++i)
            {
                float rt;
                Triangle ilTri = triangles[i].Transform(transform, pose);
                float u, v;
                if (ilTri.Intersect(o, d, out rt, out u, out v) && rt < dist)
                {
                    dist = rt;
                    t = ilTri;
                    found = true;
                }
            }
            return found;
        }
        #endregion

        public bool GetSphereIntersect(BoneAnimation anim, float time, Vector3 o, Vector3 d, float radius, out float dist, out Triangle t, out Vector3 v)
        {
            bool found = false;
            int f = 0;

            dist = float.PositiveInfinity;
            t = null;

            v = Vector3.Zero;

            for (int i = 0; i < triangleCount; ++i)
            {
                Triangle ilTri = triangles[i].Transform(transform, anim.GetPose(time));

                // Only faces whose normal points against d or across it are tested, so a sphere
                // moving along a face's normal passes through that face.
                if (Vector3.Dot(d, ilTri.n) <= 0)
                {
                    float rt;
                    Vector3 p = Vector3.Zero;

                    if (ilTri.IntersectSphere(o, d, radius, out rt, out p) && rt < dist)
                    {
                        f = i;
                        dist = rt;
                        t = ilTri;
                        found = true;
                    }
                }
            }
            if (found)
                v = anim.GetTriangleVelocity(triangles[f], time).p[2];
            return found;
        }
    }
}
