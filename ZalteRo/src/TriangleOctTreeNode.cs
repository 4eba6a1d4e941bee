using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    /// <summary>
    /// a node in the OctTree, which holds a TriangleList
    /// </summary>
    public class TriangleOctTreeNode
    {
        /// <summary>
        /// Center of the cube; the node spans center ± size/2 on every axis.
        /// </summary>
        public Vector3 center;
        public float size;
        public int depth;
        /// <summary>
        /// Nodes at this depth hold triangles themselves instead of passing them to children.
        /// </summary>
        public int maxDepth = 8;
        public TriangleOctTreeNode parent;
        /// <summary>
        /// Children indexed [x, y, z], where 0 is the lower half and 1 the upper half on that axis.
        /// Entries stay null until a triangle overlaps that octant.
        /// </summary>
        public TriangleOctTreeNode[,,] subNodes = new TriangleOctTreeNode[2, 2, 2];
        public TriangleList triangleList = new TriangleList();

        /// <summary>
        /// Children get half the parent size and depth + 1, so a root of size 10000 with maxD 8
        /// gives leaves about 39 units wide.
        /// </summary>
        public TriangleOctTreeNode(TriangleOctTreeNode parent, Vector3 c, float s, int d, int maxD)
        {
            this.parent = parent;
            center = c;
            size = s;
            depth = d;
            maxDepth = maxD;
        }

        /// <summary>
        /// This function assumes the point is already in node(bounding box)
        /// </summary>
        public bool FitsInside(Vector3 point, float radius)
        {
            //return true if it fits inside current octtree node
            float size2 = size * 0.5f;
            if (point.X + radius <= center.X + size2 &&      //strictly inside
                point.X - radius > center.X - size2 &&      //strictly inside
                point.Y + radius <= center.Y + size2 &&
                point.Y - radius > center.Y - size2 &&
                point.Z + radius <= center.Z + size2 &&
                point.Z - radius > center.Z - size2)
                return true;
            return false;
        }

        /// <summary>
        /// Returns the first octant, in i, j, k order, that wholly holds the sphere. When none
        /// does, the outputs are zeroed so callers must check the return value.
        /// </summary>
        public bool FitsSubNode(Vector3 point, float radius, out int row, out int column, out int height)
        {//this function finds which sub node(if fit) that the "sphere" occupies;

            float size2 = size * 0.5f;
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    for (int k = 0; k < 2; k++)
                    {
                        // Octant center is offset a quarter of the size from the node center. For
                        // example, center 0 and size 10 give child centers at ±2.5, each spanning
                        // 5.
                        Vector3 c = new Vector3(center.X + size2 * (i - 0.5f), center.Y + size2 * (j - 0.5f), center.Z + size2 * (k - 0.5f));
                        float s = size2 * 0.5f;
                        if (point.X + radius <= c.X + s &&      //strictly inside
                            point.X - radius > c.X - s &&      //strictly inside
                            point.Y + radius <= c.Y + s &&
                            point.Y - radius > c.Y - s &&
                            point.Z + radius <= c.Z + s &&
                            point.Z - radius > c.Z - s)
                        {
                            //return true if it fits inside current octtree node
                            row = i;
                            column = j;
                            height = k;
                            return true;
                        }
                    }
            // Out parameters must be assigned on every path.
            row = column = height = 0;
            return false;
        }

        /// <summary>
        /// similar to "FitsInside" but less strict
        /// </summary>
        public bool IsTouching(Vector3 point, float radius)
        {
            //return true if it touches current octtree node
            float size2 = size * 0.5f;
            if (point.X - radius <= center.X + size2 &&
                point.X + radius > center.X - size2 &&
                point.Y - radius <= center.Y + size2 &&
                point.Y + radius > center.Y - size2 &&
                point.Z - radius <= center.Z + size2 &&
                point.Z + radius > center.Z - size2)
                return true;
            return false;
        }

        /// <summary>
        /// A node is empty only when it holds no triangles and has no child links. It does not look
        /// into the children's contents.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                if (triangleList.Count != 0)
                    return false;
                for (int i = 0; i < 2; i++)
                    for (int j = 0; j < 2; j++)
                        for (int k = 0; k < 2; k++)
                            if (subNodes[i, j, k] != null)
                                return false;
                return true;
            }
        }

        void Cross(ref float[] dest, float[] v1, float[] v2)
        {
            dest[0] = v1[1] * v2[2] - v1[2] * v2[1];
            dest[1] = v1[2] * v2[0] - v1[0] * v2[2];
            dest[2] = v1[0] * v2[1] - v1[1] * v2[0];
        }
        float Dot(float[] v1, float[] v2)
        {
            return v1[0] * v2[0] + v1[1] * v2[1] + v1[2] * v2[2];
        }
        void Sub(ref float[] dest, float[] v1, float[] v2)
        {
            dest[0] = v1[0] - v2[0];
            dest[1] = v1[1] - v2[1];
            dest[2] = v1[2] - v2[2];
        }
        void FindMinMax(float x0, float x1, float x2, out float min, out float max)
        {
            min = max = x0;
            if (x1 < min) min = x1;
            if (x1 > max) max = x1;
            if (x2 < min) min = x2;
            if (x2 > max) max = x2;
        }

        /// <summary>
        /// Box is centered at the origin with half extent maxbox. vMin and vMax are the box corners
        /// nearest to and farthest from the plane along the normal. The box overlaps only if the
        /// plane separates those two corners.
        /// </summary>
        bool planeBoxOverlap(float[] normal, float d, float maxbox)
        {
            int q;
            float[] vMin = new float[3];
            float[] vMax = new float[3];
            for (q = 0; q <= 2; q++)
            {
                if (normal[q] > 0.0f)
                {
                    vMin[q] = -maxbox;
                    vMax[q] = maxbox;
                }
                else
                {
                    vMin[q] = maxbox;
                    vMax[q] = -maxbox;
                }
            }
            if (Dot(normal, vMin) + d > 0.0f) return false;
            if (Dot(normal, vMax) + d >= 0.0f) return true;

            return false;
        }

        /// <summary>
        /// One separating-axis test for the cross product of a triangle edge with a coordinate
        /// axis. index1 and index2 pick the two components the axis uses, and invert flips the sign
        /// for the middle axis. Only two vertices are projected because the third projects equal to
        /// one of them on an axis built from that edge.
        /// </summary>
        bool AxisTest(float boxhalfsize, float[] v0, float[] v1, float a, float b, float fa, float fb,
            int index1, int index2, float invert)
        {
            float min = 0;
            float max = 0;

            float p0, p1;
            p0 = invert * a * v0[index1] - invert * b * v0[index2];
            p1 = invert * a * v1[index1] - invert * b * v1[index2];
            if (p0 < p1)
            {
                min = p0;
                max = p1;
            }
            else
            {
                min = p1;
                max = p0;
            }
            float rad;
            // The box projects onto this axis with radius |a|·h + |b|·h. For example, edge
            // components 2 and 3 with half size 1 give a radius of 5.
            rad = fa * boxhalfsize + fb * boxhalfsize;
            // The projections are disjoint, so this axis separates the triangle from the box.
            if (min > rad || max < -rad) return false;
            return true;
        }

        /// <summary>
        /// check if it overlaps
        /// if overlaps, return true
        /// params        float[] boxcenter/3, float boxhalfsize/3, float[][] triverts/3*3
        /// </summary>
        public bool triBoxOverlap(float[] boxcenter, float boxhalfsize, float[][] triverts)
        {

            float[] v0 = new float[3];
            float[] v1 = new float[3];
            float[] v2 = new float[3];

            float min = 0, max = 0;
            float fex;
            float fey;
            float fez;
            float[] normal = new float[3];
            float d = 0;

            /*    use separating axis theorem to test overlap between triangle and box */
            /*    need to test for overlap in these directions: */
            /*    1) the {x,y,z}-directions (actually, since we use the AABB of the triangle */
            /*       we do not even need to test these) */
            /*    2) normal of the triangle */
            /*    3) crossproduct(edge from tri, {x,y,z}-directin) */
            /*       this gives 3x3=9 more tests */
            Sub(ref v0, triverts[0], boxcenter);
            Sub(ref v1, triverts[1], boxcenter);
            Sub(ref v2, triverts[2], boxcenter);

            /* compute triangle edges */
            float[] triedge0 = new float[3];
            float[] triedge1 = new float[3];
            float[] triedge2 = new float[3];

            Sub(ref triedge0, v1, v0);
            Sub(ref triedge1, v2, v1);
            Sub(ref triedge2, v0, v2);

            /* test the 9 tests first (this was faster) */
            fex = Math.Abs(triedge0[0]);
            fey = Math.Abs(triedge0[1]);
            fez = Math.Abs(triedge0[2]);
            // Each group of three tests the current edge crossed with the X, Y and Z axes.
            if (!AxisTest(boxhalfsize, v0, v2, triedge0[2], triedge0[1], fez, fey, 1, 2, 1)) return false;
            if (!AxisTest(boxhalfsize, v0, v2, triedge0[2], triedge0[0], fez, fex, 0, 2, -1)) return false;
            if (!AxisTest(boxhalfsize, v1, v2, triedge0[1], triedge0[0], fey, fex, 0, 1, 1)) return false;
            fex = Math.Abs(triedge1[0]);
            fey = Math.Abs(triedge1[1]);
            fez = Math.Abs(triedge1[2]);
            if (!AxisTest(boxhalfsize, v0, v2, triedge1[2], triedge1[1], fez, fey, 1, 2, 1)) return false;
            if (!AxisTest(boxhalfsize, v0, v2, triedge1[2], triedge1[0], fez, fex, 0, 2, -1)) return false;
            if (!AxisTest(boxhalfsize, v0, v1, triedge1[1], triedge1[0], fey, fex, 0, 1, 1)) return false;
            fex = Math.Abs(triedge2[0]);
            fey = Math.Abs(triedge2[1]);
            fez = Math.Abs(triedge2[2]);
            if (!AxisTest(boxhalfsize, v0, v1, triedge2[2], triedge2[1], fez, fey, 1, 2, 1)) return false;
            if (!AxisTest(boxhalfsize, v0, v1, triedge2[2], triedge2[0], fez, fex, 0, 2, -1)) return false;
            if (!AxisTest(boxhalfsize, v1, v2, triedge2[1], triedge2[0], fey, fex, 0, 1, 1)) return false;

            /* first test overlap in the {x,y,z}-directions */
            /* find min, max of the triangle each direction, and test for overlap in */
            /* that direction -- this is equivalent to testing a minimal AABB around */
            /* the triangle against the AABB */

            /* test in X-direction */
            FindMinMax(v0[0], v1[0], v2[0], out min, out max);
            if (min > boxhalfsize || max < -boxhalfsize) return false;

            /* test in Y-direction */
            FindMinMax(v0[1], v1[1], v2[1], out min, out max);
            if (min > boxhalfsize || max < -boxhalfsize) return false;

            /* test in Z-direction */
            FindMinMax(v0[2], v1[2], v2[2], out min, out max);
            if (min > boxhalfsize || max < -boxhalfsize) return false;

            /* test if the box intersects the plane of the triangle */
            /* compute plane equation of triangle: normal*x+d=0 */
            Cross(ref normal, triedge0, triedge1);
            d = -Dot(normal, v0); /* plane eq: normal.x+d=0 */
            if (!planeBoxOverlap(normal, d, boxhalfsize))
                return false;
            return true;
        }

        /// <summary>
        /// insert a triangle to the node
        /// </summary>
        public TriangleOctTreeNode Add(Triangle triangle)
        {
            if (depth >= maxDepth)
            {//cannot subdivide anymore
                // The same triangle object can end up in many leaves. Queries remove the
                // duplicates with lastQueryID.
                triangleList.Insert(0, triangle);
                return this;
            }
            //convert to float[][]
            float[][] v = new float[3][];
            for (int i = 0; i < 3; i++)
            {
                v[i] = new float[3];
                v[i][0] = triangle.p[i].X;
                v[i][1] = triangle.p[i].Y;
                v[i][2] = triangle.p[i].Z;
            }

            //can we add the triangle to next level(aka children)
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    for (int k = 0; k < 2; k++)
                    {
                        // Same octant-center formula as FitsSubNode: center ± size/4.
                        Vector3 c = new Vector3(center.X + 0.5f * size * (i - 0.5f), center.Y + 0.5f * size * (j - 0.5f), center.Z + 0.5f * size * (k - 0.5f));
                        float s = size * 0.5f;
                        float[] cc = new float[] { c.X, c.Y, c.Z };
                        if (triBoxOverlap(cc, s * 0.5f, v))
                        {
                            if (subNodes[i, j, k] == null)
                            {
                                subNodes[i, j, k] = new TriangleOctTreeNode(this, c, s, depth + 1, maxDepth);
                            }
                            subNodes[i, j, k].Add(triangle);/*if one triangle overlap with two cubes, 
                                                            triangle will be added to both cubes twice*/
                        }
                    }

            return this;

        }

        /// <summary>
        /// this will only clean up OctTree empty nodes
        /// </summary>
        public void CleanUp()
        {
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    for (int k = 0; k < 2; k++)
                        if (subNodes[i, j, k] != null)
                        {
                            if (subNodes[i, j, k].IsEmpty)
                            {
                                // Clearing the back link leaves the removed child disconnected
                                // from the tree.
                                subNodes[i, j, k].parent = null;
                                subNodes[i, j, k] = null;
                            }
                        }
        }

        /// <summary>
        /// find triangle list
        /// for each triangle, triangle.lastQueryID is assigned to queryID as a flag mark to mark that it has already been added.
        /// </summary>
        public void GetTriangleList(Vector3 point, float radius, TriangleList list, int queryID)
        {
            foreach (Triangle triangle in this.triangleList)
            {
               // A triangle stored in several leaves is added only once per query, because its
               // mark already equals queryID after the first time.
               if (triangle.lastQueryID != queryID)
                {
                    triangle.lastQueryID = queryID;
                    list.Insert(0, triangle);
                }
            }
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    for (int k = 0; k < 2; k++)
                    {
                        if (subNodes[i, j, k] != null)
                            if (subNodes[i, j, k].IsTouching(point, radius))
                                subNodes[i, j, k].GetTriangleList(point, radius, list, queryID);
                    }
        }

        public void Render(GraphicsDevice device, Effect effect)
        {
        }
    }

    /// <summary>
    /// octtree
    /// </summary>
    public class TriangleOctTree
    {
        /// <summary>
        /// Static, so the counter is shared by every tree. A triangle object inserted into two
        /// trees still gets a fresh ID on each query.
        /// </summary>
        static int queryID = 0;
        public TriangleOctTreeNode root;
        int maxDepth = 8;
        float maxSize = 10000;

        public TriangleOctTree(float maxSize, int maxDepth)
        {
            this.maxSize = maxSize;
            this.maxDepth = maxDepth;
            // The root cube is centered at the origin with side maxSize. Triangles outside
            // ±maxSize/2 overlap no octant and are not stored.
            root = new TriangleOctTreeNode(null, new Vector3(0, 0, 0), maxSize, 0, maxDepth);
        }
        /// <summary>
        /// add a triangle to tree
        /// </summary>
        public TriangleOctTreeNode Add(Triangle triangle)
        {
            if (root == null)
                return null;
            return root.Add(triangle);
        }
        /// <summary>
        /// this will only clean up OctTree empty nodes
        /// </summary>
        public void CleanUp()
        {
            if (root == null)
                return;
            root.CleanUp();
        }
        /// <summary>
        /// find in-box triangles
        /// </summary>
        public TriangleList Proximity(Vector3 point, float radius)
        {
            TriangleList list = new TriangleList();
            if (root == null)
                return list;
            if (root.IsTouching(point, radius))
            {
                // A new ID per query makes the marks left by earlier queries stale, so every
                // triangle can be collected again.
                queryID++;
                root.GetTriangleList(point, radius, list, queryID);
            }
            return list;
        }

        public void Render(GraphicsDevice device, Effect effect)
        {
            if (root == null)
                return;
            root.Render(device, effect);
        }
    }

}
