using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;



namespace ZalteRo {
    /// <summary>
    /// A single node of the octtree
    /// </summary>
    public class EntityOctTreeNode
    {
        //Constructor
        public EntityOctTreeNode(EntityOctTreeNode parent, Vector3 c, float s, int d, int maxD)
        {
            // The parent link is cleared by the parent's CleanUp when this node is dropped, so a
            // detached node never points back into the tree.
            this.parent = parent;
            this.center = c;
            this.size = s;
            this.depth = d;
            this.maxDepth = maxD;
        }

        /// <summary>
        /// The default of 8 is always overwritten by the constructor; only the value passed in as
        /// maxD takes effect.
        /// </summary>
        public int maxDepth = 8;
        public Vector3 center;
        public float size;
        public int depth;
        public EntityOctTreeNode parent;
        /// <summary>
        /// Indexed [row, column, height] for the X, Y and Z halves; 0 is the lower half and 1 the
        /// upper half on each axis.
        /// </summary>
        public EntityOctTreeNode[, ,] subNodes = new EntityOctTreeNode[2, 2, 2];
        public EntityList entityList = new EntityList();

        /// <summary>
        /// Returns true if the specified position fits entirely inside the node
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public bool FitsInside(Vector3 point, float radius)
        {
            // Bounds are half-open: the low face is excluded and the high face included, so a
            // point on a shared face belongs to exactly one of two neighbouring nodes.
            float halfSize = size * .5f;

            if (point.X + radius <= center.X + halfSize && point.X - radius > center.X - halfSize &&
                point.Y + radius <= center.Y + halfSize && point.Y - radius > center.Y - halfSize &&
                point.Z + radius <= center.Z + halfSize && point.Z - radius > center.Z - halfSize)
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Returns true and returns the appropriate indices for the subnode for a specific position.
        /// If the entity doesn't fit in the subnode return false.
        /// </summary>
        /// <param name="point"></param>
        /// <param name="row"></param>
        /// <param name="column"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public bool FitsSubNode(Vector3 point, float radius, out int row, out int column, out int height)
        {
            // A child has half this node's size, so its centre sits a quarter of the size from
            // this centre. For size 8 at the origin, child [1,0,1] is centred at (2,-2,2) with
            // half-extent 2.
            float halfSize = size * .5f;

            for (int rowIt = 0; rowIt < 2; rowIt++)
                for (int columnIt = 0; columnIt < 2; columnIt++)
                    for (int heightIt = 0; heightIt < 2; heightIt++)
                    {
                        // (rowIt - .5f) is -0.5 or +0.5, which moves the child centre a quarter of
                        // the size toward the low or the high side.
                        Vector3 c = new Vector3(center.X + halfSize * (rowIt - .5f),
                                                    center.Y + halfSize * (columnIt - .5f), center.Z + halfSize * (heightIt - .5f));
                        float s = halfSize * .5f;
                        if (point.X + radius <= c.X + s && point.X - radius > c.X - s &&
                            point.Y + radius <= c.Y + s && point.Y - radius > c.Y - s &&
                            point.Z + radius <= c.Z + s && point.Z - radius > c.Z - s)
                        {
                            row = rowIt;
                            column = columnIt;
                            height = heightIt;
                            return true;
                        }
                    }
            // When it fails, all three indices are 0, which is also a valid child; the return
            // value alone tells whether they mean anything.
            row = 0;
            column = 0;
            height = 0;
            return false;
        }

        /// <summary>
        /// Returns true if the passed position and radius gives a sphere intersecting the node. (This includes
        /// entities that are partly inside the node)
        /// </summary>
        /// <param name="point"></param>
        /// <param name="radius"></param>
        /// <returns></returns>
        public bool IsTouching(Vector3 point, float radius)
        {
            float halfSize = size * .5f;
            // Unlike FitsInside, the radius widens the box here, so a sphere only partly
            // overlapping the node still counts as touching.
            if (point.X - radius <= center.X + halfSize && point.X + radius > center.X - halfSize &&
                point.Y - radius <= center.Y + halfSize && point.Y + radius > center.Y - halfSize &&
                point.Z - radius <= center.Z + halfSize && point.Z + radius > center.Z - halfSize)
                return true;

            return false;
        }

        /// <summary>
        /// Returns true if the node doesn't contain any entities and none of its subnodes contain any entities.
        /// (The EntityOctTreeNode.CleanUp method will remove all EntityOctTreeNodes for which this method returns true.)
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // Only direct children are checked for null. A child that is present but itself
                // empty still makes this node non-empty until CleanUp removes that child.
                if (entityList.Count == 0)
                {
                    for (int rowIt = 0; rowIt < 2; rowIt++)
                        for (int columnIt = 0; columnIt < 2; columnIt++)
                            for (int heightIt = 0; heightIt < 2; heightIt++)
                                if (subNodes[rowIt, columnIt, heightIt] != null)
                                    return false;

                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Adds an entity to the node by creating new subnodes (or calling
        /// Add() on its subnodes) that it touches. In this method, delete operations aren't used and
        /// empty space isn't cleaned up. All cleaning up is done in the CleanUp method. The
        /// method returns this node.
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public EntityOctTreeNode Add(Entity entity) {
            Vector3 pos = entity.pos;
            float radius = entity.volumeSphereRadius;
            // Entities are stored only at maxDepth leaves; inner nodes route them downward and
            // keep their own entityList empty.
            if (depth >= maxDepth) 
                entityList.Insert(0, entity);           
            else {
                for (int rowIt = 0; rowIt < 2; rowIt++)
                    for (int columnIt = 0; columnIt < 2; columnIt++)
                        for (int heightIt = 0; heightIt < 2; heightIt++) {
                            // In this method s is the full child size (size / 2), so the test below
                            // compares against c ± s / 2, the child's own box.
                            Vector3 c = new Vector3(center.X + 0.5f * size * (rowIt - 0.5f),
                                                     center.Y + 0.5f * size * (columnIt - 0.5f), 
                                                     center.Z + 0.5f * size * (heightIt - 0.5f));
                            float s = size * .5f;
                            float h = s * .5f;

                            //if the entity touches the new subnode, then create the subnode if it doesn't already exist
                            //and call the Add() method on the subnode
                            if (pos.X - radius <= c.X + h && pos.X + radius > c.X - h && 
                                pos.Y - radius <= c.Y + h && pos.Y + radius > c.Y - h &&
                                pos.Z - radius <= c.Z + h && pos.Z + radius > c.Z - h) 
                            {
                                // Children are created lazily and never removed here. An entity
                                // whose radius covers several children is added to each one.
                                if (subNodes[rowIt, columnIt, heightIt] == null)
                                    subNodes[rowIt, columnIt, heightIt] = new EntityOctTreeNode(this, c, s, depth + 1, maxDepth);

                                subNodes[rowIt, columnIt, heightIt].Add(entity);
                            }
                        }
            }
            return this;
        }
        
        /// <summary>
        /// Deletes all subnodes that are empty (no entities)
        /// </summary>
        public void CleanUp()
        {
            // Only one level is pruned per call. A child whose own children are empty but still
            // present stays, because IsEmpty only checks for null children.
            for (int rowIt = 0; rowIt < 2; rowIt++)
                for (int columnIt = 0; columnIt < 2; columnIt++)
                    for (int heightIt = 0; heightIt < 2; heightIt++)
                        if (subNodes[rowIt, columnIt, heightIt] != null && subNodes[rowIt, columnIt, heightIt].IsEmpty)
                        {
                            subNodes[rowIt, columnIt, heightIt].parent = null;
                            subNodes[rowIt, columnIt, heightIt] = null;
                        }
        }

        /// <summary>
        /// Adds all entities in any form partly inside the passed position and radius to the passed list
        /// </summary>
        /// <param name="point"></param>
        /// <param name="radius"></param>
        /// <param name="list"></param>
        public void GetEntityList(Vector3 point, float radius, EntityList list, int queryID)
        {
            // Add Entities
            foreach (Entity entity in entityList)
            {
                // One entity can sit in several leaves. Stamping it with the query id means it is
                // added to the list only once per query.
                if (entity.lastQueryID != queryID)
                {
                    entity.lastQueryID = queryID; 
                    list.Insert(0, entity);
                }
            }

            // Add SubNode-Entities
            for (int rowIt = 0; rowIt < 2; rowIt++)
                for (int columnIt = 0; columnIt < 2; columnIt++)
                    for (int heightIt = 0; heightIt < 2; heightIt++)
                        if (subNodes[rowIt, columnIt, heightIt] != null && subNodes[rowIt, columnIt, heightIt].IsTouching(point, radius))
                            subNodes[rowIt, columnIt, heightIt].GetEntityList(point, radius ,list, queryID);
        }

        /// <summary>
        /// Renders all entities in the node
        /// </summary>
        public void Render(GraphicsDevice device, Effect effect, int queryID)
        {
            // An entity stored in several leaves is stamped with the query id and drawn once.
            foreach (Entity entity in entityList)
                if (entity.lastQueryID != queryID)
                {
                    entity.lastQueryID = queryID;
                    entity.Render(device, effect);
                }

            for (int rowIt = 0; rowIt < 2; rowIt++)
                for (int columnIt = 0; columnIt < 2; columnIt++)
                    for (int heightIt = 0; heightIt < 2; heightIt++)
                        if (subNodes[rowIt, columnIt, heightIt] != null)
                            subNodes[rowIt, columnIt, heightIt].Render(device, effect, queryID);
        }
    }
}
