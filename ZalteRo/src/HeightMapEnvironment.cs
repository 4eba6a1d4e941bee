/*
 * Keeps deformable terrain on the GPU as render targets: a height map double-buffered in
 * heightMap[0] and heightMap[1], a normal map derived from it, and an ice-sheet map. Callers queue
 * HeightModifier splats through AddModifier. Each UpdateRenderBuffers call draws the queued splats
 * into positive and negative modifier targets, combines them with the previous height map to write
 * the current one, blurs on a pending pulse, rebuilds the normal map, updates the ice map, swaps
 * buffers, and copies the normal map into heightMapData. The collision methods read only
 * heightMapData, treating alpha × 25 as height and RGB as an encoded normal, so they reflect the
 * last completed update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace ZalteRo
{
    /// <summary>
    /// A splat either sits at a world position, or (with worldModifier set) covers the whole map
    /// scaled by size. Its sign decides which modifier target it is drawn into.
    /// </summary>
    public struct HeightModifier
    {
        public Vector3 position;
        public float intensity;
        public float size;
        public bool worldModifier;
        public HeightModifier(Vector3 position, float intensity, float size)
        {
            this.position = position;
            this.intensity = intensity;
            this.size = size;
            this.worldModifier = false;
        }
        /// <summary>
        /// This is the map-wide form: position stays zero and is never read, because world
        /// modifiers are drawn with worldModifierSquare using only a scale.
        /// </summary>
        public HeightModifier(float intensity, float size)
        {
            this.position = Vector3.Zero;
            this.intensity = intensity;
            this.size = size;
            this.worldModifier = true;
        }
    }
    public class HeightMapEnvironment : RigidBody
    {
        private ArticulatedModel model;
        private ArticulatedModel icesheet;
        private RenderTarget2D normalMap;
        private RenderTarget2D normalMapBuffer;

        /// <summary>
        /// These are ping-pong targets: each update writes heightMap[currentMap] from
        /// heightMap[lastMap].
        /// </summary>
        private RenderTarget2D[] heightMap = new RenderTarget2D[2];
        private RenderTarget2D buffer;

        private RenderTarget2D iceSheetMap;
        private RenderTarget2D iceSheetBuffer;

        private RenderTarget2D positiveModifier;
        private RenderTarget2D negativeModifier;

        private FullScreenSquare fullScreenSquare;

        private Texture initialHeightMap;

        /// <summary>
        /// These two indices start as 0 and 1 and are swapped together at the end of every update,
        /// so they always name different maps.
        /// </summary>
        private int currentMap = 0;
        private int lastMap = 1;

        private List<HeightModifier> positiveModifierList = new List<HeightModifier>();
        private List<HeightModifier> negativeModifierList = new List<HeightModifier>();
        private List<ContactPoint> collisionContactPoints = new List<ContactPoint>();

        /// <summary>
        /// While this is set, each update reseeds both height maps and the ice map from
        /// initialHeightMap before applying modifiers.
        /// </summary>
        private bool firstFrame = true;
        private bool triggerPulse = false;

        /// <summary>
        /// This is the CPU copy of the normal map, one Color per texel (256 × 256), and it is
        /// refilled at the end of every update.
        /// </summary>
        private Color[] heightMapData;

        /// <summary>
        /// Every render target uses this size, and its Y/X ratio (1 here) shapes the full-screen
        /// quad and the processing projection.
        /// </summary>
        private Vector2 heightMapSize = new Vector2(256,256);
        private Sprite modifierSquare;
        private Sprite worldModifierSquare;

        /// <summary>
        /// Spans the model's X/Z footprint centred on the origin, with heights from 0 up to 25, the
        /// same scale used when decoding heights.
        /// </summary>
        private BoundingBox boundingBox;

        public HeightMapEnvironment(GraphicsDevice device, ArticulatedModel model, ArticulatedModel icesheet, Texture heightMap, Texture spotModifierTexture, Texture worldModifierTexture)
        {
            this.model = model;
            this.icesheet = icesheet;

            this.broadPhaseDepth = CollisionDepth.Sphere;
            this.narrowPhaseDepth = CollisionDepth.Custom;
            this.isStatic = true;

            // Sets the bounding sphere from the model bounds right away; this override ignores the
            // query ID.
            UpdateCollisionVolumes(-1);

            // The quad covers x from -1 to 1 and y scaled by the aspect ratio, matching the
            // width-2 orthographic projection in UpdateRenderBuffers. At 256×256, it is a 2×2
            // square starting at (-1,-1).
            fullScreenSquare = new FullScreenSquare(device, null, new Vector3(-1, -heightMapSize.Y/heightMapSize.X, 0), new Vector2(2,2 * heightMapSize.Y/heightMapSize.X));

            initialHeightMap = heightMap;

            this.heightMap[0] = new RenderTarget2D(device, (int)heightMapSize.X, (int)heightMapSize.Y, 1, SurfaceFormat.Color);
            this.heightMap[1] = new RenderTarget2D(device, (int)heightMapSize.X, (int)heightMapSize.Y, 1, SurfaceFormat.Color);
            normalMap = new RenderTarget2D(device, (int)heightMapSize.X, (int)heightMapSize.Y, 1, SurfaceFormat.Color);
            normalMapBuffer = new RenderTarget2D(device, (int)heightMapSize.X, (int)heightMapSize.Y, 1, SurfaceFormat.Color);

            iceSheetMap = new RenderTarget2D(device, (int)heightMapSize.X, (int)heightMapSize.Y, 1, SurfaceFormat.Color);
            iceSheetBuffer = new RenderTarget2D(device, (int)heightMapSize.X, (int)heightMapSize.Y, 1, SurfaceFormat.Color);

            positiveModifier = new RenderTarget2D(device, (int)heightMapSize.X, (int)heightMapSize.Y, 1, SurfaceFormat.Color);
            negativeModifier = new RenderTarget2D(device, (int)heightMapSize.X, (int)heightMapSize.Y, 1, SurfaceFormat.Color);
            // Only the blur buffer uses a single-channel float format; every other target stores
            // Color.
            buffer = new RenderTarget2D(device, (int)heightMapSize.X, (int)heightMapSize.Y, 1, SurfaceFormat.Single);

            modifierSquare = new Sprite(device, spotModifierTexture, Vector2.One);
            worldModifierSquare = new Sprite(device, worldModifierTexture, Vector2.One);

            heightMapData = new Color[(int)heightMapSize.X * (int)heightMapSize.Y];

            float halfSizeX = (model.Max.X - model.Min.X) * 0.5f;
            float halfSizeZ = (model.Max.Z - model.Min.Z) * 0.5f;
            boundingBox = new BoundingBox(new Vector3(-halfSizeX, 0, -halfSizeZ), new Vector3(halfSizeX, 25, halfSizeZ));

        }
        /// <summary>
        /// This counter is static, so it is shared by every instance, and Reset on any instance
        /// zeroes it for all.
        /// </summary>
        private static int f = 0;
        public void Reset()
        {
            f = 0;
            firstFrame = true;
        }
        /// <summary>
        /// Must run once per frame before collision queries or rendering, because it advances the
        /// ping-pong maps and refreshes heightMapData.
        /// </summary>
        public void UpdateRenderBuffers(GraphicsDevice device, Effect effect)
        {
            
            // Runs first and sets its own view and projection, which are then overwritten below
            // for full-screen processing.
            RenderModifierMap(device, effect);


            Matrix projectionMatrix = Matrix.CreateOrthographic((2), 2 * heightMapSize.Y/heightMapSize.X, -1, 1);
            Matrix viewMatrix = Matrix.Identity;
            effect.Parameters["matWorld"].SetValue(Matrix.Identity);
            effect.Parameters["matView"].SetValue(viewMatrix);
            effect.Parameters["matViewProj"].SetValue(viewMatrix * projectionMatrix);

            // The counter reaches 1 on the first call and 6 on the sixth; the sixth call clears
            // firstFrame but still reseeds, so six consecutive updates reseed.
            if (firstFrame)
            {
                f++;
                if (f > 5)
                {
                    firstFrame = false;
                }
                TextureProcessing(device, effect, heightMap[0], initialHeightMap, "TSimple");
                TextureProcessing(device, effect, heightMap[1], initialHeightMap, "TSimple");

                //do the same for the icemap
                TextureProcessing(device, effect, iceSheetMap, initialHeightMap, "TFlatWhite");
            }

            effect.Parameters["HeightMap"].SetValue(heightMap[lastMap].GetTexture());
            effect.Parameters["BumpMap"].SetValue(positiveModifier.GetTexture());
            // Writes the current map using the previous map as HeightMap, the positive splats as
            // BumpMap, and the negative splats as the quad texture.
            TextureProcessing(device, effect, heightMap[currentMap], negativeModifier.GetTexture(), "TModifyHeightMap");
            // A pulse is consumed once. The current map is blurred into the float buffer with the
            // previous map as the quad texture, copied back, and then the ice map is reset flat.
            if (triggerPulse)
            {
                triggerPulse = false;
                effect.Parameters["HeightMap"].SetValue(heightMap[currentMap].GetTexture());
                TextureProcessing(device, effect, buffer, heightMap[lastMap].GetTexture(), "TBlurHeight");

                TextureProcessing(device, effect, heightMap[currentMap], buffer.GetTexture(), "TSimple");

                TextureProcessing(device, effect, iceSheetMap, initialHeightMap, "TFlatWhite");
            }
            effect.Parameters["HeightMap"].SetValue(heightMap[currentMap].GetTexture());
            // The normal map is derived from the current height map. Blurring goes through
            // normalMapBuffer and is copied back, because a target cannot be both drawn into and
            // sampled in the same pass.
            TextureProcessing(device, effect, normalMap, initialHeightMap, "THeightToNormalMap");

            
            TextureProcessing(device, effect, normalMapBuffer, normalMap.GetTexture(), "TBlur");
            TextureProcessing(device, effect, normalMap, normalMapBuffer.GetTexture(), "TSimple");
            effect.Parameters["NormalMap"].SetValue(normalMap.GetTexture());


            //monkey around with the icemap
            TextureProcessing(device, effect, iceSheetBuffer, iceSheetMap.GetTexture(), "THeightToIceMap");
            TextureProcessing(device, effect, iceSheetMap, iceSheetBuffer.GetTexture(), "TSimple");


            // After this swap, lastMap names the map written in this call, which becomes the
            // source for the next call.
            lastMap = currentMap;
            currentMap = (currentMap + 1) % 2;

            
            // Pulls the whole normal map to the CPU; Collide and GetHeight index into this array.
            normalMap.GetTexture().GetData<Color>(heightMapData);
            
        }

        public Texture2D DebugTexture
        {
            get
            {
                // Returns null if the target cannot provide its texture, so debug display code can
                // just check for null.
                try
                {
                    return positiveModifier.GetTexture();
                }
                catch { }
                return null;
            }
        }

        public void TriggerPulse()
        {
            triggerPulse = true;
        }

        /// <summary>
        /// Zero intensity is dropped. A queued modifier affects only the next update, because
        /// RenderModifierMap clears both lists after drawing.
        /// </summary>
        public void AddModifier(HeightModifier modifier)
        {
            if (modifier.intensity > 0)
            {
                positiveModifierList.Add(modifier);
            }
            else if (modifier.intensity < 0)
            {
                negativeModifierList.Add(modifier);
            }
        }

        /// <summary>
        /// Draws every queued splat into black-cleared modifier targets, using an orthographic
        /// projection sized to the model's X/Z footprint so world units line up with texels.
        /// </summary>
        private void RenderModifierMap(GraphicsDevice device, Effect effect)
        {

            Matrix projectionMatrix = Matrix.CreateOrthographic(model.Max.X - model.Min.X, model.Max.Z - model.Min.Z, -1, 1);
            Matrix viewMatrix = Matrix.Identity;

            // With depth testing and culling off, every splat draws regardless of order or
            // winding.
            device.RenderState.DepthBufferEnable = false;
            device.RenderState.CullMode = CullMode.None;

            effect.Parameters["matView"].SetValue(viewMatrix);
            effect.Parameters["matViewProj"].SetValue(viewMatrix * projectionMatrix);

            // This is one texel in world units, negative in X and positive in Y. For a
            // 512-unit-wide model it is -2 in X, so offset * 2 shifts each spot by -4 units.
            Vector3 offset = new Vector3(-(model.Max.X - model.Min.X) / heightMapSize.X, (model.Max.Z - model.Min.Z) / heightMapSize.Y,0);
            device.SetRenderTarget(0, positiveModifier);
            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1, 0);
            if (positiveModifierList.Count > 0)
            {
                for (int i = 0; i < positiveModifierList.Count; i++)
                {
                    HeightModifier modifier = positiveModifierList[i];
                    effect.Parameters["displacementIntensity"].SetValue(modifier.intensity);
                    effect.CommitChanges();
                    if (modifier.worldModifier)
                    {
                        effect.Parameters["matWorld"].SetValue(Matrix.CreateScale(modifier.size));
                        XNAHelper.SetTechnique(effect, "TSpriteHeight");
                        worldModifierSquare.Render(device, effect);
                        XNAHelper.EndTechnique(effect);
                    }
                    else
                    {
                        // World X is negated and world Z becomes screen Y, mirroring the flipped
                        // axes in VectortoIndex.
                        effect.Parameters["matWorld"].SetValue(Matrix.CreateScale(modifier.size) * Matrix.CreateTranslation(new Vector3(-modifier.position.X, modifier.position.Z, 0) + offset * 2));
                        XNAHelper.SetTechnique(effect, "TSpriteHeight");
                        modifierSquare.Render(device, effect);
                        XNAHelper.EndTechnique(effect);
                    }

                }
            }
            // The target is unbound so that it can be sampled as a texture during
            // UpdateRenderBuffers.
            device.SetRenderTarget(0, null);
            positiveModifierList.Clear();


            device.SetRenderTarget(0, negativeModifier);
            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1, 0);
            if (negativeModifierList.Count > 0)
            {
                for (int i = 0; i < negativeModifierList.Count; i++)
                {
                    HeightModifier modifier = negativeModifierList[i];
                    // The intensity is negated so the negative target also holds positive
                    // magnitudes; TModifyHeightMap receives it as a separate texture.
                    effect.Parameters["displacementIntensity"].SetValue(-modifier.intensity);
                    effect.CommitChanges();
                    if (modifier.worldModifier)
                    {
                        effect.Parameters["matWorld"].SetValue(Matrix.CreateScale(modifier.size));
                        XNAHelper.SetTechnique(effect, "TSpriteHeight");
                        worldModifierSquare.Render(device, effect);
                        XNAHelper.EndTechnique(effect);
                    }
                    else
                    {
                        effect.Parameters["matWorld"].SetValue(Matrix.CreateScale(modifier.size) * Matrix.CreateTranslation(new Vector3(-modifier.position.X, modifier.position.Z, 0) + offset * 2));
                        XNAHelper.SetTechnique(effect, "TSpriteHeight");
                        modifierSquare.Render(device, effect);
                        XNAHelper.EndTechnique(effect);
                    }
                }
            }

            device.SetRenderTarget(0, null);
            negativeModifierList.Clear();
        }

        public void Render(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
        {
            // The model is drawn with the current height and normal maps bound, which allows the
            // effect to displace it by the GPU height map.
            effect.Parameters["matWorld"].SetValue(WorldTransformation);
            effect.Parameters["HeightMap"].SetValue(heightMap[currentMap].GetTexture());
            effect.Parameters["NormalMap"].SetValue(normalMap.GetTexture());
            effect.CommitChanges();
            model.Render(device, effect, null);
        }
        public void RenderIce(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
        {
            
            effect.Parameters["matWorld"].SetValue(WorldTransformation);
            // The ice-sheet map is bound through the NormalMap parameter.
            effect.Parameters["NormalMap"].SetValue(iceSheetMap.GetTexture());
            effect.CommitChanges();
            icesheet.Render(device, effect, null);
        }

        /// <summary>
        /// Draws the full-screen quad textured with texture into target using the named technique.
        /// PixelOffset is one texel (1/256) so that the shader can step to neighbouring samples.
        /// </summary>
        private void TextureProcessing(GraphicsDevice device, Effect effect, RenderTarget2D target, Texture texture, string effectString)
        {
            if (target != null)
            {
                device.SetRenderTarget(0, target);
            }
            fullScreenSquare.texture = texture;
            effect.Parameters["PixelOffset"].SetValue(new Vector2(1f / target.Width, 1f / target.Height));
            XNAHelper.SetTechnique(effect, effectString);
            fullScreenSquare.Render(device, effect);
            XNAHelper.EndTechnique(effect);

            if (target != null)
            {
                device.SetRenderTarget(0, null);
            }
        }

        public override void UpdateCollisionVolumes(int queryID)
        {
            // The radius is half the diagonal of the model's bounds, so it encloses the box when
            // the model is centred on position.
            boundingSphere.Center = position;
            boundingSphere.Radius = Vector3.Distance(model.Max, model.Min) * 0.5f;
        }

        /// <summary>
        /// Reads the texel under the sphere centre. A height of 0 means no terrain, and contact
        /// occurs when centre Y minus height is at most the radius. For example, with radius 1,
        /// height 3 and centre Y 3.5, the gap is 0.5, so there is a contact. The returned list is
        /// reused and is cleared on the next call.
        /// </summary>
        public override List<ContactPoint> Collide(BoundingSphere sphere)
        {
            collisionContactPoints.Clear();
            Color color = heightMapData[VectortoIndex(new Vector2(sphere.Center.X,sphere.Center.Z), normalMap.Width, normalMap.Height)];
            Vector4 v = color.ToVector4();
            float height = v.W * 25f;
            
            if (height <= 0)
            {
                return collisionContactPoints;
            }
            // Terrain at or below 0.8 is clamped to a flat floor at 0.8 with an up normal.
            if (sphere.Center.Y - height <= sphere.Radius && height <= 0.8f)
            {
                collisionContactPoints.Add(new ContactPoint(new Vector3(sphere.Center.X, 0.8f, sphere.Center.Z), new Vector3(0, 1, 0)));
            }
            else if (sphere.Center.Y - height <= sphere.Radius)
            {
                // RGB is mapped from 0..1 to -1..1, then X and Y are negated and Z becomes the up
                // component, so the colour (0.5,0.5,1) gives (0,1,0).
                collisionContactPoints.Add(new ContactPoint(new Vector3(sphere.Center.X, height, sphere.Center.Z), new Vector3(-(v.X * 2 - 1), (v.Z * 2 - 1), -(v.Y * 2 - 1))));
            }
            return collisionContactPoints;
        }

        /// <summary>
        /// Uses the same texel lookup and alpha × 25 scale as Collide.
        /// </summary>
        private float GetHeight(Vector2 pos)
        {
            Color color = heightMapData[VectortoIndex(pos, normalMap.Width, normalMap.Height)];
            Vector4 v = color.ToVector4();
            return v.W * 25f;
        }

        public override float Collide(Ray ray, float range, out ContactPoint contactPoint)
        {
            // For a unit direction, a dot below 0.5 means more than 60° from straight down. Such
            // rays are marched from the point where they enter the bounding box.
            if (Vector3.Dot(Vector3.Down, ray.Direction) < 0.5f)
            {
                float start = 0;
                if (IntersectionHelper.IntersectRayAABB(boundingBox, ray, out start))
                {
                    // Samples are 10 units apart, so a hit is reported at the first sample on or
                    // under the terrain, which can lie up to 10 units past the true crossing.
                    for (float i = start; i <= range; i += 10)
                    {
                        Vector3 position = ray.Position + ray.Direction * i;
                        // Marching stops with no hit once the ray leaves the 0..25 height slab
                        // while moving away from it.
                        if (position.Y < 0 && ray.Direction.Y < 0 || position.Y > 25 && ray.Direction.Y > 0)
                        {
                            contactPoint = new ContactPoint();
                            return float.PositiveInfinity;
                        }
                        if (position.Y <= GetHeight(new Vector2(position.X, position.Z)))
                        {
                            contactPoint = new ContactPoint(position, new Vector3(0, 1, 0));
                            return i;
                        }
                    }
                }
                contactPoint = new ContactPoint();
                return float.PositiveInfinity;
            }

            // Near-vertical rays are treated as a straight drop from the origin's texel, ignoring
            // the X/Z of the direction, and the Y difference is returned as the distance.
            Color color = heightMapData[VectortoIndex(new Vector2(ray.Position.X, ray.Position.Z), normalMap.Width, normalMap.Height)];
            Vector4 v = color.ToVector4();
            float height = v.W * 25f;
            if (height <= 0)
            {
                contactPoint = new ContactPoint();
                return float.PositiveInfinity;
            }
            // For example, with height 0.5, origin Y 3 and range 5, the result is a contact at 0.8
            // with a distance of 2.2.
            if (height <= 0.8f && ray.Position.Y - 0.8f <= range)
            {
                contactPoint = new ContactPoint(new Vector3(ray.Position.X, 0.8f, ray.Position.Z), new Vector3(0, 1, 0));
                return ray.Position.Y - 0.8f;
            }
            if (ray.Position.Y - height <= range)
            {
                // This uses the same decoding as the sphere case, but with the up component
                // doubled, so the normal is not unit length.
                contactPoint = new ContactPoint(new Vector3(ray.Position.X, height, ray.Position.Z), new Vector3(-(v.X * 2 - 1), 2 * (v.Z * 2 - 1), -(v.Y * 2 - 1)));
                return ray.Position.Y - height;
            }
            contactPoint = new ContactPoint();
            return float.PositiveInfinity;
        }

        /// <summary>
        /// Maps world X/Z to a row-major texel index, with both axes flipped and centred on the
        /// origin. For a 512×512 footprint and a 256×256 map, (0,0) gives column 127 and row 127,
        /// which is index 32639. Only the overall index is range-checked: a column past an edge
        /// lands in a neighbouring row, and a total outside the array falls back to 0.
        /// </summary>
        int VectortoIndex(Vector2 pos, int CountX, int CountY)
        {
            float sizeX = model.Max.X - model.Min.X;
            float sizeY = model.Max.Z - model.Min.Z;
            int index = (int)((-pos.X + sizeX * 0.5f) / (sizeX)*CountX) - 1 + (int)((-pos.Y + sizeY * 0.5f) / (sizeY) * CountY - 1) * CountX;
            if (index >= 0 && index < CountX * CountY) return index;
            return 0;
        }
    }
}
