using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    /// <summary>
    /// Organizes entities spatially to make proximity search faster
    /// </summary>
    public class EntityOctTree
    {
        /// <summary>
        /// Static, so ids stay unique across all trees. This matters because lastQueryID is stored
        /// on the entity itself.
        /// </summary>
        private static int queryID = 0;
        private int maxDepth = 8;

        public EntityOctTreeNode root;
        private float maxSize = 10000f;

        public EntityOctTree(float maxSize, int maxDepth)
        {
            this.maxSize = maxSize;
            this.maxDepth = maxDepth;

            //create a new root node with the specified size
            root = new EntityOctTreeNode(null, new Vector3(0, 0, 0), maxSize, 0, maxDepth);
        }

        /// <summary>
        /// Inserts a new entity into the tree. If the tree is very structured, i.e. has many subnodes, the
        /// aim is that this method runs in O(1). (Not tested and not guaranteed of course...)
        /// </summary>
        /// <param name="entity"></param>
        public EntityOctTreeNode Add(Entity entity)
        {
            if (root == null)
                return null;

            // This returns the root node, not the leaf that received the entity.
            return root.Add(entity);
        }

        /// <summary>
        /// Takes the entity out of every node that holds it and adds it again at its current
        /// position.
        /// </summary>
        public void Relocate(Entity entity)
        {
            if (root == null)
                return;

            Stack<EntityOctTreeNode> nodes = new Stack<EntityOctTreeNode>();
            nodes.Push(root);
            while (nodes.Count > 0)
            {
                EntityOctTreeNode node = nodes.Pop();
                node.entityList.Remove(entity);
                foreach (EntityOctTreeNode subNode in node.subNodes)
                    if (subNode != null)
                        nodes.Push(subNode);
            }

            root.Add(entity);
        }

        /// <summary>
        /// Deletes all empty subnodes of the root. (Empty subnodes may exist due to
        /// subnode creation not being efficient.) This method can be a bit time consuming so it shouldn't be called for every frame.
        /// </summary>
        public void CleanUp()
        {
            if (root == null)
                return;

            root.CleanUp();
        }

        /// <summary>
        /// Returns a list with all entities that are in or touching a sphere with the specified position and radius
        /// </summary>
        /// <param name="point"></param>
        /// <param name="radius"></param>
        /// <returns></returns>
        public EntityList Proximity(Entity entity)
        {
            if (entity == null)
                return new EntityList();
            else
                return Proximity(entity.pos, entity.volumeSphereRadius);
        }

        public EntityList Proximity(Vector3 point, float radius)
        {
            EntityList list = new EntityList();

            if (root == null)
                return list;

            // No query id is spent when the sphere lies wholly outside the root; the empty list is
            // returned instead.
            if (root.IsTouching(point, radius))
            {
                // This must change before the walk, or entities stamped by the previous query
                // would be skipped.
                queryID++;
                root.GetEntityList(point, radius, list, queryID);
            }
            return list;
        }

        /// <summary>
        /// Renders all entities
        /// </summary>
        public void Render(GraphicsDevice device, Effect effect)
        {
            if (root == null)
                return;

            queryID++;
            root.Render(device, effect, queryID);
        }
    }
}
