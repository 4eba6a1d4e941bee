/*
 * Builds a fixed GPU vertex buffer of textured quads, one per particle, whose starting state comes
 * from a ParticleDescriptor. The constructor runs Build_Square once for each particle.
 * Build_Square draws any random values and writes the same state into all six vertices of that
 * quad. The whole array is then uploaded in one SetData call. Nothing here writes the buffer
 * again, so any change over time can only come from what the effect does with these per-vertex
 * values. Render binds the texture, declaration and buffer and draws the quads as a plain triangle
 * list.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    /// <summary>
    /// Settings read by the Particles constructor and Build_Square; each particle copies what it
    /// needs when the buffer is built.
    /// </summary>
    public class ParticleDescriptor
    {
        /// <summary>
        /// Chooses the branch in Build_Square that sets the starting motion: Point and Sphere fill
        /// Velocity, while Circle and Square fill the vector that is written to p instead.
        /// </summary>
        public ParticleEmitter emiterShape = ParticleEmitter.Sphere;
        public float Spread_Speed = 40f;
        public float Size = 5f;
        /// <summary>
        /// Default is 8π; when Rotation_Random is set, each particle draws its own rotation up to
        /// this value instead.
        /// </summary>
        public float Rotation_Speed = (float)Math.PI * 8f;
        public bool Color_Random = false;
        public bool Accel_Random = false;
        public bool Size_Random = false;
        public bool Flow = false;
        public bool Spread_Speed_Random = true;
        public bool Delta_Time_Random = true;
        public bool Rotation_Random = true;

        public int MaxBounce = 3;          // Should reflect more than max_bounce times, destroy particle
        public float Momentum_Loss= 1.0f;    // Final momentum = momentum * (1-momentumloss)
        public Vector3 Accel = new Vector3(0, -100f, 0);  // Gravity
        public Vector3 Accel_Velocity_Dependent = new Vector3(-1.225f, 0f, -1.225f); // Density of air: -1.225kg/m^3
        public Vector3 Velocity = new Vector3(0);     // Starting Velocity
        public Vector3 Color = new Vector3(0.2f, 0.2f, 1.0f);     // Overall color
        /// <summary>
        /// Lower bound for each channel when Color_Random is set, with Color as the upper bound.
        /// </summary>
        public Vector3 minColor = new Vector3(0.75f, 0.75f, 0.75f);
        public Texture texture;
        public float Alpha = 1.0f;
        public float Lifespan = 1.0f;
        /// <summary>
        /// Written unchanged to lts.Z of every vertex.
        /// </summary>
        public float Scaling = -1.0f;
        public bool loop = true;
        public bool additive = true;

        public ParticleDescriptor()
        {
        }
    }
    public class Particles : GraphicAvatar
    {
        //Data
        public bool Loaded;
        /// <summary>
        /// Also sets the buffer size, at six vertices per particle.
        /// </summary>
        public int Count; // Maximum number of particles

        // XBox graphics Declaration
        VertexDeclaration VBODeclaration;
        VertexBuffer VBO;
        IndexBuffer IBO;

        // texture
        public Texture texture;

        // state
        public bool loop = true;
        public bool additive = true;

        //Constructor
        public Particles(GraphicsDevice device, int num, ParticleDescriptor desc)
        {
            Count = num;
            loop = desc.loop;
            additive = desc.additive;
            texture = desc.texture;
            

            // six vertices per particle
            VBO = new VertexBuffer(device, typeof(ParticleVertex), Count * 6, BufferUsage.WriteOnly);

            // Build square geometries
            ParticleVertex[] sq = new ParticleVertex[Count * 6];

            // Create VertexDeclaration instance
            VertexElement[] elems = new VertexElement[]{
			    new VertexElement(0, 0,  VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Position, 0),
			    new VertexElement(0, 16, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0),
			    new VertexElement(0, 24, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Color, 0),
			    new VertexElement(0, 40, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 1),
			    new VertexElement(0, 52, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 2),
			    new VertexElement(0, 64, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 3)
		    };

            // The offsets are byte offsets that follow each other without gaps: a Vector4 takes 16
            // bytes, a Vector2 8 and a Vector3 12, so the elements end at 76, the stride that
            // Render reads back from this declaration.
            VBODeclaration = new VertexDeclaration(device, elems);

            // Build each quad
            for (int i = 0; i < Count; i++)
                Build_Square(sq, i * 6, desc);

            // sq is local, so after this single upload the built values live only in the
            // write-only buffer.
            VBO.SetData(sq);
        }

        /// <summary>
        /// Create one square particle
        /// </summary>
        /// <param name="vertices">Vertex Array</param>
        /// <param name="index">index</param>
        /// <param name="desc"></param>
        private void Build_Square(ParticleVertex[] vertices,
            int index, ParticleDescriptor desc)
        {
            // The size goes to uv.Y of all six vertices; with Size_Random it is drawn between 0
            // and Size.
            float sizeOfParticle = desc.Size;
            if (desc.Size_Random)
                sizeOfParticle = XNAHelper.Random(0, desc.Size, 0);

            // set uv coordinate for quad
            vertices[index + 0].uv.X = 0;
            // Each of the six vertices gets its own uv.X, so the vertices of one quad can be told
            // apart even though every other field is the same for all six.
            vertices[index + 1].uv.X = 1;
            vertices[index + 2].uv.X = 3;
            vertices[index + 3].uv.X = 0;
            vertices[index + 4].uv.X = 3;
            vertices[index + 5].uv.X = 2;

            // velVec4 stays zero for Point and Sphere, and Velocity stays zero for Circle and
            // Square, so each emitter shape fills only one of the two.
            Vector4 velVec4 = new Vector4();
            Vector3 Velocity = new Vector3();
            switch (desc.emiterShape)
            {
                case ParticleEmitter.Point:
                    Velocity = new Vector3(
                    XNAHelper.Random(0, desc.Spread_Speed * 2, 1),
                    XNAHelper.Random(0, desc.Spread_Speed * 2, 1),
                    XNAHelper.Random(0, desc.Spread_Speed * 2, 1));
                    break;
                case ParticleEmitter.Sphere:
                    // theta and phi give a direction whose three terms have a squared sum of
                    // dist²; for example, dist 40, theta 0 and phi π/2 give (40, 0, 0).
                    float theta = XNAHelper.Random(0, (float)Math.PI * 2.0f , 1);
                    float phi = XNAHelper.Random(0, (float)Math.PI * 2.0f, 1);
                    float dist = desc.Spread_Speed;
                    if(desc.Spread_Speed_Random)
                        dist = XNAHelper.Random(0, desc.Spread_Speed, 0);

                    Velocity = new Vector3(
                        dist * (float)Math.Cos(theta) * (float)Math.Sin(phi),
                        dist * (float)Math.Sin(theta) * (float)Math.Sin(phi),
                        dist * (float)Math.Cos(phi));
                    break;
                case ParticleEmitter.Circle:
                    theta = XNAHelper.Random(0, (float)Math.PI * 2.0f, 1);
                    // With Spread_Speed_Random set, the next line replaces this value, so the
                    // Momentum_Loss term only counts when that flag is off.
                    dist = desc.Spread_Speed + XNAHelper.Random(0, desc.Momentum_Loss, 1) * 1.5f;
                    if (desc.Spread_Speed_Random)
                        dist = XNAHelper.Random(0, desc.Spread_Speed, 0);

                    // Lies in the XZ plane; the W of 1 is overwritten with the rotation when the
                    // vector is written to p.
                    velVec4 = new Vector4(
                        dist * (float)Math.Cos(theta),
                        0,
                        dist * (float)Math.Sin(theta),
                        1);
                    break;
                case ParticleEmitter.Square:
                    velVec4 = new Vector4(
                    XNAHelper.Random(0, desc.Spread_Speed, 1),
                    XNAHelper.Random(0, desc.Spread_Speed, 1),
                    XNAHelper.Random(0, desc.Spread_Speed, 1),
                    1);
                    break;
            }

            // desc.Velocity is added for every shape, so with Circle or Square the stored momentum
            // is just desc.Velocity.
            Velocity += desc.Velocity;

            float delta_time = 0;
            // Without Delta_Time_Random every particle gets 0; with it, each particle gets its own
            // value up to Lifespan, stored in lts.Y.
            if (desc.Delta_Time_Random)
                delta_time = XNAHelper.Random(0, desc.Lifespan, 0);

            float rotation = desc.Rotation_Speed;
            if (desc.Rotation_Random)
                rotation = XNAHelper.Random(0, desc.Rotation_Speed, 1);

            Vector3 color = desc.Color;
            if (desc.Color_Random)
                color = new Vector3(
                    XNAHelper.Random(desc.minColor.X, desc.Color.X, 0),
                    XNAHelper.Random(desc.minColor.Y, desc.Color.Y, 0),
                    XNAHelper.Random(desc.minColor.Z, desc.Color.Z, 0));

            Vector3 accel = desc.Accel;
            if (desc.Accel_Random)
                accel = new Vector3(
                    XNAHelper.Random(0, desc.Accel.X, 0),
                    XNAHelper.Random(0, desc.Accel.Y, 0),
                    XNAHelper.Random(0, desc.Accel.Z, 0));

            // All six vertices get identical state apart from uv.X, so the per-particle data can
            // be read from any vertex of the quad.
            for (int f = 0; f < 6; f++)
            {
                // vertex

                vertices[index + f].uv.Y = sizeOfParticle;
                vertices[index + f].p = velVec4;
                vertices[index + f].p.W = rotation;
                // momentum (speed in all 3 dimensions @ start)
                vertices[index + f].momentum.X = Velocity.X;
                vertices[index + f].momentum.Y = Velocity.Y;
                vertices[index + f].momentum.Z = Velocity.Z;
                // Accelleration
                vertices[index + f].acceleration.X = accel.X + Velocity.X * desc.Accel_Velocity_Dependent.X;
                vertices[index + f].acceleration.Y = accel.Y + Velocity.Y * desc.Accel_Velocity_Dependent.Y;
                vertices[index + f].acceleration.Z = accel.Z + Velocity.Z * desc.Accel_Velocity_Dependent.Z;
                // color
                vertices[index + f].color.X = color.X;
                vertices[index + f].color.Y = color.Y;
                vertices[index + f].color.Z = color.Z;
                vertices[index + f].color.W = desc.Alpha;
                // lifespan
                vertices[index + f].lts.X = desc.Lifespan;
                vertices[index + f].lts.Y = delta_time;
                vertices[index + f].lts.Z = desc.Scaling;
            }
        }

        /// <summary>
        /// Render particles
        /// </summary>
        /// <param name="device">XNA GraphicsDevice</param>
        public override void Render(GraphicsDevice device, Effect effect)
        {
            if (VBO == null)
                return;

            // The texture is set before the draw so the effect samples this particle set's
            // ColorMap.
            SetTextures(effect);

            // set vertex decl
            device.VertexDeclaration = VBODeclaration;
            // Use XNA objects for rendering
            device.Vertices[0].SetSource(VBO, 0, VBODeclaration.GetVertexStrideSize(0));

            // Draw
            device.DrawPrimitives(PrimitiveType.TriangleList, 0, Count * 2);
        }

        public override void SetTextures(Effect effect)
        {
            if (effect == null || texture == null)
                return;
            // CommitChanges pushes the new parameter to the device, which is needed when an effect
            // pass has already begun.
            effect.Parameters["ColorMap"].SetValue(texture);
            effect.CommitChanges();
        }

        public override VertexBuffer VertexBuffer
        {
            get { return VBO; }
        }

        public override IndexBuffer IndexBuffer
        {
            get { return IBO; }
        }

        /// <summary>
        /// Matches the number of vertices allocated in the constructor.
        /// </summary>
        public override int VertexCount
        {
            get { return Count * 6; }
        }
    }
}
