/*
 * Keeps a fixed ring of GPU particle quads, six vertices per particle, and fills it from emission
 * requests. Callers queue bursts with the count overload of Add. FlushAdditionPool builds every
 * queued particle into a scratch vertex array and uploads them in one write at the ring cursor.
 * The text overload instead builds and uploads one glyph quad per character at once. Each particle
 * stores its start point, straight-line end point, birth time, lifespan and look, so Update only
 * records the clock and Render passes it to the effect and draws the whole buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    // Particle descriptor
    public struct DynamicParticleDescriptor
    {
        public ParticleEmitter emiterShape;         // Particle emitter shape.
        public bool additive;                       // Additive type.
        public bool Spread_Speed_Random;            // Random speed flag.
        public bool Delta_Time_Random;              // Random time flag.
        public bool Rotation_Random;                // Random rotation flag.
        public bool Color_Random;                   // Random color flag.
        public bool Size_Random;                    // Random size flag.
        public float speed;                         // Particle's speed.
        public bool Flow;                           // Flow flag.
        public int MaxBounce;                       // Max particle bounce.
        /// <summary>
        /// Build_Square divides the second leg's travel time by speed*Momentum_Loss and the third
        /// by speed*Momentum_Loss squared, so the value 1 keeps every leg at one speed.
        /// </summary>
        public float Momentum_Loss;                 // Loss of momentum of the particle on bonce.
        public float Size;                          // Size.
        public float Rotation_Speed;                // rotation speed. 
        public Vector3 Color;                       // A color.
        public Vector3 minColor;                    // The minimum value that a random color could obtain.
        public float Alpha;                         // Opacity.
        public float Scaling;                       // That the particle will grove in size with time.
        public float Lifespan;                      // Life time duration.
        public int imageX;                          // Texture X index.
        public int imageY;                          // Texture Y index.

        /// <summary>
        /// Baseline defaults: white, size 15, speed 50, lifespan 5, random spread speed and random
        /// rotation on, atlas cell (0,0), the other random options off.
        /// </summary>
        public DynamicParticleDescriptor(ParticleEmitter shape)
        {
            emiterShape = shape;
            additive = false;
            Spread_Speed_Random = true;
            Delta_Time_Random = false;
            Rotation_Random = true;
            Color_Random = false;
            Size_Random = false;
            speed = 50;
            Flow = false;
            MaxBounce = 3;
            Momentum_Loss = 1;
            Size = 15;
            Rotation_Speed = (float)Math.PI * 8;
            Color = new Vector3(1, 1, 1);
            minColor = new Vector3(0.75f, 0.75f, 0.75f);
            Alpha = 1.0f;
            Scaling = -1f;
            Lifespan = 5;
            imageX = 0;
            imageY = 0;
        }
        /// <summary>
        /// Same defaults as the shape-only constructor except that the caller sets shape, color,
        /// atlas cell, size, the random-rotation flag, speed and lifespan.
        /// </summary>
        public DynamicParticleDescriptor(ParticleEmitter shape, Vector3 color, int imageX, int imageY, float size, bool rotate, float speed, float lifeSpan)
        {
            additive = false;
            Spread_Speed_Random = true;
            Delta_Time_Random = false;
            Color_Random = false;
            Size_Random = false;
            Flow = false;
            MaxBounce = 3;
            Momentum_Loss = 1;
            Rotation_Speed = (float)Math.PI * 8;
            minColor = new Vector3(0.75f, 0.75f, 0.75f);
            Alpha = 1.0f;
            Scaling = -1f;

            emiterShape = shape;
            Color = color;
            Size = size;
            Rotation_Random = rotate;
            this.imageX = imageX;
            this.imageY = imageY;
            Lifespan = lifeSpan;
            this.speed = speed;
        }
        /// <summary>
        /// Fixed to a Spray emitter at atlas cell (0,0) with speed 25, no random speed and no
        /// random rotation; the caller chooses color, size and lifespan and the rest take the
        /// shared defaults.
        /// </summary>
        public DynamicParticleDescriptor(Vector3 color, float size, float lifeSpan)
        {
            additive = false;
            Delta_Time_Random = false;
            Color_Random = false;
            Size_Random = false;
            Flow = false;
            MaxBounce = 3;
            Momentum_Loss = 1;
            Rotation_Speed = (float)Math.PI * 8;
            minColor = new Vector3(0.75f, 0.75f, 0.75f);
            Alpha = 1.0f;
            Scaling = -1f;

            emiterShape =  ParticleEmitter.Spray;
            Color = color;
            Size = size;
            Rotation_Random = false;
            imageX = 0;
            imageY = 0;
            Lifespan = lifeSpan;
            speed = 25;
            Spread_Speed_Random = false;
        }
    }


    // A DynamicParticles manage all tasks to render particles created from DynamicParticlesDescriptor
    public class DynamicParticles
    {
        // A request to collect all particles requested to an emiter in a same frame
        // Then flush in one time.
        private struct AdditionRequest
        {
            /// <summary>
            /// One queued Add call, held by value in the request list until the next flush builds
            /// addNum particles from it.
            /// </summary>
            public CollisionModel collisionModel;
            public Vector3 pos;
            public Matrix dir;
            public float speed;
            public int addNum;
            public DynamicParticleDescriptor desc;

            // A constructor
            public AdditionRequest(CollisionModel collisionModel, Vector3 pos, Matrix dir, float speed, int addNum, DynamicParticleDescriptor desc)
            {
                this.collisionModel = collisionModel;
                this.pos = pos;
                this.dir = dir;
                this.speed = speed;
                this.addNum = addNum;
                this.desc = desc;
            }
        }

        /// <summary>
        /// Also the ring size: the vertex buffer holds Count*6 vertices and nextIndex wraps modulo
        /// Count.
        /// </summary>
        private int Count;                              // The maximum number of particles that this emiter could emit.

        /// <summary>
        /// Counted in particles, not vertices; the byte offset of an upload is nextIndex * 6 *
        /// vertex stride.
        /// </summary>
        private int nextIndex;                          // the index of the next particle to add on the VBO.

        private VertexDeclaration VBODeclaration;       // The layout of the VBO's datas.
        private VertexBuffer VBO;                       // This contains all particle informations.
        private IndexBuffer IBO;                        // This contains indices to VBO.

        public Texture texture;                         // The current texture to present.

        public int textureRowCount = 1;                 // How many row countain the texture.
        public int textureColumnCount = 1;              // How many column countain the texture.

        public float currentTime;                       // The current time.

        public bool additive = true;                    // The blending mode.
        public float spacing = 1;                       // The spacing between each letter.


        /// <summary>
        /// Sum of addNum over the queued requests; Add flushes before this could pass Count, so one
        /// flush never writes more than Count particles into VBOBuffer.
        /// </summary>
        private int requestParticleCount;               // how many particle request to emit on the current frame

        private List<AdditionRequest> request = new List<AdditionRequest>();    // requests

        /// <summary>
        /// Scratch array sized for the whole ring; builders fill it from slot 0, and only the
        /// filled leading part is uploaded at the ring position.
        /// </summary>
        private DynamicParticleVertex[] VBOBuffer;      // The temporary buffer to upload a packet of particles instead of one-by-one

        // A constructor 
        public DynamicParticles(GraphicsDevice device, int num, Texture texture, int rowCount, int columnCount)
        {
            // A negative count leaves the object without buffers, which makes Render return
            // without drawing.
            if (num < 0 || VBO != null)
            {
                return;
            }
            Count = num;

            textureRowCount = rowCount;
            textureColumnCount = columnCount;

            this.texture = texture;

            // Six vertices per particle because each quad is two independent triangles with no
            // shared corners.
            VBO = new VertexBuffer(device, typeof(DynamicParticleVertex), Count * 6, BufferUsage.WriteOnly);
            VBOBuffer = new DynamicParticleVertex[Count * 6];


            // Seven Vector4 elements at 16-byte steps give a stride of 112 bytes, which
            // GetVertexStrideSize(0) returns for every upload offset and for the stream source.
            VertexElement[] pdv =
            {
                new VertexElement(0, 0, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Position,0),
                new VertexElement(0, 16, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0),
                new VertexElement(0, 32, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Color, 0),
                new VertexElement(0, 48, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate,1),
                new VertexElement(0, 64, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 2),
                new VertexElement(0, 80, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 3),
                new VertexElement(0, 96, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 4),
            };
            VBODeclaration = new VertexDeclaration(device, pdv);

            // Every slot starts as a placeholder built from a zeroed descriptor (size 0, alpha 0,
            // lifespan 0) with birth time -5000, so the buffer is initialised before any particle
            // is added.
            for (int index = 0; index < Count; index++)
            {
                Build_Square(VBOBuffer, index * 6, -5000, 0, new Vector3(0, 0, 0), new Vector3(0, 0, 0), new Vector3(0, 0, 0), new Vector3(0, 0, 0), new DynamicParticleDescriptor());
            }

            VBO.SetData<DynamicParticleVertex>(VBOBuffer);

            // The index buffer is an identity map from 0 to Count*6-1, built once; with 16-bit
            // indices this holds while Count*6 is at most 32768, that is Count up to 5461.
            IBO = new IndexBuffer(device, typeof(Int16), Count * 6, BufferUsage.WriteOnly);
            short[] indices = new short[Count * 6];
            for (int i = 0; i < Count * 6; i++)
            {
                indices[i] = (short)i;
            }
            IBO.SetData<short>(indices);
        }

        // Update thecurrent time. XNA must set this value on Update method.
        public void Update(float currentTime)
        {
            // The stored time is stamped as birth time into particles at the next flush or text
            // emission, and is passed to the effect as Time in Render.
            this.currentTime = currentTime;
        }

        // Calculate the direction of a vector i with the normal n.
        private Vector3 Bounce(Vector3 i, Vector3 n, bool flow)
        {
            // With flow set, the normal component is removed so the result slides along the
            // surface: for i=(1,-1,0) and n=(0,1,0), i·n=-1, m=(0,-1,0) and the result is (1,0,0).
            // Otherwise the mirror reflection i-2n(i·n) of the normalised i is returned, here
            // (0.707,0.707,0). n is taken as unit length.
            if (flow)
            {
                Vector3 m = n * Vector3.Dot(i, n);
                Vector3 o = i - m;
                o = Vector3.Normalize(o);
                return o;
            }
            i = Vector3.Normalize(i);
            Vector3 r = i - n * 2 * Vector3.Dot(i, n);
            r = Vector3.Normalize(r);
            return r;
        }

        // Add some particles to emit.
        public void Add(CollisionModel collisionModel, Vector3 pos, Matrix dir, float speed, int addNum, DynamicParticleDescriptor desc)
        {
            // A burst larger than the whole ring is cut to Count particles and the ring cursor
            // restarts at slot 0.
            if (addNum > Count)
            {
                addNum = Count;
                nextIndex = 0;
            }

            // Flushing the queued requests first keeps the pool within the ring: with Count 100,
            // 80 queued and 30 more asked for, the 80 are built and uploaded before the 30 are
            // queued. Because the test is >=, a flush also happens when the new particles would
            // exactly fill the ring.
            if (requestParticleCount + addNum >= Count)
            {
                FlushAdditionPool();
            }

            request.Add(new AdditionRequest(collisionModel, pos, dir, speed, addNum, desc));
            requestParticleCount += addNum;
        }

        // Clear the current request list. It need to be free all particle space from requests.
        private void ClearAdditionPool()
        {
            // Run right after the queued particles are uploaded, so the request list and its
            // running count start empty for the next batch.
            request.Clear();
            requestParticleCount = 0;
        }

        // flush the addtion pool. Calculate the requested particles to the emiter
        public void FlushAdditionPool()
        {
            // Nothing queued means nothing to build or upload, so the ring cursor stays where it
            // is.
            if (requestParticleCount == 0)
            {
                return;
            }

            // Running slot offset into VBOBuffer: each request's particles take the slots after
            // the previous request's, so requests of 3 and 4 fill slots 0-2 and 3-6.
            int index = 0;

            for (int i = 0; i < request.Count; i++)
            {
                AdditionRequest task = request[i];
                Vector3 _pos = task.pos;
                Matrix _dir = task.dir;
                float _speed = task.speed;
                int _addNum = task.addNum;
                DynamicParticleDescriptor _desc = task.desc;

                for (int j = index; j < _addNum + index; j++)
                {
                    Vector3 p = _pos;
                    Vector3 v = _dir.Up;
                    float s = _speed;

                    // A random speed lies between a tenth of the requested speed and the full
                    // speed, e.g. 5 to 50 for speed 50.
                    if (_desc.Spread_Speed_Random)
                        s = XNAHelper.Random(_speed * 0.1f, _speed, 0);

                    switch (_desc.emiterShape)
                    {
                        // Starts within half the particle size of the emitter on each axis and
                        // heads along the matrix's Up, tilted by random amounts of Right and
                        // Forward.
                        case ParticleEmitter.Spray:

                            p = _pos + new Vector3(XNAHelper.Random(0, _desc.Size * 0.5f, 1),
                                                   XNAHelper.Random(0, _desc.Size * 0.5f, 1),
                                                   XNAHelper.Random(0, _desc.Size * 0.5f, 1));

                            v = _dir.Up + _dir.Right * XNAHelper.Random(0, 1, 1) + _dir.Forward * XNAHelper.Random(0, 1, 1);
                            break;

                        // Starts within a full particle size of the emitter on each axis and moves
                        // exactly along Up.
                        case ParticleEmitter.Line:

                            p = _pos + new Vector3(XNAHelper.Random(0, _desc.Size, 1),
                                                   XNAHelper.Random(0, _desc.Size, 1),
                                                   XNAHelper.Random(0, _desc.Size, 1));
                            v = _dir.Up;
                            break;

                        // Picks a direction from two random angles as in spherical coordinates;
                        // the radius set to the speed is removed by the normalisation below, and
                        // the emit matrix plays no part.
                        case ParticleEmitter.Sphere:

                            p = _pos;

                            float longAngle = XNAHelper.Random(0, (float)Math.PI * 2, 1);
                            float latAngle = XNAHelper.Random(0, (float)Math.PI * 2, 1);
                            float radius = s;

                            v = new Vector3(radius * (float)Math.Cos(longAngle) * (float)Math.Sin(latAngle),
                                           radius * (float)Math.Sin(longAngle) * (float)Math.Sin(latAngle),
                                            radius * (float)Math.Cos(latAngle));
                            break;

                        // Spreads directions around a horizontal ring in the XZ plane with a
                        // slight 0.1 upward lean; the position stays the emitter point and the
                        // emit matrix is not used.
                        case ParticleEmitter.Circle:
                            float angle = XNAHelper.Random(0, (float)Math.PI * 2, 1);
                            float rad = 1;
                            v = new Vector3(rad * (float)Math.Cos(angle), 0.1f, rad * (float)Math.Sin(angle));
                            break;
                    }

                    // Only direction is kept; the distance travelled comes from speed times
                    // lifespan.
                    v = Vector3.Normalize(v);

                    // End of the straight flight: with s 50 and Lifespan 5 the particle ends 250
                    // units from p. The two later legs get zero length by repeating p1.
                    Vector3 p1 = p + v * s * _desc.Lifespan;
                    Vector3 p2 = p1;
                    Vector3 p3 = p1;

                    // j*6 is the first of this particle's six vertices in the scratch array.
                    Build_Square(VBOBuffer, j*6, currentTime, s, p, p1, p2, p3, _desc);

                }

                index += _addNum;
            }

            // A batch that would run past the end of the ring is written from slot 0 instead, over
            // the oldest particles: Count 100, nextIndex 90 and 20 queued puts them at 0-19 and
            // leaves nextIndex at 20.
            if (nextIndex + requestParticleCount > Count)
                nextIndex = 0;
            // One upload: the byte offset is ring slot times six vertices times stride, and only
            // the first requestParticleCount*6 scratch vertices are sent.
            VBO.SetData<DynamicParticleVertex>(nextIndex * 6 * VBODeclaration.GetVertexStrideSize(0), VBOBuffer, 0, requestParticleCount * 6, VBODeclaration.GetVertexStrideSize(0));

            nextIndex += requestParticleCount;

            // Brings an exact fill back to the start: nextIndex 80 plus 20 gives 100, which
            // becomes 0.
            nextIndex %= Count;

            ClearAdditionPool();
        }

        // Emit a block of text on the current position
        public void Add(CollisionModel collisionModel, Vector3 pos, Matrix dir, float speed, string text, DynamicParticleDescriptor desc)
        {
            // Like a count request, text longer than the pool is clipped to Count letters.
            int _addNum = Math.Min(text.Length, Count);

            // Glyphs are built from slot 0 of the scratch array; queued count requests are
            // unaffected because a flush rebuilds them from their stored data, not from the
            // scratch contents.
            for (int j = 0; j < _addNum; j++)
            {
                Vector3 p = pos;
                Vector3 v = dir.Up;
                float s = speed;

                // Letters step by half the size toward negative X from an offset of a quarter size
                // per letter: size 10, four letters and spacing 1 give X offsets 10, 5, 0 and -5.
                p = pos + new Vector3(desc.Size * text.Length * 0.25f * spacing - desc.Size * 0.5f * j * spacing, 0, 0);

                v = Vector3.Normalize(v);
                Vector3 p1 = p + v * s * desc.Lifespan;
                Vector3 p2 = p1;
                Vector3 p3 = p1;

                // The character code picks the atlas cell in a 16-column grid, e.g. 'A' (65) is
                // column 1, row 4.
                int c = text[j];
                desc.imageX = c % 16;
                desc.imageY = c / 16;

                Build_Square(VBOBuffer, j * 6, currentTime, s, p, p1, p2, p3, desc);
            }

            // Same wrap rule and upload as a flush, but these glyphs go straight to the vertex
            // buffer without passing through the request pool.
            if (nextIndex + _addNum > Count)
                nextIndex = 0;
            VBO.SetData<DynamicParticleVertex>(nextIndex * 6 * VBODeclaration.GetVertexStrideSize(0), VBOBuffer, 0, _addNum * 6, VBODeclaration.GetVertexStrideSize(0));

            nextIndex += _addNum;

            nextIndex %= Count;
        }

        // Convert requests to vertexes
        private void Build_Square(DynamicParticleVertex[] vertices, int index, float time, float speed, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4, DynamicParticleDescriptor desc)
        {
            // Writes one particle as six vertices that carry identical data except the corner
            // number in uv.X; p1 to p4 are the start and three path points, and the W of each
            // point vector holds that leg's length divided by its speed.
            float particleSize = desc.Size;

            // A random size lies anywhere from 0 to the descriptor's Size.
            if (desc.Size_Random)
                particleSize = XNAHelper.Random(0, desc.Size, 0);

            // Corner numbers 0,1,3 and 0,3,2 split one quad with corners 0 to 3 into two
            // triangles; the positions are all equal, so the quad can only be spread out from
            // these numbers by whatever reads the vertices.
            vertices[index].uv.X = 0;
            vertices[index + 1].uv.X = 1;
            vertices[index + 2].uv.X = 3;
            vertices[index + 3].uv.X = 0;
            vertices[index + 4].uv.X = 3;
            vertices[index + 5].uv.X = 2;

            float emitteDeltaTime = 0;

            // A random start delay of up to the lifespan, stored in p3.W.
            if (desc.Delta_Time_Random)
                emitteDeltaTime = XNAHelper.Random(0, desc.Lifespan, 0);


            float rotation = 0;

            // Starting rotation angle picked between 0 and Rotation_Speed.
            if (desc.Rotation_Random)
                rotation = XNAHelper.Random(0, desc.Rotation_Speed, 1);

            Vector3 particlecol = desc.Color;
            // Each channel is chosen separately between minColor and Color, e.g. between 0.75 and
            // 1 with the defaults.
            if (desc.Color_Random)
                particlecol = new Vector3(
                               XNAHelper.Random(desc.minColor.X, desc.Color.X, 0),
                               XNAHelper.Random(desc.minColor.Y, desc.Color.Y, 0),
                               XNAHelper.Random(desc.minColor.Z, desc.Color.Z, 0));

            for (int j = 0; j < 6; j++)
            {
                vertices[index + j].uv.Y = particleSize;
                vertices[index + j].uv.Z = desc.imageX;
                vertices[index + j].uv.W = desc.imageY;
                vertices[index + j].p.X = p1.X;
                vertices[index + j].p.Y = p1.Y;
                vertices[index + j].p.Z = p1.Z;
                // First leg time is distance over speed; for a flushed particle this is
                // s*Lifespan/s, so it equals Lifespan for any nonzero s.
                vertices[index + j].p.W = Vector3.Distance(p2, p1) / speed;

                vertices[index + j].p1.X = p2.X;
                vertices[index + j].p1.Y = p2.Y;
                vertices[index + j].p1.Z = p2.Z;
                // Later legs are slowed by Momentum_Loss once and then twice; with p2, p3 and p4
                // all equal, as the builders here pass them, these times are 0 for nonzero speed.
                vertices[index + j].p1.W = Vector3.Distance(p3, p2) / (speed * desc.Momentum_Loss);
                vertices[index + j].p2.X = p3.X;
                vertices[index + j].p2.Y = p3.Y;
                vertices[index + j].p2.Z = p3.Z;
                vertices[index + j].p2.W = Vector3.Distance(p4, p3) / (speed * desc.Momentum_Loss * desc.Momentum_Loss);
                vertices[index + j].p3.X = p4.X;
                vertices[index + j].p3.Y = p4.Y;
                vertices[index + j].p3.Z = p4.Z;
                vertices[index + j].p3.W = emitteDeltaTime;

                vertices[index + j].ltsr.W = rotation;
                vertices[index + j].color.X = particlecol.X;
                vertices[index + j].color.Y = particlecol.Y;
                vertices[index + j].color.Z = particlecol.Z;
                vertices[index + j].color.W = desc.Alpha;

                // ltsr packs lifespan, birth time, scaling and rotation in X, Y, Z and W.
                vertices[index + j].ltsr.X = desc.Lifespan;
                vertices[index + j].ltsr.Y = time;
                vertices[index + j].ltsr.Z = desc.Scaling;

            }
        }

        public void SetTextures(Effect effect)
        {
            // Skips binding when either the effect or the texture is missing, leaving ColorMap
            // unchanged.
            if (effect != null && texture != null)
            {
                effect.Parameters["ColorMap"].SetValue(texture);
                effect.CommitChanges();
            }
        }

        public void Render(GraphicsDevice device, Effect effect)
        {
            // No vertex buffer means construction was refused for a negative count, so there is
            // nothing to draw.
            if (VBO == null)
            {
                return;
            }

            // Time lets the effect relate the clock to each particle's stored birth time; the row
            // and column counts describe the atlas grid.
            effect.Parameters["Time"].SetValue(currentTime);

            effect.Parameters["TextureRowCount"].SetValue(textureRowCount);

            effect.Parameters["TextureColumnCount"].SetValue(textureColumnCount);

            SetTextures(effect);

            device.VertexDeclaration = VBODeclaration;
            device.Vertices[0].SetSource(VBO, 0, VBODeclaration.GetVertexStrideSize(0));
            device.Indices = IBO;
            // Draws every slot of the ring, Count*6 vertices as Count*2 triangles, whether or not
            // a slot has received a particle since construction.
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, Count * 6, 0, Count * 2);

        }
    }
}
