/*
 * Holds entities in an ArrayList and exposes them as an ICollection<Entity>, with + and -
 * operators that change the left-hand list in place and return it. It can draw its entities one at
 * a time through each entity's own Render, or as a blob. CreateBlobVertexBuffer fills vertex,
 * slot-id and index buffers with up to MaxBlobCount copies of the first entity's mesh, tagging
 * every vertex with its copy slot. RenderBlob then sends world matrices to the effect's BlobMatrix
 * parameter in groups and draws one group of copies per call. Blob rendering draws nothing until
 * CreateBlobVertexBuffer has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace ZalteRo
{
    public class EntityList : ICollection<Entity>
    {
        /// <summary>
        /// Elements are stored untyped and cast back to Entity on every read.
        /// </summary>
        ArrayList entityArray = new ArrayList();
        private VertexDeclaration VBODeclaration;
        private VertexBuffer VBO;
        private IndexBuffer IBO;
        private VertexBuffer MatrixWorldBO;
        private VertexBuffer IDBO;
        /// <summary>
        /// Sets how many mesh copies the buffers hold and how many entities each blob draw covers.
        /// CreateBlobVertexBuffer lowers it to Count when the list is smaller, and nothing raises
        /// it again.
        /// </summary>
        private int MaxBlobCount = 32;
        /// <summary>
        /// Set to the full buffer size when the buffers are built, then overwritten by each draw in
        /// RenderBlob with that group's size.
        /// </summary>
        private int vertexNumber = 0;

        public void CopyTo(Entity[] a, int index)
        {
            entityArray.CopyTo(a, index);
        }

        public int Count
        {
            get
            {
                return entityArray.Count;
            }
        }

        /// <summary>
        /// Returns the list itself, and no member takes a lock on it.
        /// </summary>
        public object SyncRoot
        {
            get
            {
                return this;
            }
        }

        public bool IsSynchronized
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Casts each stored element to Entity as it is yielded.
        /// </summary>
        public IEnumerator<Entity> GetEnumerator()
        {
            foreach (Entity entity in entityArray)
                yield return entity;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return entityArray.GetEnumerator();
        }

        public void Add(Entity entity)
        {
            entityArray.Add(entity);
        }

        public void Add(EntityList entityList)
        {
            foreach (Entity e in entityList)
                entityArray.Add(e);
        }

        public void Insert(int index, Entity entity)
        {
            entityArray.Insert(index, entity);
        }

        public void Clear()
        {
            entityArray.Clear();
        }

        public bool Contains(Entity entity)
        {
            return entityArray.Contains(entity);
        }

        /// <summary>
        /// ArrayList.Remove takes out only the first matching element, so a duplicated entity stays
        /// in the list once per extra copy.
        /// </summary>
        public bool Remove(Entity entity)
        {
            if (!entityArray.Contains(entity))
                return false;

            entityArray.Remove(entity);
            return true;
        }

        /// <summary>
        /// Each entity in the argument removes one matching occurrence, absent ones are skipped,
        /// and the result is true even when nothing was removed.
        /// </summary>
        public bool Remove(EntityList entityList)
        {
            foreach (Entity e in entityList)
                entityArray.Remove(e);

            return true;
        }

        public Entity this[int index]
        {
            get
            {
                // An empty list gives null for any index; a non-empty list still throws when the
                // index is out of range.
                if (entityArray.Count == 0)
                    return null;
                else
                    return (Entity)entityArray[index];
            }
        }

        /// <summary>
        /// The ArrayList is created writable here, so this reports false.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return entityArray.IsReadOnly;
            }
        }

        /// +=, -= Operator definition
        public static EntityList operator +(EntityList list, Entity entity)
        {
            // No new list is made, so in b = a + e both a and b name the same, changed list.
            list.Add(entity);
            return list;
        }

        public static EntityList operator +(EntityList list, EntityList entityList)
        {
            list.Add(entityList);
            return list;
        }

        public static EntityList operator -(EntityList list, Entity entity)
        {
            list.Remove(entity);
            return list;
        }

        public static EntityList operator -(EntityList list, EntityList entityList)
        {
            list.Remove(entityList);
            return list;
        }

        public void CreateBlobVertexBuffer(GraphicsDevice device)
        {
            // This assumes every entity shares the graphicAvatar of the first one; only entity 0's
            // mesh is copied into the buffers.
            if (Count <= 0)
                return;

            if (Count < MaxBlobCount)
                MaxBlobCount = Count;

            // For example, 100 vertices per mesh and 32 copies give 3200 vertices.
            vertexNumber = ((Entity)entityArray[0]).graphicAvatar.VertexCount * MaxBlobCount;

            // Both buffers have one entry per vertex of all copies, so vertex i and id i describe
            // the same point.
            VBO = new VertexBuffer(device, typeof(Vertex), vertexNumber, BufferUsage.WriteOnly);
            IDBO = new VertexBuffer(device, typeof(BlobId), vertexNumber, BufferUsage.WriteOnly);

            // Stream 0 offsets follow the element sizes: 16 + 8 + 12 + 12 + 12 + 16 + 16 gives a
            // 92-byte stride, which the Vertex struct's layout has to match. The last element
            // comes from stream 1 as a second Position channel holding the copy slot.
            VertexElement[] VBOElements = new VertexElement[] {
                                           new VertexElement(0, 0, VertexElementFormat.Vector4, VertexElementMethod.Default , VertexElementUsage.Position, 0), 
                                           new VertexElement(0, 16, VertexElementFormat.Vector2, VertexElementMethod.Default , VertexElementUsage.TextureCoordinate, 0), 
                                           new VertexElement(0, 24, VertexElementFormat.Vector3, VertexElementMethod.Default , VertexElementUsage.Normal, 0), 
                                           new VertexElement(0, 36, VertexElementFormat.Vector3, VertexElementMethod.Default , VertexElementUsage.Tangent, 0), 
                                           new VertexElement(0, 48, VertexElementFormat.Vector3, VertexElementMethod.Default , VertexElementUsage.Binormal, 0), 
                                           new VertexElement(0, 60, VertexElementFormat.Vector4, VertexElementMethod.Default , VertexElementUsage.BlendWeight, 0), 
                                           new VertexElement(0, 76, VertexElementFormat.Vector4, VertexElementMethod.Default , VertexElementUsage.BlendIndices, 0), 
                                           new VertexElement(1, 0, VertexElementFormat.Single, VertexElementMethod.Default , VertexElementUsage.Position, 1), 
            };

            VBODeclaration = new VertexDeclaration(device, VBOElements);

            Vertex[] vertex = new Vertex[vertexNumber];
            BlobId[] blobId = new BlobId[vertexNumber];

            //Create Vertices for VertexBuffer and idsAndNumbersBuffer
            int currentOffset = 0;
            for (int entityID = 0; entityID < MaxBlobCount; entityID++)
            {
                // Each mesh copy gets its slot number on every vertex, and GetVertices moves
                // currentOffset forward past that copy.
                for (int vertex_Id = 0; vertex_Id < ((Entity)entityArray[0]).graphicAvatar.VertexCount; vertex_Id++)
                {
                        // This relies on GetVertices moving currentOffset forward by exactly
                        // VertexCount, so each run of ids lines up with the vertices written for
                        // that copy.
                        blobId[currentOffset + vertex_Id].id = entityID;
                }

                ((Entity)entityArray[0]).graphicAvatar.GetVertices(ref vertex, ref currentOffset);
            }

            VBO.SetData<Vertex>(vertex);
            IDBO.SetData<BlobId>(blobId);

            // Uses 32-bit indices, with one index per vertex.
            IBO = new IndexBuffer(device, typeof(Int32), vertexNumber, BufferUsage.WriteOnly);

            // Vertices are drawn unindexed in order, so each run of three makes one triangle.
            Int32[] ind = new Int32[vertexNumber];
            // The indices run 0, 1, 2 and so on, so 3200 vertices get indices 0 through 3199.
            for (int i = 0; i < vertexNumber; i++)
                ind[i] = i;

            IBO.SetData<Int32>(ind);
        }

        private void RenderBlob(GraphicsDevice device, Effect effect)
        {
            if (this.VBO == null || IDBO == null || Count == 0)
                return;

            ((Entity)entityArray[0]).graphicAvatar.SetTextures(effect);

            // Entities are taken in list order, and each draw's offset marks where the next group
            // starts.
            int remainingEntities = Count;
            int offset = 0;

            while (remainingEntities > 0)
            {
                // Entities are drawn in groups of up to MaxBlobCount. With a cap of 32, 70
                // entities take three draws: 32, 32 and 6.
                int currentBound = MaxBlobCount;

                if (remainingEntities < currentBound)
                    currentBound = remainingEntities;

                Matrix[] matrix = new Matrix[currentBound];

                for (int entityID = 0; entityID < currentBound; entityID++)
                {
                    // Matrix i belongs to mesh copy slot i, so the shader can use the per-vertex
                    // id to pick this entity's world transform.
                    matrix[entityID] = ((Entity)entityArray[offset + entityID]).WorldTransformation;
                }

                // The matrix array must not be longer than the shader's BlobMatrix array.
                effect.Parameters["BlobMatrix"].SetValue(matrix);
                effect.CommitChanges();

                // The declaration, both streams and the indices are bound again for every group.
                device.VertexDeclaration = VBODeclaration;
                device.Vertices[0].SetSource(VBO, 0, VBODeclaration.GetVertexStrideSize(0));
                // Each id entry is 4 bytes wide, so it is read with a stride of sizeof(int).
                device.Vertices[1].SetSource(IDBO, 0, sizeof(int));
                device.Indices = IBO;

                // Only the first currentBound copies of the mesh are drawn, so the final partial
                // group does not draw unused slots.
                vertexNumber = ((Entity)entityArray[0]).graphicAvatar.VertexCount * currentBound;
                // With 100 vertices per mesh and a group of 6, 600 vertices make 200 triangles.
                // Each group starts at vertex 0, because the copies are the same and only the
                // matrices differ.
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, vertexNumber, 0,
                                            vertexNumber / 3);

                remainingEntities -= currentBound;
                offset += currentBound;
            }
        }

        private void RenderUnique(GraphicsDevice device, Effect effect, EntityRenderStyle style)
        {
            // Each entity draws itself with its own state and the given style, and the blob
            // buffers are not used.
            foreach (Entity entity in entityArray)
            {
                entity.Render(device, effect, style);
            }
        }

        public void Render(GraphicsDevice device, Effect effect, EntityListRenderMode mode)
        {
            // Uses the Normal style.
            Render(device, effect, mode, EntityRenderStyle.Normal);
        }

        public void Render(GraphicsDevice device, Effect effect, EntityListRenderMode mode, EntityRenderStyle style)
        {
            // The style reaches only the Unique path, and Blob mode ignores it.
            switch (mode)
            {
                case EntityListRenderMode.Unique:
                    RenderUnique(device, effect, style);
                    break;
                case EntityListRenderMode.Blob:
                    RenderBlob(device, effect);
                    break;
                // Instanced mode draws nothing.
                case EntityListRenderMode.Instanced:
                    break;
            }
        }
    }
}
