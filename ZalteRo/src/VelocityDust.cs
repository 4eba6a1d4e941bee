/*
 * Builds a fixed vertex buffer of line segments for streak effects. The constructor writes Count
 * pairs of vertices, one pair per line. Both vertices of a pair share a random XYZ inside the
 * volume; their W is 0 and 1, and their alpha is 0.5 and 0. Render binds that buffer with its own
 * declaration and draws it as a line list without an index buffer.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    /// <summary>
    /// Velocity dust creates streaky lines of color.
    /// </summary>
    public class VelocityDust : GraphicAvatar
    {
        private VertexDeclaration VBODeclaration;
        private VertexBuffer VBO;
        /// <summary>
        /// Drawing uses no index buffer; DrawPrimitives reads the vertices in order.
        /// </summary>
        private IndexBuffer IBO;

        public bool Loaded = false;
        public int Count = 0;

        public bool additive = true;
        public Texture texture;
        public int textureRowCount = 1, textureColumnCount = 1;

        public VelocityDust(GraphicsDevice device, int num, float volume, Vector3 color)
        {
            Count = num;
            // The buffer holds two vertices per line, so 100 lines take 200 vertices.
            VBO = new VertexBuffer(device, typeof(ParticleVolumeVertex), Count * 2, BufferUsage.WriteOnly);

            // Build VBO
            VelocityDustVertex[] volume_buffer = new VelocityDustVertex[Count * 2];
            VertexElement[] elements = new VertexElement[2];
            // Position is a Vector4 at byte offset 0, so its W component travels to the shader
            // along with XYZ.
            elements[0] = new VertexElement(0, 0, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Position, 0);
            // Color starts after the four position floats at byte offset 16, which makes each
            // vertex 32 bytes.
            elements[1] = new VertexElement(0, sizeof(float) * 4, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Color, 0);
            VBODeclaration = new VertexDeclaration(device, elements);

            for (int x = 0; x < Count; x++)
            {
                Build_Line(volume_buffer, x * 2, volume, color);
            }

            VBO.SetData<VelocityDustVertex>(volume_buffer);
        }

        private void Build_Line(VelocityDustVertex[] vertices, int index, float volume, Vector3 color)
        {
            // One random point is drawn per line, with each coordinate from XNAHelper.Random using
            // bounds 0 and volume, and it is shared by both ends.
            Vector4 p = new Vector4(
               XNAHelper.Random(0, volume, 1.0f),
                XNAHelper.Random(0, volume, 1.0f),
                XNAHelper.Random(0, volume, 1.0f),
                1.0f);

            for (int i = 0; i < 2; i++)
            {
                vertices[index + i].p = p;
                // Both ends have the same XYZ and differ only in W (0 or 1), which lets the effect
                // tell the two ends apart.
                vertices[index + i].p.W = i;
                vertices[index + i].color.X = color.X;
                vertices[index + i].color.Y = color.Y;
                vertices[index + i].color.Z = color.Z;
                if (i == 0)
                {
                    // The first end is half opaque and the second fully transparent, so the color
                    // fades along the streak.
                    vertices[index + i].color.W = 0.5f;
                }
                else
                {
                    vertices[index + i].color.W = 0f;
                }
            }
        }

        public override void Render(GraphicsDevice device, Effect effect)
        {
            // Without a vertex buffer there is nothing to bind, so the call draws nothing.
            if (VBO == null)
                return;

            device.VertexDeclaration = VBODeclaration;
            // The stride comes from the declaration, 32 bytes, so it stays in step with the vertex
            // layout.
            device.Vertices[0].SetSource(VBO, 0, VBODeclaration.GetVertexStrideSize(0));

            // Count is the number of lines; LineList uses two vertices for each one.
            device.DrawPrimitives(PrimitiveType.LineList, 0, Count);
        }

        public override void SetTextures(Effect effect)
        {
        }

        public override VertexBuffer VertexBuffer
        {
            get { return VBO; }
        }

        public override IndexBuffer IndexBuffer
        {
            get { return IBO; }
        }

        public override int VertexCount
        {
            get
            {
                // Two vertices per line, matching what the constructor wrote.
                return Count * 2;
            }
        }
    }
}
