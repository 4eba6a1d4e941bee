/*
 * Represents one triangle with corner positions, a unit face normal n and plane constant c, plus
 * per-corner normals, tangents, bitangents, UVs and four bone influences per corner. CalcCN must
 * run after the corners change, because Intersect, IsInFront, Distance and IntersectPlane read n
 * or c. Ray tests cull back faces; IntersectSphere combines the ray test, a plane hit and the
 * nearest edge point. Binary and content-pipeline loading each use their own field order.
 */
using System;
using Microsoft.Xna.Framework;

namespace ZalteRo
{
    public class Triangle
    {
        public Vector3[] p = new Vector3[3];
        public Vector3 n;
        public Vector3[] pn = new Vector3[3];
        public Vector3[] pt = new Vector3[3];
        public Vector3[] pb = new Vector3[3];
        public Vector2[] uv = new Vector2[3];
        public int[,] bones = new int[3, 4];
        public float[,] weights = new float[3, 4];

        /// <summary>
        /// Cached result of TransformTriangle, valid only for the ID held in lastQueryID.
        /// </summary>
        private Triangle transformedTriangle = null;

        public int lastQueryID = -1;

        /// <summary>
        /// Chosen so that n·x + c = 0 for every point x on the triangle's plane.
        /// </summary>
        protected float c;

        public Triangle()
        {

        }

        public Triangle(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            p[0] = p1;
            p[1] = p2;
            p[2] = p3;

            CalcCN();

            // Every corner gets the face normal (flat shading), and the UVs are a planar
            // projection onto X and Z.
            pn[0] = n;
            pn[1] = n;
            pn[2] = n;

            uv[0] = new Vector2(p[0].X, p[0].Z);
            uv[1] = new Vector2(p[1].X, p[1].Z);
            uv[2] = new Vector2(p[2].X, p[2].Z);
        }

        /// <summary>
        /// Copies element by element, so the new triangle shares no arrays with the source; the
        /// transform cache and lastQueryID are not copied.
        /// </summary>
        public Triangle(Triangle triangle)
        {
            n = triangle.n;
            c = triangle.c;

            for (int i = 0; i < 3; ++i)
            {
                p[i] = triangle.p[i];
                pn[i] = triangle.pn[i];
                pt[i] = triangle.pt[i];
                pb[i] = triangle.pb[i];
                uv[i] = triangle.uv[i];
                for (int j = 0; j < 4; ++j)
                {
                    bones[i, j] = triangle.bones[i, j];
                    weights[i, j] = triangle.weights[i, j];
                }
            }
        }

        public void CalcCN()
        {
            // Example: corners (0,0,0), (1,0,0), (0,1,0) give n = (0,0,1) and c = 0; the normal
            // follows the p[0], p[1], p[2] winding.
            Vector3 p1 = p[1] - p[0];
            Vector3 p2 = p[2] - p[0];
            n = Vector3.Cross(p1, p2);
            n.Normalize();
            c = -(n.X * p[0].X + n.Y * p[0].Y + n.Z * p[0].Z);
        }

        /// <summary>
        /// For each axis, solves p1 = uv1.X·T + uv1.Y·B and p2 = uv2.X·T + uv2.Y·B for that axis's
        /// tangent and bitangent components. The cross product of the two rows is parallel to (1,
        /// −T, −B), so T = −ret.Y/ret.X. ret.X is the UV determinant; when it is zero, the
        /// component keeps its previous value. All three corners get the same result.
        /// </summary>
        public void CalcTB()
        {
            Vector3 p1 = p[1] - p[0];
            Vector3 p2 = p[2] - p[0];
            Vector2 uv1 = uv[1] - uv[0];
            Vector2 uv2 = uv[2] - uv[0];
            for (int i = 0; i < 3; ++i)
            {
                Vector3 ret = Vector3.Cross(new Vector3(p1.X, uv1.X, uv1.Y), new Vector3(p2.X, uv2.X, uv2.Y));

                if (ret.X != 0)
                {
                    ret.Normalize();
                    pt[i].X = -ret.Y / ret.X;
                    pb[i].X = -ret.Z / ret.X;
                }
                ret = Vector3.Cross(new Vector3(p1.Y, uv1.X, uv1.Y), new Vector3(p2.Y, uv2.X, uv2.Y));

                if (ret.X != 0)
                {
                    ret.Normalize();
                    pt[i].Y = -ret.Y / ret.X;
                    pb[i].Y = -ret.Z / ret.X;
                }
                ret = Vector3.Cross(new Vector3(p1.Z, uv1.X, uv1.Y), new Vector3(p2.Z, uv2.X, uv2.Y));

                if (ret.X != 0)
                {
                    ret.Normalize();
                    pt[i].Z = -ret.Y / ret.X;
                    pb[i].Z = -ret.Z / ret.X;
                }

                pt[i].Normalize();
                pb[i].Normalize();
            }
        }

        /// <summary>
        /// A repeated call with the same ID other than −1 returns the cache even if the matrix
        /// differs. An ID of −1 always recomputes and leaves lastQueryID alone. The result carries
        /// a fresh normal and planar UVs but no bone data.
        /// </summary>
        public Triangle TransformTriangle(Matrix transformation, int queryID)
        {
            if (queryID == lastQueryID && transformedTriangle != null && queryID != -1)
                return transformedTriangle;
            if (queryID != -1)
                lastQueryID = queryID;
            transformedTriangle = new Triangle(
                    Vector3.Transform(p[0], transformation), Vector3.Transform(p[1], transformation),
                    Vector3.Transform(p[2], transformation)
                );
            return transformedTriangle;
        }

        public bool IsInFront(Vector3 pt)
        {
            // Points lying on the plane count as in front, because the test is >= 0.
            Vector3 ret = pt - p[0];
            return (Vector3.Dot(n, ret) >= 0) ? true : false;
        }

        public bool Intersect(Vector3 orig, Vector3 dir, out float dist, out float u, out float v)
        {
            dist = u = v = 0;
            // Rays travelling along the normal or parallel to the plane are rejected first, so
            // only the side that n faces can be hit.
            if (Vector3.Dot(dir, n) >= 0)
            {
                dist = float.PositiveInfinity;
                u = float.PositiveInfinity;
                v = float.PositiveInfinity;
                return false;
            }
            Vector3 edge1 = p[1] - p[0];
            Vector3 edge2 = p[2] - p[0];
            Vector3 pvec = Vector3.Cross(dir, edge2);
            float det = Vector3.Dot(edge1, pvec);

            // Treats a determinant in (-float.Epsilon, float.Epsilon) as parallel; both bounds
            // are tiny, so only near-zero determinants are rejected.
            if (det > -float.Epsilon && det < float.Epsilon)
            {
                dist = float.PositiveInfinity;
                u = float.PositiveInfinity;
                v = float.PositiveInfinity;
                return false;
            }

            // Example: corners (0,0,0), (1,0,0), (0,1,0), orig (0.25,0.25,1), dir (0,0,−1) give
            // pvec (1,0,0), det 1, u 0.25, qvec (0,1,−0.25), v 0.25, t 1.
            float inv_det = 1f / det;
            Vector3 tvec = orig - p[0];
            u = Vector3.Dot(tvec, pvec) * inv_det;
            // u and v weight p[1] and p[2]; a hit needs both at least about zero and u + v at most
            // 1.
            if (u < -float.Epsilon || u > 1)
            {
                dist = float.PositiveInfinity;
                v = float.PositiveInfinity;
                return false;
            }
            Vector3 qvec = Vector3.Cross(tvec, edge1);
            v = Vector3.Dot(dir, qvec) * inv_det;
            if (v < -float.Epsilon || (u + v) > 1)
            {
                dist = float.PositiveInfinity;
                return false;
            }

            float t = Vector3.Dot(edge2, qvec) * inv_det;
            if (t < 0)
            {
                dist = float.PositiveInfinity;
                return false;
            }
            dist = t;
            return true;
        }

        public float Distance(Vector3 ot)
        {
            // Projecting the offset onto the normal keeps only its perpendicular part, so this is
            // the unsigned distance to the plane, not to the triangle.
            Vector3 tvec = p[0] - ot; 
            tvec = Project(tvec, n);
            return tvec.Length();
        }

        public Vector3 Project(Vector3 v, Vector3 onto)
        {
            // Dividing by |onto|² allows a non-unit onto; v = (2,3,0) onto (0,2,0) gives (0,3,0).
            return onto * Vector3.Dot(v, onto / onto.LengthSquared());
        }

        public float EdgeDistance(Vector3 pt, Vector3 ep1, Vector3 ep2, out Vector3 cl_pt)
        {
            Vector3 lineDirStart = ep2 - ep1;
            lineDirStart.Normalize();

            Vector3 v = pt - ep1;
            // Clamps the projection to the segment; for example, ep1 (0,0,0), ep2 (2,0,0) and pt
            // (1,1,0) give t = 1, closest point (1,0,0) and distance 1.
            float t = Vector3.Dot(v, lineDirStart);

            if (t <= 0.0f)
            {
                cl_pt = ep1;
                return (pt - ep1).Length();
            }
            else if (t >= (ep2 - ep1).Length())
            {
                cl_pt = ep2;
                return (pt - ep2).Length();
            }
            else
            {
                cl_pt = ep1 + lineDirStart * t;
                return (pt - (ep1 + lineDirStart * t)).Length();
            }
        }

        public float ClosestEdge(Vector3 pt)
        {
            Vector3 c;
            float c0 = EdgeDistance(pt, p[0], p[1], out c);
            float c1 = EdgeDistance(pt, p[0], p[2], out c);
            float c2 = EdgeDistance(pt, p[1], p[2], out c);
            float ret = c0;
            if (c1 < ret) ret = c1;
            if (c2 < ret) ret = c2;
            return ret;
        }

        public Vector3 ClosestEdgePoint(Vector3 pt)
        {
            Vector3 c0, c1, c2;
            float e0 = EdgeDistance(pt, p[0], p[1], out c0);
            float e1 = EdgeDistance(pt, p[0], p[2], out c1);
            float e2 = EdgeDistance(pt, p[1], p[2], out c2);

            // Ties go to the earlier edge; zero is returned only when no comparison holds, as
            // happens with NaN distances.
            if (e0 <= e1 && e0 <= e2) return c0;
            if (e1 <= e0 && e1 <= e2) return c1;
            if (e2 <= e1 && e2 <= e0) return c2;
            return Vector3.Zero;
        }

        public float IntersectPlane(Vector3 o, Vector3 d)
        {
            // Solves n·(o + t·d) + c = 0 for t; a plane behind o gives a negative t, which is
            // clamped to 0.
            float ret = -(n.X * o.X + n.Y * o.Y + n.Z * o.Z + c) / (n.X * d.X + n.Y * d.Y + n.Z * d.Z);
            return ret < 0 ? 0 : ret;
        }

        public bool IntersectRaySphere(Vector3 rayOrigin, Vector3 rayDirection, Vector3 sphereOrigin, float radius, out float dist)
        {
            // a is the travel to the point nearest the centre and b is r² minus the squared miss
            // distance, which assumes a unit direction. For example, origin 0, direction (1,0,0),
            // centre (5,0,0) and r = 1 give dist = 4.
            Vector3 e = sphereOrigin - rayOrigin;
            float rsl = e.Length();
            float a = Vector3.Dot(e, rayDirection);
            float b = radius * radius - (rsl * rsl - a * a);
            if (b < 0)
            {
                dist = float.PositiveInfinity;
                return false;
            }
            else
            {
                dist = a - (float)Math.Sqrt(b);
                return true;
            }
        }

        public bool IntersectSphere(Vector3 o, Vector3 d, float r, out float dist, out Vector3 p)
        {
            // Shifts the origin by r against the part of n perpendicular to d, that is, n minus
            // its projection on d.
            Vector3 oo = o - n * r + Project(n, d) * r;
            float t2, v, u;
            if (Intersect(oo, d, out t2, out v, out u))
            {
                p = oo + d * t2;
                dist = (o - p).Length();
                return true;
            }
            else
            {
                // On a miss, this takes the edge point nearest the plane hit and checks whether a
                // reverse ray from it reaches the sphere at o; dist is then the straight distance
                // from o to that point.
                t2 = IntersectPlane(oo, d);
                Vector3 ppt = oo + d * t2;
                Vector3 ep = ClosestEdgePoint(ppt);
                float ep_dist;
                if (IntersectRaySphere(ep, d * -1, o, r, out ep_dist))
                {
                    p = ep;
                    dist = (o - ep).Length();
                    return true;
                }
                dist = float.PositiveInfinity;
                p = Vector3.Zero;
                return false;
            }
        }

        /// <summary>
        /// The layout is p, n, pn, pt, pb, uv, the bones and then the weights; c and the cache are
        /// not written, and Read must consume the same order.
        /// </summary>
        public void Write(System.IO.BinaryWriter bw)
        {
            for (int i = 0; i < 3; ++i)
            {
                bw.Write(p[i].X);
                bw.Write(p[i].Y);
                bw.Write(p[i].Z);
            }
            bw.Write(n.X);
            bw.Write(n.Y);
            bw.Write(n.Z);

            for (int i = 0; i < 3; ++i)
            {
                bw.Write(pn[i].X);
                bw.Write(pn[i].Y);
                bw.Write(pn[i].Z);
            }

            for (int i = 0; i < 3; ++i)
            {
                bw.Write(pt[i].X);
                bw.Write(pt[i].Y);
                bw.Write(pt[i].Z);
            }

            for (int i = 0; i < 3; ++i)
            {
                bw.Write(pb[i].X);
                bw.Write(pb[i].Y);
                bw.Write(pb[i].Z);
            }

            for (int i = 0; i < 3; ++i)
            {
                bw.Write(uv[i].X);
                bw.Write(uv[i].Y);
            }

            for (int i = 0; i < 3; ++i)
            {
                for (int j = 0; j < 4; ++j)
                {
                    bw.Write(bones[i, j]);
                }
            }

            for (int i = 0; i < 3; ++i)
            {
                for (int j = 0; j < 4; ++j)
                {
                    bw.Write(weights[i, j]);
                }
            }
        }

        public static Triangle Read(System.IO.BinaryReader br)
        {
            Triangle t = new Triangle();

            for (int i = 0; i < 3; ++i)
            {
                t.p[i].X = br.ReadSingle();
                t.p[i].Y = br.ReadSingle();
                t.p[i].Z = br.ReadSingle();
            }
            // Runs before the stored normal overwrites n, so c comes from the positions while n is
            // the file's value.
            t.CalcCN();

            t.n.X = br.ReadSingle(); 
            t.n.Y = br.ReadSingle(); 
            t.n.Z = br.ReadSingle();

            for (int i = 0; i < 3; ++i)
            {
                t.pn[i].X = br.ReadSingle();
                t.pn[i].Y = br.ReadSingle();
                t.pn[i].Z = br.ReadSingle();
            }

            for (int i = 0; i < 3; ++i)
            {
                t.pt[i].X = br.ReadSingle();
                t.pt[i].Y = br.ReadSingle();
                t.pt[i].Z = br.ReadSingle();
            }

            for (int i = 0; i < 3; ++i)
            {
                t.pb[i].X = br.ReadSingle();
                t.pb[i].Y = br.ReadSingle();
                t.pb[i].Z = br.ReadSingle();
            }

            for (int i = 0; i < 3; ++i)
            {
                t.uv[i].X = br.ReadSingle();
                t.uv[i].Y = br.ReadSingle();
            }

            for (int i = 0; i < 3; ++i)
            {
                for (int j = 0; j < 4; ++j)
                {
                    t.bones[i, j] = br.ReadInt32();
                }
            }

            for (int i = 0; i < 3; ++i)
            {
                for (int j = 0; j < 4; ++j)
                {
                    t.weights[i, j] = br.ReadSingle();
                }
            }

            return t;
        }

        /// <summary>
        /// Data is interleaved per corner and followed by n and c; weights and c are read as
        /// decimals and narrowed to float.
        /// </summary>
        internal Triangle(Microsoft.Xna.Framework.Content.ContentReader input)
        {
            for (int i = 0; i < 3; ++i) {
                p[i] = input.ReadVector3();
                pn[i] = input.ReadVector3();
                pt[i] = input.ReadVector3();
                pb[i] = input.ReadVector3();
                uv[i] = input.ReadVector2();
                for (int j = 0; j < 4; ++j) {
                    bones[i, j] = input.ReadInt32();
                    weights[i, j] = (float)input.ReadDecimal();
                }
            }
            
            n = input.ReadVector3();
            c = (float)input.ReadDecimal();
        }
    }
}
