/*
 * Represents a textured rectangle centred on the origin in the XY plane, stored as two triangles
 * in a six-vertex array. Construction builds those vertices from the size and copies them into a
 * vertex buffer and identity index buffer exposed through the overridden properties, while Render
 * draws straight from the in-memory array. GetVertices copies the same six corners into a caller's
 * array so several avatars can be packed together.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    public class Sprite : GraphicAvatar
    {
        #region Members
        public Texture texture;
        protected VertexDeclaration VBODeclaration;
        private VertexBuffer VBO;
        private IndexBuffer IBO;
        /// <summary>
        /// Two triangles with no shared vertices, filled by Create and read by Render, GetVertices
        /// and CreateVertexBuffer.
        /// </summary>
        private VertexPositionTexture[] nonIndexedPlane = new VertexPositionTexture[6];
        private Vector2 size = new Vector2();

        #endregion

        #region Methods
        public Sprite(GraphicsDevice device, Texture texture, Vector2 size)
        {
            this.size = size;
            Create(device, texture, size);
        }

        /// <summary>
        /// Takes its size from the texture's pixel dimensions, which needs a Texture2D; without a
        /// texture the size stays zero and the quad collapses to a point.
        /// </summary>
        public Sprite(GraphicsDevice device, Texture texture)
        {
            if (texture != null)
            {
                size = new Vector2(((Texture2D)texture).Width, ((Texture2D)texture).Height);
            }
            Create(device, texture, size);
        }

        private void Create(GraphicsDevice device, Texture texture, Vector2 size)
        {
            this.texture = texture;
            this.size = size;

            // Half-size offsets: a 64 by 32 sprite spans -32 to 32 on X and -16 to 16 on Y.
            Vector3 upperLeft = new Vector3(-size.X / 2, -size.Y / 2, 0);
            Vector3 upperRight = new Vector3(-size.X / 2, size.Y / 2, 0);
            Vector3 lowerLeft = new Vector3(size.X / 2, -size.Y / 2 , 0);
            Vector3 lowerRight = new Vector3(size.X / 2, size.Y / 2, 0);

            // U grows with X and V shrinks as Y grows, so the top row of the image sits at
            // positive Y.
            Vector2 tUpperLeft = new Vector2(0, 1);
            Vector2 tUpperRight = new Vector2(0, 0);
            Vector2 tLowerLeft = new Vector2(1, 1);
            Vector2 tLowerRight = new Vector2(1, 0);

            // Slots are filled back to front, which sets each triangle's winding as the device
            // sees it for culling.
            nonIndexedPlane[2] = new VertexPositionTexture(upperLeft, tUpperLeft);
            nonIndexedPlane[1] = new VertexPositionTexture(upperRight, tUpperRight);
            nonIndexedPlane[0] = new VertexPositionTexture(lowerLeft, tLowerLeft);

            nonIndexedPlane[5] = new VertexPositionTexture(upperRight, tUpperRight);
            nonIndexedPlane[4] = new VertexPositionTexture(lowerRight, tLowerRight);
            nonIndexedPlane[3] = new VertexPositionTexture(lowerLeft, tLowerLeft);

            VBODeclaration = new VertexDeclaration(device, VertexPositionTexture.VertexElements);
            CreateVertexBuffer(device);

        }

        public override void SetTextures(Effect effect)
        {
            if (effect != null && texture != null)
            {
                effect.Parameters["ColorMap"].SetValue(texture);
                effect.CommitChanges();
            }
        }

        public override void Render(GraphicsDevice device, Effect effect)
        {
            if (device == null)
            {
                return;
            }
            // Draws from the array, not from VBO, so the declaration must describe
            // VertexPositionTexture.
            SetTextures(effect);
            device.VertexDeclaration = VBODeclaration;
            device.DrawUserPrimitives(PrimitiveType.TriangleList, nonIndexedPlane, 0, 2);
        }
        /// <summary>
        /// The caller's array needs room for six entries from index; index ends six further on,
        /// ready for the next avatar.
        /// </summary>
        public override void GetVertices(ref Vertex[] vertices, ref int index)
        {
            if (vertices == null)
            {
                return;
            }
            foreach (VertexPositionTexture v in nonIndexedPlane)
            {
                vertices[index].p = new Vector4(v.Position, 1);
                vertices[index].uv = v.TextureCoordinate;
                index++;
            }
        }

        public override int VertexCount { get { return 6; } }


        public override void CreateVertexBuffer(GraphicsDevice device)
        {
            // Filled through GetVertices, so the buffer holds the same six corners as the array,
            // each with W set to 1.
            VBO = new VertexBuffer(device, typeof(Vertex), 6, BufferUsage.WriteOnly);
            Vertex[] vertices = new Vertex[6];

            int currentIndex = 0;
            GetVertices(ref vertices, ref currentIndex);

            VBO.SetData<Vertex>(vertices);

            IBO = new IndexBuffer(device, typeof(short), 6, BufferUsage.WriteOnly);
            short[] indices = new short[6];
            for (int i = 0; i < 6; i++)
            {
                indices[i] = (short)i;
            }
            IBO.SetData<short>(indices);
        }
        #endregion

        #region Accessors & Mutators
        public override VertexBuffer VertexBuffer
        { get { return VBO; } }

        public override IndexBuffer IndexBuffer
        { get { return IBO; } }

        public override VertexDeclaration VertexDeclaration
        { get { return VBODeclaration; } }

        public Vector2 Size { get { return size; } }
        #endregion

    }
}
