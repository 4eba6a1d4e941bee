/*
 * Extends the skinned model with morph targets. Each of up to sixteen channels holds per-corner
 * position and normal offsets taken from another model, plus a weight. CreateVertexBuffer must run
 * first, because it builds the base buffer and a declaration with four extra streams.
 * SetMorphChannel needs that buffer to fill a channel, and SetMorphValue sets the weights. Render
 * binds at most four weighted channels to streams 1 to 4 and passes their weights to the effect's
 * Morph array, so no blending happens on the CPU.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    public class MorphSkinnedModel : SkinnedModel
    {
        /// <summary>
        /// These are the number of channels a model keeps and the number a single draw can use. The
        /// four matches the morph streams declared in CreateVertexBuffer and the length of the
        /// Morph array.
        /// </summary>
        protected const int maxMorphChannels = 16;
        protected const int maxVertexChannels = 4;
        /// <summary>
        /// Indexed by channel, and an entry stays null until SetMorphChannel fills it. MorphValues
        /// holds the matching weight, and Render skips any channel whose weight is zero.
        /// </summary>
        protected VertexBuffer[] MorphChannels = new VertexBuffer[maxMorphChannels];
        protected float[] MorphValues = new float[maxMorphChannels];

        public MorphSkinnedModel() { ;}
        public MorphSkinnedModel(string filename) : base(filename) { ;}
        public MorphSkinnedModel(string filename, float scale) : base(filename, scale) { ;}


        public override void CreateVertexBuffer(GraphicsDevice device)
        {
            base.CreateVertexBuffer(device);
            // Stream 0 carries the full skinned vertex, 92 bytes. Streams 1 to 4 each carry a
            // 28-byte position and normal offset whose usage index equals the stream number, so
            // the shader reads them as POSITION1..4 and NORMAL1..4.
            VertexElement[] velems = { new VertexElement(0, 0, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Position, 0),  // pos (stream0)
                                        new VertexElement(0, 16, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0),   // texC (stream0)
                                        new VertexElement(0, 24, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Normal, 0),             // normal (stream0)
                                        new VertexElement(0, 36, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Tangent, 0),            // tangent (stream0)
                                        new VertexElement(0, 48, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Binormal, 0),           // binormal (stream0)
                                        new VertexElement(0, 60, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.BlendWeight, 0),        // weights (stream0)
                                        new VertexElement(0, 76, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.BlendIndices, 0),       // indices (stream0)

                                        new VertexElement(1, 0, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Position, 1),   // pos (stream1)
                                        new VertexElement(1, 16, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Normal, 1),   // normals (stream1)

                                        new VertexElement(2, 0, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Position, 2),   // pos (stream2)
                                        new VertexElement(2, 16, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Normal, 2),   // normals (stream2)

                                        new VertexElement(3, 0, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Position, 3),   // pos (stream3)
                                        new VertexElement(3, 16, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Normal, 3),   // normals (stream3)

                                        new VertexElement(4, 0, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Position, 4),   // pos (stream4)
                                        new VertexElement(4, 16, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Normal, 4) };  // normals (stream4)
            VBODeclaration = new VertexDeclaration(device, velems);
        }
        public void SetMorphChannel(GraphicsDevice device, SkinnedModel morph, int index)
        {
            // The index wraps, so 17 addresses channel 1, the same slot that SetMorphValue(17,
            // value) weights.
            index %= maxMorphChannels;
            if (VBO == null || morph == null)
                return;
            // Holds one entry per face corner, written at 3*i+j in face order, so it lines up with
            // the per-corner vertex ranges Render draws from.
            MorphChannels[index] = new VertexBuffer(device, typeof(MorphVertex), FaceNumber * 3, BufferUsage.WriteOnly);
            MorphVertex[] verts = new MorphVertex[FaceNumber * 3];
            for (int i = 0; i < FaceNumber; i++)
            {
                int[] id = { Faces[i].v1, Faces[i].v2, Faces[i].v3 };
                for (int j = 0; j < 3; j++)
                {
                    // W is zero, so the stored value is a pure offset. For example, a base vertex
                    // at (1,2,3) and a morph vertex at (1.5,2,3) give (0.5,0,0,0).
                    Vector4 pos1 = new Vector4(Vertices[id[j]].v.x, Vertices[id[j]].v.y, Vertices[id[j]].v.z, 0);
                    Vector3 n1 = new Vector3(Vertices[id[j]].n.x, Vertices[id[j]].n.y, Vertices[id[j]].n.z);
                    Vector4 pos2;
                    Vector3 n2 = new Vector3(0, 0, 1);
                    // A morph with fewer vertices than the base cannot supply this corner. The
                    // position offset then becomes minus the base position, so at weight 1 the
                    // corner moves to the origin, and the normal offset stays (0,0,1).
                    if (id[j] < morph.VertexNumber)
                    {
                        pos2 = new Vector4(morph.Vertices[id[j]].v.x - pos1.X, morph.Vertices[id[j]].v.y - pos1.Y, morph.Vertices[id[j]].v.z - pos1.Z, 0);
                        n2 = new Vector3(morph.Vertices[id[j]].n.x - n1.X, morph.Vertices[id[j]].n.y - n1.Y, morph.Vertices[id[j]].n.z - n1.Z);
                    }
                    else
                    {
                        pos2 = -pos1;
                    }
                    verts[3 * i + j].v = pos2;
                    verts[3 * i + j].n = n2;
                }
            }
            MorphChannels[index].SetData(verts);
        }
        public void FixMorphChannel(GraphicsDevice device, int index, float value)
        {
        }


        //WARNING! ResetMorphValues() should be called before adding new morph targets!!!
        public void ResetMorphValues()
        {
            for (int i = 0; i < maxMorphChannels; i++)
                MorphValues[i] = 0;
        }
        public void SetMorphValue(int index, float value)
        {
            index %= maxMorphChannels;
            MorphValues[index] = value;
        }
        public override void Render(GraphicsDevice device, Effect effect)
        {
            if (VBO == null)
                return;

            device.VertexDeclaration = VBODeclaration;
            // The stride is read from the declaration, so it follows any change to the stream 0
            // layout.
            device.Vertices[0].SetSource(VBO, 0, VBODeclaration.GetVertexStrideSize(0));

            // prepare and set morph channels
            float[] mvals = new float[maxVertexChannels];
            // Collects up to four nonzero weights in channel order and drops any further nonzero
            // channels for this draw. For example, weights only at channels 2 and 5 give Morph
            // {w2, w5, 0, 0}, with channels 2 and 5 bound to streams 1 and 2.
            int cnt = 0;
            for (int i = 0; i < maxMorphChannels; i++)
                if (MorphValues[i] != 0 && cnt < maxVertexChannels)
                {
                    mvals[cnt] = MorphValues[i];
                    device.Vertices[cnt + 1].SetSource(MorphChannels[i], 0, VBODeclaration.GetVertexStrideSize(cnt + 1));
                    cnt++;
                }
            // Unused streams still need a source because the declaration names all five. The base
            // buffer is bound here with the 28-byte morph stride, and the zero weight cancels
            // whatever it yields.
            for (int i = cnt; i < maxVertexChannels; i++)
            {
                mvals[i] = 0;
                device.Vertices[i + 1].SetSource(VBO, 0, VBODeclaration.GetVertexStrideSize(i + 1));
            }
            // CommitChanges sends the new Morph values to the device, which parameter changes need
            // when a pass is already active.
            effect.Parameters["Morph"].SetValue(mvals);
            effect.CommitChanges();

            device.Indices = IBO;
            // Draws each material's triangles with its own textures. The minimum vertex index and
            // start index are materialIndices*3, and the vertex count is materialPolyCount*3,
            // because the buffers hold three vertices per face.
            for (int i = 0; i < maxTextureChannels; i++)
                if (materialPolyCount[i] != 0)
                {
                    SetTextures(effect, i);
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, materialIndices[i] * 3, materialPolyCount[i] * 3, materialIndices[i] * 3, materialPolyCount[i]);
                }
            // Unbinding every stream, 0 and the four morph streams, before returning keeps these
            // buffers from leaking into the next draw call's stream state.
            for (int i = 0; i <= maxVertexChannels; i++)
                device.Vertices[i].SetSource(null, 0, 0);
        }
        /// <summary>
        /// Returns the five-stream declaration built above instead of the base class's.
        /// </summary>
        public override VertexDeclaration VertexDeclaration { get { return VBODeclaration; } }
    }
}
