/*
 * Builds a particle cloud once, at construction. Each of Count particles becomes six vertices (two
 * triangles) that share one position and one packed set of per-particle values, told apart only by
 * a corner number in uv.X. The descriptor picks cube, sphere, shell or random-walk placement and
 * fixed or random size, colour, atlas cell and rotation speed. Render hands the atlas grid and
 * texture to the effect and draws a triangle list, so turning each particle's six vertices into a
 * visible quad is left to the effect.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    public class ParticleVolume : GraphicAvatar
    {
        public bool Loaded;

        /// <summary>
        /// Number of particles; the buffer holds 6 * Count vertices, drawn as 2 * Count triangles.
        /// </summary>
        public int Count;
        private VertexDeclaration VBODeclaration;
        private VertexBuffer VBO;
        private IndexBuffer IBO;
        public Texture texture;

        public bool additive = true;

        /// <summary>
        /// Atlas grid size; the chosen cell is wrapped into it, and both counts are sent to the
        /// effect.
        /// </summary>
        public int textureRowCount = 1;
        public int textureColumnCount = 1;

        #region Constructors
        /// <summary>
        /// Random draws happen per particle, so two volumes built from the same descriptor differ.
        /// </summary>
        public ParticleVolume(GraphicsDevice device, int num, Texture texture, ParticleVolumeDescriptor desc, int rowCount, int columnCount)
        {
            Count = num;
            textureRowCount = rowCount;
            textureColumnCount = columnCount;
            this.texture = texture;
            additive = desc.additive;
            VBO = new VertexBuffer(device, typeof(ParticleVolumeVertex), this.Count * 6, BufferUsage.WriteOnly);

            ParticleVolumeVertex[] buildverts = new ParticleVolumeVertex[this.Count * 6];

            //Create the vertex declaration.
            VertexElement[] elements =
            {
                new VertexElement(0, 0, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Position, 0),                       //position
                new VertexElement(0, 4*4, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0),            //texture coordinates
                new VertexElement(0, 4*8, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Color, 0),     //color
            };

            // Offsets are in bytes, one 16-byte Vector4 after another (0, 16, 32), so
            // ParticleVolumeVertex must hold p, uv and color in that order.
            VBODeclaration = new VertexDeclaration(device, elements);


            for (int index = 0; index < this.Count; index++)
            {
                Build_Square(buildverts, index * 6, desc);
            }


            VBO.SetData<ParticleVolumeVertex>(buildverts);

        }
        #endregion
        #region Methods
        private void Build_Square(ParticleVolumeVertex[] vertices, int index, ParticleVolumeDescriptor desc)

        {

            float size = desc.Size;
            if (desc.Size_Random)
            {
                size = XNAHelper.Random(0, desc.Size, 0);
            }
            // Corner numbers: the two triangles are corners (0, 1, 3) and (0, 3, 2), which share
            // the diagonal from 0 to 3.
            vertices[index].uv.X = 0;
            vertices[index + 1].uv.X = 1;
            vertices[index + 2].uv.X = 3;
            vertices[index + 3].uv.X = 0;
            vertices[index + 4].uv.X = 3;
            vertices[index + 5].uv.X = 2;

            float alpha = desc.Alpha;

            Vector3 color = desc.Color;
            if (desc.Color_Random)
            {
                color = new Vector3(XNAHelper.Random(desc.minColor.X, desc.Color.X, 0), XNAHelper.Random(desc.minColor.Y, desc.Color.Y, 0), XNAHelper.Random(desc.minColor.Z, desc.Color.Z, 0));
            }

            int imageRow = desc.imageRow;
            int imageColumn = desc.imageColumn;
            if (desc.Image_Random == true)
            {
                imageRow = XNAHelper.Random(0, textureRowCount);
                imageColumn = XNAHelper.Random(0, textureColumnCount);

                if (desc.Image_RowProbabilityDecrease == true)
                {
                    // For a draw between 0 and 1, the negative logarithm is small for most draws
                    // and large only near 0, so low indices come up more often than high ones.
                    imageRow = (int)(-(Math.Log(XNAHelper.Random()) / 0.69314718055));
                }

                if (desc.Image_ColumnProbabilityDecrease == true)
                {
                    imageColumn = (int)(-(Math.Log(XNAHelper.Random()) / 0.69314718055));
                }
            }
            // Folds any index back into the grid: with 4 rows, a result of 5 becomes row 1.
            imageRow %= textureRowCount;
            imageColumn %= textureColumnCount;

            float rSpeed = desc.Rotation_Speed;
            if (desc.Rotation_Random == true)
            {
                rSpeed = XNAHelper.Random(0, desc.Rotation_Speed, 1);
            }

            Vector4 position = new Vector4();

            float theta;
            float phi;
            float rad;
            switch (desc.volumeShape)
            {
                case ParticleVolumeShape.Cube:
                    position = new Vector4(XNAHelper.Random(0, desc.Range, 1), XNAHelper.Random(0, desc.Range, 1), XNAHelper.Random(0, desc.Range, 1), 1);
                    break;
                case ParticleVolumeShape.Sphere:
                    theta = XNAHelper.Random(0, (float)(2 * Math.PI));
                    // acos(2u - 1) makes cos(phi) uniform over [-1, 1] for uniform u, spreading
                    // directions evenly over the sphere rather than bunching them at the poles.
                    phi = (float)Math.Acos(2 * XNAHelper.Random() - 1);
                    // Radius reaches at most half of Range, and the exponent 1/π favours the outer
                    // part. Example: u = 0.5 gives 0.5^(1/π) ≈ 0.80, so Range 100 yields a radius
                    // of about 40.
                    rad = 0.5f * desc.Range * (float)(Math.Pow(XNAHelper.Random(), 1 / (float)Math.PI));
                    position = new Vector4(rad * (float)Math.Cos(theta) * (float)Math.Sin(phi), rad * (float)Math.Sin(theta) * (float)Math.Sin(phi), rad * (float)Math.Cos(phi), 1);
                    break;
                case ParticleVolumeShape.Shell:
                    theta = XNAHelper.Random(0, (float)(2 * Math.PI));
                    phi = (float)Math.Acos(2 * XNAHelper.Random() - 1);
                    rad = (0.5f * desc.Range) + XNAHelper.Random(0, desc.Size * 2, 1);
                    position = new Vector4(rad * (float)Math.Cos(theta) * (float)Math.Sin(phi), rad * (float)Math.Sin(theta) * (float)Math.Sin(phi), rad * (float)Math.Cos(phi), 1);
                    break;
                case ParticleVolumeShape.Strange:
                    position = Itterate(desc.Range);
                    break;
            }

            // Packing: uv.Y carries size, uv.Z the column and uv.W the row. p.W holds the rotation
            // speed in place of 1, and color.W holds the alpha.
            for (int i = 0; i < 6; i++)
            {
                vertices[index + i].uv.Y = size;
                vertices[index + i].uv.Z = imageColumn;
                vertices[index + i].uv.W = imageRow;
                vertices[index + i].p = position;
                vertices[index + i].p.W = rSpeed;
                vertices[index + i].color.X = color.X;
                vertices[index + i].color.Y = color.Y;
                vertices[index + i].color.Z = color.Z;
                vertices[index + i].color.W = alpha;
            }
        }

        /// <summary>
        /// Random walk from the origin: steps of 100 units along the Backward vector of a random
        /// rotation, re-rotated randomly after each step. A rotation's Backward vector has unit
        /// length, so each step is exactly 100 units.
        /// </summary>
        private Vector4 Itterate(float range)
        {

            Vector3 current = Vector3.Zero;


            Matrix m = Matrix.Identity;


            m = Matrix.Multiply(m, Matrix.CreateFromYawPitchRoll(XNAHelper.Random(0, 2 * (float)Math.PI), XNAHelper.Random(0, 2 * (float)Math.PI), XNAHelper.Random(0, 2 * (float)Math.PI)));

            // The step count rounds up: range 250 runs for i = 0, 1 and 2, three steps, so the end
            // point lies at most 300 units out; range 0 returns the origin.
            for (int i = 0; i < (range / 100); i++)
            {

                current = current + m.Backward * 100;

                m = Matrix.Multiply(m, Matrix.CreateFromYawPitchRoll(XNAHelper.Random(0, 2 * (float)Math.PI), XNAHelper.Random(0, 2 * (float)Math.PI), XNAHelper.Random(0, 2 * (float)Math.PI)));
            }


            return new Vector4(current, 1);

        }
        #endregion

        #region Render
        /// <summary>
        /// Sets the grid counts and the texture, then draws two triangles per particle from the
        /// whole buffer.
        /// </summary>
        public override void Render(GraphicsDevice device, Effect effect)
        {
            if (this.VBO == null)
            {
                return;
            }

            effect.Parameters["TextureRowCount"].SetValue(this.textureRowCount);
            effect.Parameters["TextureColumnCount"].SetValue(this.textureColumnCount);

            SetTextures(effect);

            device.VertexDeclaration = VBODeclaration;
            device.Vertices[0].SetSource(this.VBO, 0, VBODeclaration.GetVertexStrideSize(0));
            device.DrawPrimitives(PrimitiveType.TriangleList, 0, Count * 2);
        }

        public override void SetTextures(Effect effect)
        {
            if (effect != null && this.texture != null)
            {
                effect.Parameters["ColorMap"].SetValue(this.texture);
                effect.CommitChanges();
            }
        }
        #endregion

        #region Properties
        public override VertexBuffer VertexBuffer
        {
            get { return this.VBO; }
        }

        public override IndexBuffer IndexBuffer
        {
            get { return this.IBO; }
        }

        public override int VertexCount
        {
            get { return Count * 6; }
        }

        #endregion
    }
}
