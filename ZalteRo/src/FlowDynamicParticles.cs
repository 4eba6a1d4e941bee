/*
 * Runs a particle system on the GPU. Each particle's position and velocity live in one texel of
 * two pairs of float render targets, and the targets are used in ping-pong fashion. Update runs
 * two full-target shader passes that read the "old" targets and write the "current" ones: the
 * position pass runs first, then the velocity pass, which also samples a flow map. Render draws
 * six vertices per particle, each of which looks up its position in the current target. It then
 * swaps old and current and clears the first-frame flag, so Update and Render are meant to
 * alternate once per frame. On the first frame the passes read random seed textures instead of the
 * old targets.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using ZalteRo.Obsolete;

namespace ZalteRo
{
    public class FlowDynamicParticles
    {
        /// <summary>
        /// While true, both update passes read initialPos and initialV, because the old targets
        /// have not been written yet; the end of the first Render clears it.
        /// </summary>
        private bool firstFrame = true;

        //The maximum number of particles in the scene.
        int Count;

        /// <summary>
        /// Lays out each vertex as a Vector2 at byte 0, Vector4s at bytes 8 and 24 and a Vector2 at
        /// byte 40. It has to match the memory layout of FlowDynamicParticleVertex, because VBO is
        /// filled with that type.
        /// </summary>
        VertexDeclaration VBODeclaration;
        /// <summary>
        /// Holds Count * 6 vertices (two triangles per particle) and is filled once in the
        /// constructor.
        /// </summary>
        VertexBuffer VBO;

        /// <summary>
        /// A 1 by 1 sprite, sized to match the 1 by 1 orthographic projection that both update
        /// passes draw it through.
        /// </summary>
        Sprite buffer;

        /// <summary>
        /// Seed positions: x and y random in 0..8000, z 0, w 1.
        /// </summary>
        Texture2D initialPos;
        /// <summary>
        /// Seed velocities: x and y random in 0..100, w random in .75..1.05.
        /// </summary>
        Texture2D initialV;

        /// <summary>
        /// Passed to the position pass, then advanced by 5 modulo Count; with Count 12 it runs 0,
        /// 5, 10, 3, 8, ...
        /// </summary>
        int respawnIndex = 0;

        //ping ponig position texture.
        public RenderTarget[] positionTexture;

        //ping ponig velocity texture.
        public RenderTarget[] velocityTexture;

        //Position update buffer
        public List<Vector3> spawnList = new List<Vector3>();
        /// <summary>
        /// Picks one spawnList point per update, wrapping back to 0 at the end of the list.
        /// </summary>
        public int spawnIndex = 0;
        /// <summary>
        /// Indices into the ping-pong arrays: the passes read [old] and write [current], Render
        /// draws [current] and then swaps the two.
        /// </summary>
        int old = 0;
        int current = 1;

        /// <summary>
        /// Bound as ColorMap at draw time by SetTextures; when it is null, nothing is bound.
        /// </summary>
        public Texture texture;

        public int textureRowCount = 1, textureColumnCount = 1;

        public bool additive = false;
        
        public FlowDynamicParticles(GraphicsDevice device, int num, int textureSize, 
                                    Texture texture, DynamicParticleDescriptor desc, int rowCount, int columnCount)
        {
            // A negative count returns with VBO still null, so Render returns at once.
            if (num < 0)
                return;

            if (VBO != null)
                return;

            Count = num;
            textureRowCount = rowCount;
            textureColumnCount = columnCount;
            this.texture = texture;

            positionTexture = new RenderTarget[2];
            velocityTexture = new RenderTarget[2];

            // The targets are textureSize squared texels, so at most textureSize * textureSize
            // particles get distinct texels.
            positionTexture[0] = new RenderTarget(device, textureSize, textureSize, SurfaceFormat.Vector4);
            velocityTexture[0] = new RenderTarget(device, textureSize, textureSize, SurfaceFormat.Vector4);
            positionTexture[1] = new RenderTarget(device, textureSize, textureSize, SurfaceFormat.Vector4);
            velocityTexture[1] = new RenderTarget(device, textureSize, textureSize, SurfaceFormat.Vector4);

            //Random starting positions.
            Vector4[] initialPositions = new Vector4[textureSize * textureSize];
            for (int i = 0; i < initialPositions.Length; i++)
            {
                initialPositions[i] = new Vector4(XNAHelper.Random(0, 8000, 1), XNAHelper.Random(0, 8000, 1), 0, 1);
            }
            initialPos = new Texture2D(device, textureSize, textureSize, 0, TextureUsage.Linear, SurfaceFormat.Vector4);
            initialPos.SetData<Vector4>(initialPositions);

            //Compute initial velocities.
            Vector4[] initialVelocities = new Vector4[textureSize * textureSize];
            for (int i = 0; i < initialVelocities.Length; i++)
            {
                initialVelocities[i] = new Vector4(XNAHelper.Random(0, 100, 1), XNAHelper.Random(0, 100, 1), 0, XNAHelper.Random(.75f, 1.05f, 0));
            }
            initialV = new Texture2D(device, textureSize, textureSize, 0, TextureUsage.Linear, SurfaceFormat.Vector4);
            initialV.SetData<Vector4>(initialVelocities);

            buffer = new Sprite(device, null, new Vector2(1, 1));

            //Billboards
            VBO = new VertexBuffer(device, typeof(FlowDynamicParticleVertex), Count * 6, BufferUsage.WriteOnly);
            FlowDynamicParticleVertex[] currentPoints = new FlowDynamicParticleVertex[Count * 6];

            VertexElement[] elements = new VertexElement[]{
                new VertexElement(0, 0, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.Position, 0),
                new VertexElement(0, 8, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0),
                new VertexElement(0, 24, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Color, 0),
                new VertexElement(0, 40, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 1)
            };

            VBODeclaration = new VertexDeclaration(device, elements);

            for (int i = 0; i < Count; i++)
            {
                // Particle i owns vertices i*6 through i*6+5 and reads texel i of the state
                // textures.
                Build_Square(currentPoints, i * 6, i, textureSize, desc);
            }
            VBO.SetData<FlowDynamicParticleVertex>(currentPoints);
        }

        /// <summary>
        /// Both passes read the old targets, so the velocity pass does not see the positions
        /// written in this call. Calling Update twice without Render overwrites the same current
        /// targets.
        /// </summary>
        public void Update(GraphicsDevice device, Effect effect, float time, Texture flowMap)
        {
            UpdatePositionTexture(device, effect, time);
            UpdateVelocityTexture(device, effect, time, flowMap);
        }

        private void UpdateVelocityTexture(GraphicsDevice device, Effect effect, float time, Texture flowMap)
        {
            // One texel in texture coordinates; a 256-wide target gives 1/256.
            effect.Parameters["PixelOffset"].SetValue(new Vector2(1.0f / velocityTexture[current].Width,
                                                                        1.0f / velocityTexture[current].Height));

            effect.Parameters["Time"].SetValue(time);

            // Set and the Reset at the end bracket the draw, so the pass renders into
            // velocityTexture[current].
            velocityTexture[current].Set(device);

            // The flow map goes in as ColorMap; this is what lets the velocity shader steer
            // particles.
            effect.Parameters["ColorMap"].SetValue(flowMap);

            if (firstFrame)
            {
                effect.Parameters["VelocityMap"].SetValue(initialV);
            }
            else
            {
                effect.Parameters["VelocityMap"].SetValue(velocityTexture[old].Texture);
            }

            // A unit orthographic view looking down -Z from z = 1, so the 1 by 1 sprite fills the
            // whole target.
            Matrix ortho = Matrix.CreateOrthographic(1.0f, 1.0f, -1.0f, 1.0f);
            Matrix view = Matrix.CreateLookAt(new Vector3(0, 0, 1), -Vector3.UnitZ, Vector3.Up);

            effect.Parameters["matViewProj"].SetValue(view * ortho);
            effect.Parameters["matView"].SetValue(view);
            effect.Parameters["matWorld"].SetValue(Matrix.Identity);

            XNAHelper.SetTechnique(effect, "TUpdateVelocity");

            buffer.Render(device, effect);

            XNAHelper.EndTechnique(effect);

            velocityTexture[current].Reset(device);
        }

        private void UpdatePositionTexture(GraphicsDevice device, Effect effect, float time)
        {
            effect.Parameters["PixelOffset"].SetValue(new Vector2(1.0f / positionTexture[current].Width,
                                                                         1.0f / positionTexture[current].Height));

            effect.Parameters["Time"].SetValue(time);

            // The shader receives the value from before this frame's step of 5.
            effect.Parameters["respawnIndex"].SetValue(respawnIndex);
            respawnIndex += 5;
            respawnIndex %= Count;

            // spawnList must hold at least one point before the first Update, or this indexing
            // fails. The point is widened with w = 0.
            Vector4 spawnPoint = new Vector4(spawnList[spawnIndex], 0);
            effect.Parameters["flowSpawn"].SetValue(spawnPoint);
            // The modulo keeps spawnIndex within the list even after it grows or wraps.
            spawnIndex = (spawnIndex + 1) % spawnList.Count;

            positionTexture[current].Set(device);

            if (firstFrame)
            {
                effect.Parameters["PositionMap"].SetValue(initialPos);
                // The first position pass integrates with the seed velocities.
                effect.Parameters["VelocityMap"].SetValue(initialV);
            }
            else
            {
                effect.Parameters["PositionMap"].SetValue(positionTexture[old].Texture);
                effect.Parameters["VelocityMap"].SetValue(velocityTexture[old].Texture);
            }

            Matrix ortho = Matrix.CreateOrthographic(1.0f, 1.0f, -1.0f, 1.0f);
            Matrix view = Matrix.CreateLookAt(new Vector3(0, 0, 1), -Vector3.UnitZ, Vector3.Up);

            effect.Parameters["matViewProj"].SetValue(view * ortho);
            effect.Parameters["matView"].SetValue(view);
            effect.Parameters["matWorld"].SetValue(Matrix.Identity);

            XNAHelper.SetTechnique(effect, "TUpdatePosition");

            buffer.Render(device, effect);

            XNAHelper.EndTechnique(effect);

            positionTexture[current].Reset(device);
        }

        /// <summary>
        /// Releases the four targets, both seed textures and the vertex buffer and declaration;
        /// texture was passed in by the caller and is not touched.
        /// </summary>
        public void DeInit()
        {
            positionTexture[0].DeInit();
            velocityTexture[0].DeInit();
            positionTexture[1].DeInit();
            velocityTexture[1].DeInit();
            initialPos.Dispose();
            initialV.Dispose();
            VBO.Dispose();
            VBODeclaration.Dispose();
        }

        /// <summary>
        /// Buffer the points into a billboard.
        /// </summary>
        /// <param name="vertices"></param>
        /// <param name="index"></param>
        private void Build_Square(FlowDynamicParticleVertex[] vertices, int index, int textureIndex, int textureSize, DynamicParticleDescriptor desc)
        {
            // One size per particle, shared by its six vertices; with Size_Random it is drawn from
            // 0..Size.
            float size = desc.Size;
            if (desc.Size_Random)
                size = XNAHelper.Random(0, desc.Size, 0);

            //have to add some addiotional information. enough to procedurally create the billboards.
            vertices[index + 0].uv.X = 0;
            // Together with the 0 above, uv.X gets corner ids 0,1,3 and 0,3,2: two triangles that
            // share the 0–3 diagonal and together make a quad.
            vertices[index + 1].uv.X = 1;
            vertices[index + 2].uv.X = 3;
            vertices[index + 3].uv.X = 0;
            vertices[index + 4].uv.X = 3;
            vertices[index + 5].uv.X = 2;

            float rot = 0;
            if (desc.Rotation_Random)
            {
                // When random, each particle gets a fixed value in 0..Rotation_Speed; otherwise
                // rot stays 0.
                rot = XNAHelper.Random(0, desc.Rotation_Speed, 1);
            }

            Vector3 color = desc.Color;
            if (desc.Color_Random)
            {
                // Each channel is drawn between minColor and Color.
                color = new Vector3(XNAHelper.Random(desc.minColor.X, desc.Color.X, 0),
                                    XNAHelper.Random(desc.minColor.Y, desc.Color.Y, 0),
                                    XNAHelper.Random(desc.minColor.Z, desc.Color.Z, 0));
            }

            // Every per-particle value is copied into all six vertices, because each vertex is
            // drawn on its own.
            for (int i = 0; i < 6; i++)
            {
                vertices[index + i].uv.Y = size;
                vertices[index + i].uv.Z = desc.imageX;
                vertices[index + i].uv.W = desc.imageY;
                // Texel coordinate of particle textureIndex: column is index % size and row is
                // index / size, each divided by size. With size 4 and index 6 this gives (0.5,
                // 0.25).
                vertices[index + i].p.X = (textureIndex % textureSize) / (float)textureSize;
                vertices[index + i].p.Y = (textureIndex / textureSize) / (float)textureSize;
                vertices[index + i].sr.Y = rot;
                vertices[index + i].color.X = color.X;
                vertices[index + i].color.Y = color.Y;
                vertices[index + i].color.Z = color.Z;
                vertices[index + i].color.W = desc.Alpha;
                vertices[index + i].sr.X = desc.Scaling;
            }
        }

        /// <summary>
        /// Binds texture as ColorMap and commits it, so it reaches an effect pass that is already
        /// active.
        /// </summary>
        public void SetTextures(Effect effect)
        {
            if (texture != null && effect != null)
            {
                effect.Parameters["ColorMap"].SetValue(texture);
                effect.CommitChanges();
            }
        }

        /// <summary>
        /// Expects Update to have written positionTexture[current] this frame.
        /// </summary>
        public void Render(GraphicsDevice device, Effect effect)
        {
            if (VBO == null)
                return;
            
            effect.Parameters["TextureRowCount"].SetValue(textureRowCount);
            effect.Parameters["TextureColumnCount"].SetValue(textureColumnCount);
            // Vertices find their particle's position in this target through their texel
            // coordinate.
            effect.Parameters["PositionMap"].SetValue(positionTexture[current].Texture);
            SetTextures(effect);

            device.VertexDeclaration = VBODeclaration;
            device.Vertices[0].SetSource(VBO, 0, VBODeclaration.GetVertexStrideSize(0));
            // Two triangles per particle, read from vertex 0 of VBO.
            device.DrawPrimitives(PrimitiveType.TriangleList, 0, 2 * Count);

            // The swap turns this frame's results into next frame's inputs; the first-frame flag
            // is cleared only here.
            int temp = old;
            old = current;
            current = temp;
            firstFrame = false;
        }
    }
}
