/*
 * Spatial index over the XY plane that sorts entities into a tree of square nodes, each split into
 * four children, so proximity queries walk only the nodes near a point. Add pushes an entity down
 * into every child square that its bounding square overlaps and stores it only in nodes at
 * maxDepth, so one entity can sit in several leaves. Proximity advances a shared query counter and
 * gathers entities from the touched nodes, using each entity's lastQueryID to list it once.
 * Relocate strips an entity from all nodes and adds it again; CleanUp prunes empty children.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;

namespace ZalteRo
{
    public class EntityQuadTreeNode
    {
        public Vector2 center;
        /// <summary>
        /// This is the full edge length of the square, not half of it.
        /// </summary>
        public float size;
        public int depth;
        public int maxDepth = 8;
        public EntityQuadTreeNode parent;
        /// <summary>
        /// In index [r, c], r picks the lower or higher X half and c picks the lower or higher Y
        /// half.
        /// </summary>
        public EntityQuadTreeNode[,] subNodes = new EntityQuadTreeNode[2,2];
        public EntityList entityList = new EntityList();

        public EntityQuadTreeNode(EntityQuadTreeNode parent, Vector2 c, float s, int d, int maxD)
        {
            this.parent = parent;
            this.center = c;
            this.size = s;
            this.depth = d;

            this.maxDepth = maxD;
        }


        /// <summary>
        /// True only when the circle's bounding square lies wholly inside this node. Edges are
        /// half-open: the upper edge counts as inside and the lower edge does not.
        /// </summary>
        public bool FitsInside(Vector2 point, float radius)
        {
            float halfSize = this.size * 0.5f;

            if (point.X + radius <= this.center.X + halfSize &&
                point.X - radius > this.center.X - halfSize &&
                point.Y + radius <= this.center.Y + halfSize &&
                point.Y - radius > this.center.Y - halfSize)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tests the four child squares, whether created or not, for full containment and reports
        /// the first that holds the circle. On false, row and column are 0 and carry no meaning.
        /// </summary>
        public bool FitsSubNode(Vector2 point, float radius, out int row, out int column)
        {
            float ss = this.size * 0.5f;

            for (int r = 0; r < 2; r++)
            {
                for (int c = 0; c < 2; c++)
                {
                    // Each child center sits a quarter of the parent's size from the parent
                    // center. A size-100 node at the origin has child (0, 1) at (-25, 25).
                    Vector2 nc = new Vector2(center.X + ss * (r - 0.5f), center.Y + ss*(c - 0.5f));
                    float sz = ss * 0.5f;

                    if (point.X + radius <= nc.X + sz &&
                        point.X - radius > nc.X - sz &&
                        point.Y + radius <= nc.Y + sz &&
                        point.Y - radius > nc.Y - sz)
                    {
                        row = r;
                        column = c;
                        return true;
                    }
                }
            }

            row = 0;
            column = 0;

            return false;
        }

        /// <summary>
        /// True when the circle's bounding square overlaps this node at all, using the same
        /// half-open edges as FitsInside.
        /// </summary>
        public bool IsTouching(Vector2 point, float radius)
        {
            float halfSize = this.size * 0.5f;

            if (point.X - radius <= this.center.X + halfSize &&
                point.X + radius > this.center.X - halfSize &&
                point.Y - radius <= this.center.Y + halfSize &&
                point.Y + radius > this.center.Y - halfSize)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A node that has children counts as non-empty even if those children hold nothing.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                if (this.entityList.Count == 0)
                {
                    for (int r = 0; r < 2; r++)
                    {
                        for (int c = 0; c < 2; c++)
                        {
                            if (this.subNodes[r, c] != null)
                            {
                                return false;
                            }
                        }
                    }

                    return true;
                }
                return false;
            }
        }

        public EntityQuadTreeNode Add(Entity entity)
        {
            Vector2 point = new Vector2(entity.pos.X, entity.pos.Y);
            float radius = entity.volumeSphereRadius;

            // Only nodes at maxDepth store entities. With size 10000 and depth 8, these leaves are
            // 10000 / 2^8 ≈ 39 units wide.
            if (this.depth >= this.maxDepth)
            {
                this.entityList.Insert(0, entity);
                return this;
            }
            else
            {
                for (int r = 0; r < 2; r++)
                {
                    for (int c = 0; c < 2; c++)
                    {
                        Vector2 nc = new Vector2(center.X + .5f * this.size * (r - 0.5f), center.Y + .5f * this.size * (c - 0.5f));
                        float sz = this.size * 0.5f;
                        float hz = sz * 0.5f;

                        // An entity that straddles a child boundary goes into every child it
                        // overlaps. One that overlaps no child is stored nowhere.
                        if (point.X - radius <= nc.X + hz &&
                            point.X + radius > nc.X - hz &&
                            point.Y - radius <= nc.Y + hz &&
                            point.Y + radius > nc.Y - hz)
                        {
                            if (this.subNodes[r, c] == null)
                            {
                                // Children are created only when an entity reaches them.
                                this.subNodes[r, c] = new EntityQuadTreeNode(this, nc, sz, this.depth + 1, this.maxDepth);
                            }
                            this.subNodes[r, c].Add(entity);
                        }
                    }
                }
            }

            // Returns this node in every case, so the result is not the leaf that stored the
            // entity.
            return this;
        }

        /// <summary>
        /// Checks only the four direct children and does not descend. A child is removed only once
        /// it has neither entities nor children of its own.
        /// </summary>
        public void CleanUp()
        {
            for (int r = 0; r < 2; r++)
            {
                for (int c = 0; c < 2; c++)
                {
                    if (this.subNodes[r,c] != null)
                    {
                        if (this.subNodes[r, c].IsEmpty)
                        {
                            this.subNodes[r, c].parent = null;
                            this.subNodes[r, c] = null;
                            
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This node's own entities are listed without any position test, and children are entered
        /// only when IsTouching passes. The result therefore holds candidates near the point rather
        /// than exact overlaps.
        /// </summary>
        public void GetEntityList(Vector2 point, float radius, EntityList list, int queryID)
        {
            foreach (Entity e in this.entityList)
            {
                // An entity held in several leaves is listed once per query, because on later
                // visits its mark already equals queryID.
                if (e.lastQueryID != queryID)
                {
                    e.lastQueryID = queryID;
                    list.Insert(0, e);
                }
            }

            for(int r=0;r<2;r++)
            {
                for (int c=0;c<2;c++)
                {
                    if (this.subNodes[r, c] != null)
                    {
                        if (this.subNodes[r, c].IsTouching(point, radius))
                        {
                            this.subNodes[r, c].GetEntityList(point, radius,list, queryID);
                        }
                    }
                }
            }
        }

        public void Render(GraphicsDevice device, Effect effect)
        {
            // Draws this node's square as two triangles with texture coordinates from 0 to 1, then
            // recurses into the children. The effect argument is only passed down to the children.
            VertexPositionTexture[] verts = new VertexPositionTexture[6];
            Vector3 position = new Vector3(this.center.X, this.center.Y, 0);
            Vector2 size = new Vector2(this.size*0.5f, this.size*0.5f);
            Vector3 a = new Vector3(position.X - size.X, position.Y - size.Y, position.Z);
            Vector3 b = new Vector3(position.X - size.X, position.Y + size.Y, position.Z);
            Vector3 c = new Vector3(position.X + size.X, position.Y - size.Y, position.Z);
            Vector3 d = new Vector3(position.X + size.X, position.Y + size.Y, position.Z);
            Vector2 a1 = new Vector2(0, 1);
            Vector2 b1 = new Vector2(0, 0);
            Vector2 c1 = new Vector2(1, 1);
            Vector2 d1 = new Vector2(1, 0);
            verts[0] = new VertexPositionTexture(a, a1);
            verts[1] = new VertexPositionTexture(b, b1);
            verts[2] = new VertexPositionTexture(c, c1);
            verts[3] = new VertexPositionTexture(b, b1);
            verts[4] = new VertexPositionTexture(d, d1);
            verts[5] = new VertexPositionTexture(c, c1);              
            device.VertexDeclaration = new VertexDeclaration(device, VertexPositionTexture.VertexElements);
            device.DrawUserPrimitives<VertexPositionTexture>(PrimitiveType.TriangleList, verts, 0, 2);

            for (int r = 0; r < 2; r++)
            {
                for (int col = 0; col < 2; col++)
                {
                    if (this.subNodes[r, col] != null)
                    {
                        this.subNodes[r, col].Render(device, effect);
                    }
                }
            }
        }

    }

    public class EntityQuadTree
    {
        /// <summary>
        /// Because it is static, one counter serves every tree. Each query gets a new value, so
        /// marks left by older queries never match.
        /// </summary>
        static int queryID;
        private int maxDepth = 8;
        private float maxSize = 10000f;
        public EntityQuadTreeNode root;

        #region Public Functions


        public EntityQuadTree(float maxSize, int maxDepth)
        {
            this.maxSize = maxSize;
            this.maxDepth = maxDepth; 

            this.root = new EntityQuadTreeNode(null, new Vector2(0, 0), maxSize, 0, maxDepth);
        }

        public EntityQuadTreeNode Add(Entity entity)
        {
            if (root == null)
            {
                return null;
            }
            return root.Add(entity);
        }

        /// <summary>
        /// Takes the entity out of every node that holds it and adds it again at its current
        /// position.
        /// </summary>
        public void Relocate(Entity entity)
        {
            if (root == null)
            {
                return;
            }

            Stack<EntityQuadTreeNode> nodes = new Stack<EntityQuadTreeNode>();
            nodes.Push(root);
            // Visits every node, not only those near the entity's old position, so the cost grows
            // with the size of the tree.
            while (nodes.Count > 0)
            {
                EntityQuadTreeNode node = nodes.Pop();
                node.entityList.Remove(entity);
                foreach (EntityQuadTreeNode subNode in node.subNodes)
                {
                    if (subNode != null)
                    {
                        nodes.Push(subNode);
                    }
                }
            }

            // The entity is added again from the root at its current pos. Nodes left empty remain
            // until CleanUp runs.
            root.Add(entity);
        }

        public void CleanUp()
        {
            if (root == null)
            {
                return;
            }
            root.CleanUp();
        }

        public EntityList Proximity(Entity entity)
        {
            if (entity == null)
            {
                return new EntityList();
            }
            return Proximity(new Vector2(entity.pos.X, entity.pos.Y), entity.volumeSphereRadius);
        }

        public EntityList Proximity(Vector2 point, float radius)
        {

            EntityList list = new EntityList();

            if (root == null)
            {
                return list;
            }

            // When the query area misses the root entirely, the counter is not advanced and an
            // empty list is returned.
            if (root.IsTouching(point, radius))
            {
                EntityQuadTree.queryID++;
                root.GetEntityList(point, radius, list, EntityQuadTree.queryID);
            }

            return list;
        }

        public void Render(GraphicsDevice device, Effect effect)
        {
            if (root == null)
            {
                return;
            }
            root.Render(device, effect);
        }
        #endregion
        #region Private Functions

#endregion
 
    }
}
