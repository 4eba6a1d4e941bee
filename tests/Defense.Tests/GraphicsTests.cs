using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Xunit;
using ZalteRo;

namespace Defense.Tests
{
    /// <summary>
    /// The engine library's graphics jobs (sprites, particles, lights, cameras, helpers), judged by
    /// what they hand to the device and the effect, since the stand-in draws nothing.
    /// </summary>
    public class GraphicsTests
    {
        // ---- Sprites and text ----

        [Fact]
        public void SpritesSquaresAndTextBuildTheirQuadsWhereAsked()
        {
            GraphicsDevice device = new GraphicsDevice(1280, 720);
            Effect effect = TestGame.NewEffect(device);
            Texture2D picture = new Texture2D(device, 64, 32);

            // A sprite takes its size from its texture and is centred on the origin.
            Sprite sprite = new Sprite(device, picture);
            Vertex[] spriteVertices = new Vertex[sprite.VertexCount];
            sprite.VertexBuffer.GetData(spriteVertices);
            AssertQuad(spriteVertices.Select(v => new Vector3(v.p.X, v.p.Y, v.p.Z)).ToArray(), spriteVertices.Select(v => v.uv).ToArray(),
                0, new Vector2(-32, -16), new Vector2(32, 16), Vector2.Zero, 1);

            // A full-screen square spans position to position + size, and hands over its texture.
            FullScreenSquare square = new FullScreenSquare(device, picture, new Vector3(-1, -0.5f, 0), new Vector2(2, 1));
            square.Render(device, effect);
            Assert.Same(picture, TestGame.Parameter(effect, "ColorMap"));
            VertexPositionTexture[] squareVertices = (VertexPositionTexture[])TestGame.Field(square, "nonIndexedPlane");
            AssertQuad(squareVertices.Select(v => v.Position).ToArray(), squareVertices.Select(v => v.TextureCoordinate).ToArray(),
                0, new Vector2(-1, -0.5f), new Vector2(1, 0.5f), Vector2.Zero, 1);

            // Centred text: glyphs one advance (size * spacing) apart around the position, the
            // line hanging half a size below it, each glyph on its cell of the 16x16 font grid.
            Texture2D font = new Texture2D(device, 256, 256);
            SpriteText text = new SpriteText(device, "AB", new Vector2(100, 50), 16, 0.5f, true, false, font);
            text.Render(device, effect);
            Assert.Same(font, TestGame.Parameter(effect, "ColorMap"));
            Assert.Equal(VertexPositionTexture.SizeInBytes, device.Vertices[0].VertexStride);
            VertexPositionTexture[] glyphs = new VertexPositionTexture[12];
            device.Vertices[0].VertexBuffer.GetData(glyphs);
            Vector3[] positions = glyphs.Select(v => v.Position).ToArray();
            Vector2[] uvs = glyphs.Select(v => v.TextureCoordinate).ToArray();
            AssertQuad(positions, uvs, 0, new Vector2(88, 34), new Vector2(104, 50), new Vector2(1, 4) / 16, 1 / 16f);
            AssertQuad(positions, uvs, 6, new Vector2(96, 34), new Vector2(112, 50), new Vector2(2, 4) / 16, 1 / 16f);
        }

        [Fact]
        public void SpriteTextWrapsAtItsWidthAndRebuildsOnNewText()
        {
            GraphicsDevice device = new GraphicsDevice(1280, 720);
            Effect effect = TestGame.NewEffect(device);
            SpriteText text = new SpriteText(device, "", Vector2.Zero, 10, 0.5f, false, false, new Texture2D(device, 256, 256));

            // 20 pixels hold four characters half a size wide; the width reads back as set.
            text.MaxWidthInPixels = 20;
            Assert.Equal(4, text.maxLineLength);
            Assert.Equal(20, text.MaxWidthInPixels, 3);

            // A break goes in before the fifth character of a line; a typed break restarts the count.
            text.Text = "AB\nCDEFGHIJ";
            Assert.Equal("AB\nCDEF\nGHIJ", text.Text);
            text.Render(device, effect);
            VertexBuffer built = device.Vertices[0].VertexBuffer;
            VertexPositionTexture[] glyphs = new VertexPositionTexture[60];
            built.GetData(glyphs);
            Vector3[] positions = glyphs.Select(v => v.Position).ToArray();
            Vector2[] uvs = glyphs.Select(v => v.TextureCoordinate).ToArray();
            // Breaks take no quad: 'G' (slot 6) starts the third line, two sizes below 'A', and
            // 'J' (slot 9) sits three advances right of it.
            AssertQuad(positions, uvs, 0, new Vector2(-2.5f, -10), new Vector2(7.5f, 0), new Vector2(1, 4) / 16, 1 / 16f);
            AssertQuad(positions, uvs, 36, new Vector2(-2.5f, -30), new Vector2(7.5f, -20), new Vector2(7, 4) / 16, 1 / 16f);
            AssertQuad(positions, uvs, 54, new Vector2(12.5f, -30), new Vector2(22.5f, -20), new Vector2(10, 4) / 16, 1 / 16f);

            // The same text keeps the buffer; new text builds a new one.
            text.Text = text.Text;
            Assert.Same(built, TestGame.Field(text, "VBO"));
            text.Text = "Z";
            text.Render(device, effect);
            Assert.NotSame(built, device.Vertices[0].VertexBuffer);
        }

        // ---- Particles ----

        [Fact]
        public void LoopingParticleSystemsHandTheDeviceWholeVertices()
        {
            GraphicsDevice device = new GraphicsDevice(1280, 720);
            Effect effect = TestGame.NewEffect(device);
            Texture2D picture = new Texture2D(device, 64, 64);

            // Looping particles: six vertices a particle, told apart by their corner id, sharing
            // its start speed (spread around the given velocity) and the acceleration it implies.
            ParticleDescriptor desc = new ParticleDescriptor
            {
                emiterShape = ParticleEmitter.Point, Velocity = new Vector3(0, 30, 0), Accel = new Vector3(0, -10, 0),
                Accel_Velocity_Dependent = new Vector3(-1, 0, -1), Size = 4, Lifespan = 2, Scaling = 0.5f,
                Delta_Time_Random = false, Rotation_Random = false, texture = picture,
            };
            Particles fire = new Particles(device, 5, desc);
            fire.Render(device, effect);
            Assert.Same(picture, TestGame.Parameter(effect, "ColorMap"));
            Assert.Same(fire.VertexBuffer, device.Vertices[0].VertexBuffer);
            // The device steps through the buffer one whole vertex at a time.
            Assert.Equal(Marshal.SizeOf(typeof(ParticleVertex)), device.Vertices[0].VertexStride);
            ParticleVertex[] sparks = new ParticleVertex[fire.VertexCount];
            fire.VertexBuffer.GetData(sparks);
            float[] corners = { 0, 1, 3, 0, 3, 2 };
            for (int i = 0; i < sparks.Length; i++)
            {
                ParticleVertex v = sparks[i];
                Assert.Equal(corners[i % 6], v.uv.X);
                Assert.Equal(sparks[i - i % 6].momentum, v.momentum);
                Assert.InRange(v.momentum.Y, -10f, 70f);
                TestGame.AssertNear(new Vector3(-v.momentum.X, -10, -v.momentum.Z), v.acceleration);
                Assert.Equal(4, v.uv.Y);
                Assert.Equal(desc.Rotation_Speed, v.p.W);
                Assert.Equal(new Vector3(2, 0, 0.5f), v.lts);
            }

            // A volume: a cube of Range around the origin, tiles picked inside the sheet.
            ParticleVolume cloud = new ParticleVolume(device, 50, picture, new ParticleVolumeDescriptor { Range = 100, Image_Random = true }, 2, 3);
            cloud.Render(device, effect);
            Assert.Equal(2, TestGame.Parameter(effect, "TextureRowCount"));
            Assert.Equal(3, TestGame.Parameter(effect, "TextureColumnCount"));
            Assert.Equal(Marshal.SizeOf(typeof(ParticleVolumeVertex)), device.Vertices[0].VertexStride);
            ParticleVolumeVertex[] motes = new ParticleVolumeVertex[cloud.VertexCount];
            cloud.VertexBuffer.GetData(motes);
            Assert.All(motes, v =>
            {
                Assert.InRange(Math.Max(Math.Abs(v.p.X), Math.Max(Math.Abs(v.p.Y), Math.Abs(v.p.Z))), 0f, 50f);
                Assert.InRange(v.uv.Z, 0f, 2f);
                Assert.InRange(v.uv.W, 0f, 1f);
            });

            // Dust: each streak is two vertices at one point, the first end half opaque, the
            // second clear.
            VelocityDust dust = new VelocityDust(device, 20, 300, new Vector3(1, 0.5f, 0.25f));
            dust.Render(device, effect);
            Assert.Equal(Marshal.SizeOf(typeof(VelocityDustVertex)), device.Vertices[0].VertexStride);
            VelocityDustVertex[] streaks = new VelocityDustVertex[dust.VertexCount];
            dust.VertexBuffer.GetData(streaks);
            for (int i = 0; i < streaks.Length; i += 2)
            {
                Assert.Equal(new Vector3(streaks[i].p.X, streaks[i].p.Y, streaks[i].p.Z), new Vector3(streaks[i + 1].p.X, streaks[i + 1].p.Y, streaks[i + 1].p.Z));
                Assert.InRange(Math.Max(Math.Abs(streaks[i].p.X), Math.Max(Math.Abs(streaks[i].p.Y), Math.Abs(streaks[i].p.Z))), 0f, 150f);
                Assert.Equal(new Vector4(0, 1, 0.5f, 0), new Vector4(streaks[i].p.W, streaks[i + 1].p.W, streaks[i].color.W, streaks[i + 1].color.W));
                Assert.Equal(new Vector4(1, 0.5f, 0.25f, 0), new Vector4(streaks[i + 1].color.X, streaks[i + 1].color.Y, streaks[i + 1].color.Z, 0));
            }
        }

        [Fact]
        public void DynamicParticlesWrapTheirRingAndGiveTheShaderTheirTime()
        {
            GraphicsDevice device = new GraphicsDevice(1280, 720);
            Effect effect = TestGame.NewEffect(device);
            Texture2D picture = new Texture2D(device, 64, 64);
            DynamicParticles pool = new DynamicParticles(device, 10, picture, 4, 2);
            Vector3[] colours = { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) };
            pool.Update(3);

            // Six, then three after them, then three that no longer fit and start again at slot 0,
            // over the oldest; the last slot stays unused (spawned long ago).
            foreach (int batch in new[] { 0, 1, 2 })
            {
                pool.Add(null, Vector3.Zero, Matrix.Identity, 10, batch == 0 ? 6 : 3, new DynamicParticleDescriptor(ParticleEmitter.Line, colours[batch], 0, 0, 2, false, 10, 1));
                pool.FlushAdditionPool();
            }

            pool.Render(device, effect);
            Assert.Equal(3f, TestGame.Parameter(effect, "Time"));
            Assert.Equal(4, TestGame.Parameter(effect, "TextureRowCount"));
            Assert.Equal(2, TestGame.Parameter(effect, "TextureColumnCount"));
            Assert.Same(picture, TestGame.Parameter(effect, "ColorMap"));
            Assert.NotNull(device.Indices);
            DynamicParticleVertex[] slots = new DynamicParticleVertex[60];
            Assert.Equal(Marshal.SizeOf(typeof(DynamicParticleVertex)), device.Vertices[0].VertexStride);
            device.Vertices[0].VertexBuffer.GetData(slots);
            int[] batchInSlot = { 2, 2, 2, 0, 0, 0, 1, 1, 1 };
            for (int i = 0; i < 54; i++)
            {
                Assert.Equal(colours[batchInSlot[i / 6]], new Vector3(slots[i].color.X, slots[i].color.Y, slots[i].color.Z));
                Assert.Equal(3, slots[i].ltsr.Y);
            }
            Assert.Equal(-5000, slots[54].ltsr.Y);

            // Text longer than the pool keeps its first ten letters, from slot 0.
            pool.Add(null, Vector3.Zero, Matrix.Identity, 10, "ABCDEFGHIJKL", new DynamicParticleDescriptor(ParticleEmitter.Line));
            device.Vertices[0].VertexBuffer.GetData(slots);
            Assert.Equal(new Vector3('J' % 16, 'J' / 16, 3), new Vector3(slots[54].uv.Z, slots[54].uv.W, slots[54].ltsr.Y));
        }

        [Fact]
        public void FlowParticlesReadTheirSeedsFirstThenPingPong()
        {
            GraphicsDevice device = new GraphicsDevice(1280, 720);
            Effect effect = TestGame.NewEffect(device);
            Texture2D picture = new Texture2D(device, 64, 64), flowMap = new Texture2D(device, 16, 16);
            FlowDynamicParticles flow = new FlowDynamicParticles(device, 6, 4, picture, new DynamicParticleDescriptor(ParticleEmitter.Sphere), 2, 2);
            Vector3 a = new Vector3(1, 2, 3), b = new Vector3(4, 5, 6);
            flow.spawnList.Add(a);
            flow.spawnList.Add(b);

            // First frame: both passes read the seed textures, then the device is given back.
            flow.Update(device, effect, 0.5f, flowMap);
            Assert.Same(TestGame.Field(flow, "initialPos"), TestGame.Parameter(effect, "PositionMap"));
            Assert.Same(TestGame.Field(flow, "initialV"), TestGame.Parameter(effect, "VelocityMap"));
            Assert.Same(flowMap, TestGame.Parameter(effect, "ColorMap"));
            Assert.Equal(new Vector4(a, 0), TestGame.Parameter(effect, "flowSpawn"));
            Assert.Equal(new Vector2(0.25f, 0.25f), TestGame.Parameter(effect, "PixelOffset"));
            Assert.Null(device.GetRenderTarget(0));

            // Drawing reads the positions just written; each particle looks up its own texel.
            flow.Render(device, effect);
            Assert.Same(flow.positionTexture[1].Texture, TestGame.Parameter(effect, "PositionMap"));
            Assert.Same(picture, TestGame.Parameter(effect, "ColorMap"));
            FlowDynamicParticleVertex[] billboards = new FlowDynamicParticleVertex[36];
            device.Vertices[0].VertexBuffer.GetData(billboards);
            for (int i = 0; i < billboards.Length; i++)
                Assert.Equal(new Vector2(i / 6 % 4, i / 6 / 4) / 4, billboards[i].p);

            // Next frame: the textures written last are read, the other pair is written, and the
            // next spawn point and respawn slot are used.
            flow.Update(device, effect, 0.5f, flowMap);
            Assert.Same(flow.positionTexture[1].Texture, TestGame.Parameter(effect, "PositionMap"));
            Assert.Same(flow.velocityTexture[1].Texture, TestGame.Parameter(effect, "VelocityMap"));
            Assert.Equal(new Vector4(b, 0), TestGame.Parameter(effect, "flowSpawn"));
            Assert.Equal(5, TestGame.Parameter(effect, "respawnIndex"));
            flow.Render(device, effect);
            Assert.Same(flow.positionTexture[0].Texture, TestGame.Parameter(effect, "PositionMap"));
        }

        [Fact]
        public void VolumetricRendererBlursTheThicknessItAccumulated()
        {
            GraphicsDevice device = new GraphicsDevice(1280, 720);
            Effect effect = TestGame.NewEffect(device);
            VolumetricRenderer renderer = new VolumetricRenderer(device);
            RecordingVolume volume = new RecordingVolume();

            renderer.Render(device, effect, new List<IRenderable>(), new List<IRenderable> { volume, volume }, new OrthoCamera(100, new CameraSettings(1, 100, 1, 1)));

            // Each volume: front faces into the front buffer, back faces into the back buffer.
            object front = TestGame.Field(renderer, "frontBuffer"), back = TestGame.Field(renderer, "backBuffer");
            Assert.Equal(new[] { front, back, front, back }, volume.Targets);
            Assert.Equal(new List<CullMode> { CullMode.CullClockwiseFace, CullMode.CullCounterClockwiseFace, CullMode.CullClockwiseFace, CullMode.CullCounterClockwiseFace }, volume.Culls);
            Assert.Same(((RenderTarget2D)front).GetTexture(), TestGame.Parameter(effect, "BumpMap"));
            Assert.Same(((RenderTarget2D)back).GetTexture(), TestGame.Parameter(effect, "MaskMap"));
            // The first combine reads the cleared buffer 1 (so writes 0), the second reads 0 and
            // writes 1, and the blur reads buffer 1 into the 1280x720 output.
            RenderTarget2D[] thickness = (RenderTarget2D[])TestGame.Field(renderer, "thicknessBuffer");
            Assert.Same(thickness[1].GetTexture(), volume.ColorMaps[2]);
            Assert.Same(thickness[1].GetTexture(), TestGame.Parameter(effect, "ColorMap"));
            Assert.Equal(new Vector2(1 / 1280f, 1 / 720f), TestGame.Parameter(effect, "PixelOffset"));
            Assert.Null(device.GetRenderTarget(0));
            Assert.Equal(CullMode.None, device.RenderState.CullMode);
        }

        // ---- Lights ----

        [Fact]
        public void LightsUploadTheirSettingsAndShadowMatrices()
        {
            Effect effect = TestGame.NewEffect(new GraphicsDevice(1280, 720));
            Vector4 ambient = new Vector4(0.1f, 0.1f, 0.1f, 1), diffuse = new Vector4(1, 1, 1, 1), specular = diffuse;
            Light spot = new Light(new Vector4(0, 0, 100, 1), new Vector4(0, 0, 0, 1), ambient, diffuse, specular, 400, MathHelper.PiOver2, 1);
            Light bulb = new Light(new Vector4(10, 0, 0, 1), ambient, diffuse, specular, 200);
            Light sun = new Light(new Vector4(300, 0, 100, 1), new Vector4(300, 0, 0, 1), ambient, diffuse, specular, 1000, 2);

            // A flash a quarter through its time has a quarter of its range left.
            bulb.Flash(1);
            bulb.Update(0.75f);
            Light.ApplytoShader(effect, new[] { spot, bulb, sun });
            Assert.Equal(3, TestGame.Parameter(effect, "usedLightCount"));
            Assert.Equal(new[] { 0, 0, 1 }, ((int[])TestGame.Parameter(effect, "LightDirectionnal")).Take(3));
            Assert.Equal(new[] { 1, 0, 1 }, ((int[])TestGame.Parameter(effect, "LightCastShadow")).Take(3));
            Assert.Equal(new[] { 1, 1, 1 }, ((int[])TestGame.Parameter(effect, "LightActive")).Take(3));
            Assert.Equal(new[] { 400f, 50f, 1000f }, ((float[])TestGame.Parameter(effect, "LightRange")).Take(3));
            // A bulb shines from its source toward its target (the origin by default).
            Vector4[] directions = (Vector4[])TestGame.Parameter(effect, "vecLightDir");
            Assert.Equal(new[] { new Vector4(0, 0, -1, 0), new Vector4(-1, 0, 0, 0), new Vector4(0, 0, -1, 0) }, directions.Take(3));
            // A null slot is switched off and the lights after it keep their own slots.
            Light.ApplytoShader(effect, new[] { spot, null, sun });
            Assert.Equal(3, TestGame.Parameter(effect, "usedLightCount"));
            Assert.Equal(new[] { 1, 0, 1 }, ((int[])TestGame.Parameter(effect, "LightActive")).Take(3));

            // When the flash has run out the light goes off, at full range.
            bulb.Update(0.5f);
            bulb.Update(0.1f);
            Light.ApplytoShader(effect, new[] { spot, bulb, sun });
            Assert.Equal(0, ((int[])TestGame.Parameter(effect, "LightActive"))[1]);
            Assert.Equal(200, ((float[])TestGame.Parameter(effect, "LightRange"))[1]);

            // Shadow texture matrices put the light's target at the middle of the map; a spot of
            // a quarter turn sees 100 units to each side at 100 units away.
            Matrix view, viewProjection, texture;
            spot.GetSpotLightMatrices(out view, out viewProjection, out texture, Vector3.Up);
            Assert.Equal(new Vector2(0.5f, 0.5f), Projected(Vector3.Zero, texture), Close);
            Assert.Equal(new Vector2(1, 0), Projected(new Vector3(100, 100, 0), texture), Close);
            // An orthographic light looks from its own source to its own target, over range * ratio
            // by range.
            sun.GetSpotLightMatrices(out view, out viewProjection, out texture, Vector3.Up);
            Assert.Equal(new Vector2(0.5f, 0.5f), Projected(new Vector3(300, 0, 0), texture), Close);
            Assert.Equal(new Vector2(0.75f, 0.25f), Projected(new Vector3(800, 250, 0), texture), Close);
        }

        // ---- Cameras ----

        [Fact]
        public void CamerasSetViewAndProjectionFromWhereTheyAre()
        {
            Effect effect = TestGame.NewEffect(new GraphicsDevice(1280, 720));
            // A quarter-turn field of view at 2:1: at distance d the view is 4d wide and 2d high.
            CameraSettings settings = new CameraSettings(1, 1000, MathHelper.PiOver2, 2);

            // Tracking, relative: the eye is the target plus the offset, looking at the target.
            TrackingCamera tracking = new TrackingCamera(new Vector3(0, 30, 40), new Location(new Vector3(10, 0, 5)), true, settings);
            tracking.SetCamera(effect, "vecEye", "matWorld", "matView", "matViewProj");
            Assert.Equal(new Vector4(10, 30, 45, 0), (Vector4)TestGame.Parameter(effect, "vecEye"), Close4);
            Assert.Equal(Matrix.Identity, TestGame.Parameter(effect, "matWorld"));
            Assert.Equal(new Vector3(0, 0, 50), OnScreen(new Vector3(10, 0, 5), effect), Close3);
            Assert.Equal(new Vector3(1, 0, 50), OnScreen(new Vector3(110, 0, 5), effect), Close3);
            // Its world transform puts it at the eye, the target 50 units ahead.
            Assert.Equal(new Vector3(10, 0, 5), Vector3.Transform(new Vector3(0, 0, -50), tracking.WorldTransformation), Close3);

            // First person: from the target, along its orientation's Backward axis, up its Up.
            FirstPersonCamera firstPerson = new FirstPersonCamera(new Location(new Vector3(5, 2, 0), Matrix.CreateRotationY(MathHelper.PiOver2)), settings);
            firstPerson.SetCamera(effect, "vecEye", "matWorld", "matView", "matViewProj");
            Assert.Equal(new Vector4(5, 2, 0, 0), (Vector4)TestGame.Parameter(effect, "vecEye"), Close4);
            Assert.Equal(new Vector3(0, 0, 10), OnScreen(new Vector3(15, 2, 0), effect), Close3);
            Assert.Equal(new Vector3(0, 1, 10), OnScreen(new Vector3(15, 12, 0), effect), Close3);

            // Free: advances along Backward, yaws right, and strafes toward the screen's right.
            FreeCamera free = new FreeCamera(Vector3.Zero, Matrix.Identity, settings);
            free.Move(10, 0, 0);
            free.YawPitchRoll(90, 0, 0);
            free.Move(0, 5, 0);
            free.SetCamera(effect, "vecEye", "matWorld", "matView", "matViewProj");
            Assert.Equal(new Vector4(0, 0, 5, 0), (Vector4)TestGame.Parameter(effect, "vecEye"), Close4);
            Assert.Equal(new Vector3(0, 0, 10), OnScreen(new Vector3(-10, 0, 5), effect), Close3);
            Assert.Equal(new Vector3(1, 0, 10), OnScreen(new Vector3(-10, 0, -15), effect), Close3);

            // Ortho: straight down over size by size units, the eye reported size units up.
            OrthoCamera ortho = new OrthoCamera(200, settings);
            ortho.SetCamera(effect, "vecEye", "matWorld", "matView", "matViewProj");
            Assert.Equal(new Vector4(0, 200, 0, 0), (Vector4)TestGame.Parameter(effect, "vecEye"), Close4);
            Vector3 mapped = OnScreen(new Vector3(50, -10, 25), effect);
            Assert.Equal(new Vector2(-0.5f, 0.25f), new Vector2(mapped.X, mapped.Y), Close);

            // Cube map sky faces: from the origin, each along its own axis, one per direction with
            // the two faces of an axis opposite, each a square quarter turn.
            CubeMapCamera cube = new CubeMapCamera(new Location(new Vector3(7, 8, 9)), settings);
            List<Vector3> looks = new List<Vector3>();
            for (int face = 0; face < 6; face++)
            {
                cube.SetSkyBoxCamera((CubeMapFace)face, effect, "vecEye", "matWorld", "matView", "matViewProj");
                Assert.Equal(Vector4.Zero, TestGame.Parameter(effect, "vecEye"));
                Matrix faceView = (Matrix)TestGame.Parameter(effect, "matView");
                TestGame.AssertNear(Vector3.Zero, Vector3.Transform(Vector3.Zero, faceView));
                Vector3 look = Vector3.TransformNormal(Vector3.Forward, Matrix.Invert(faceView));
                look = new Vector3((float)Math.Round(look.X, 3), (float)Math.Round(look.Y, 3), (float)Math.Round(look.Z, 3));
                Assert.Contains(look, new[] { Vector3.Right, Vector3.Left, Vector3.Up, Vector3.Down, Vector3.Backward, Vector3.Forward });
                looks.Add(look);
                Vector3 corner = new Vector3(look.X == 0 ? 1 : look.X, look.Y == 0 ? 1 : look.Y, look.Z == 0 ? 1 : look.Z);
                Vector3 seen = OnScreen(corner, effect);
                Assert.Equal(new Vector2(1, 1), new Vector2(Math.Abs(seen.X), Math.Abs(seen.Y)), Close);
            }
            for (int face = 0; face < 6; face += 2)
                Assert.Equal(-looks[face], looks[face + 1]);
            Assert.Equal(new Vector3(2, 2, 2), looks.Aggregate(Vector3.Zero, (sum, l) => sum + new Vector3(Math.Abs(l.X), Math.Abs(l.Y), Math.Abs(l.Z))));
        }

        [Fact]
        public void TrackingCameraOrbitsApproachesAndMeasuresFromItsTarget()
        {
            Effect effect = TestGame.NewEffect(new GraphicsDevice(1280, 720));
            TrackingCamera camera = new TrackingCamera(new Vector3(0, 0, -40), new Location(new Vector3(100, 0, 0)), true,
                new CameraSettings(1, 1000, MathHelper.PiOver4, 1));

            // In relative mode the position is the offset, so the distance is its length.
            Assert.Equal(40, camera.Distance, 3);
            // Approaching by 0.5 closes half of half the distance.
            camera.Approach(0.5f);
            Assert.Equal(30, camera.Distance, 3);
            // A quarter turn around the target and 30 degrees up from the ring, at the same distance.
            camera.Orbit(90, 30);
            camera.SetCamera(effect, "vecEye", "matWorld", "matView", "matViewProj");
            float across = 30 * (float)Math.Cos(MathHelper.ToRadians(30));
            Assert.Equal(new Vector4(100 - across, 15, 0, 0), (Vector4)TestGame.Parameter(effect, "vecEye"), Close4);
            // Setting the distance keeps the direction.
            camera.Distance = 20;
            Assert.Equal(new Vector3(-across * 2 / 3, 10, 0), camera.Position, Close3);
        }

        [Fact]
        public void FirstPersonStereoSkyTurnsAsEachEyeDoes()
        {
            Effect effect = TestGame.NewEffect(new GraphicsDevice(1280, 720));
            FirstPersonCamera camera = new FirstPersonCamera(new Location(new Vector3(5, 2, 0), Matrix.CreateRotationY(MathHelper.PiOver2)),
                new CameraSettings(1, 1000, MathHelper.PiOver2, 2));
            camera.Is3D = true;
            camera.EyeHalfDistance = 0.5f;
            camera.FocusDistance = 5;

            foreach (EyeSelection3D eye in new[] { EyeSelection3D.Left, EyeSelection3D.Right })
            {
                camera.EyeSelection = eye;
                camera.SetCamera(effect, "vecEye", "matWorld", "matView", "matViewProj");
                // Each eye aims at the point FocusDistance ahead of the head.
                Assert.Equal(0, OnScreen(new Vector3(10, 2, 0), effect).X, 3);
                Matrix eyeView = (Matrix)TestGame.Parameter(effect, "matView");

                // The sky view, from the origin, turns exactly as the eye's view does.
                camera.SetSkyBoxCamera(effect, "vecEye", "matWorld", "matView", "matViewProj");
                Matrix skyView = (Matrix)TestGame.Parameter(effect, "matView");
                TestGame.AssertNear(Vector3.Zero, Vector3.Transform(Vector3.Zero, skyView));
                foreach (Vector3 axis in new[] { Vector3.Right, Vector3.Up, Vector3.Backward })
                    TestGame.AssertNear(Vector3.TransformNormal(axis, eyeView), Vector3.TransformNormal(axis, skyView));
            }
        }

        // ---- XNAHelper ----

        [Fact]
        public void HelpersDrawRandomNumbersMapPixelsAndProcessTextures()
        {
            GraphicsDevice device = new GraphicsDevice(1280, 720);
            Effect effect = TestGame.NewEffect(device);

            // Random numbers: centre +- range/2 when double-sided, centre to centre + range when
            // not (back from centre for a negative range); min to max (max left out); the same
            // seed gives the same numbers.
            XNAHelper.SeedRandom(5);
            float[] sided = Enumerable.Range(0, 200).Select(i => XNAHelper.Random(10, 4, 1)).ToArray();
            float[] onward = Enumerable.Range(0, 200).Select(i => XNAHelper.Random(10, 4, 0)).ToArray();
            float[] back = Enumerable.Range(0, 200).Select(i => XNAHelper.Random(10, -4, 0)).ToArray();
            int[] whole = Enumerable.Range(0, 200).Select(i => XNAHelper.Random(2, 5)).ToArray();
            Assert.InRange(sided.Min(), 8f, 9f);
            Assert.InRange(sided.Max(), 11f, 12f);
            Assert.InRange(onward.Min(), 10f, 11f);
            Assert.InRange(onward.Max(), 13f, 14f);
            Assert.InRange(back.Min(), 6f, 7f);
            Assert.InRange(back.Max(), 9f, 10f);
            Assert.Equal(new[] { 2, 3, 4 }, whole.Distinct().OrderBy(i => i));
            Assert.Equal(7, XNAHelper.Random(7, 7));
            Assert.InRange(XNAHelper.Random(2f, 3f), 2f, 3f);
            XNAHelper.SeedRandom(5);
            Assert.Equal(sided[0], XNAHelper.Random(10, 4, 1));

            // Pixels: sizes as a fraction of half the screen height; positions from -1..1 across
            // and the same scale down.
            Assert.Equal(48 / 360f, XNAHelper.SizeFromPixels(48, 720), 5);
            Assert.Equal(new Vector2(0, 0.5625f), XNAHelper.PositionFromPixels(new Vector2(640, 0), new Vector2(1280, 720)), Close);
            Assert.Equal(new Vector2(1, -0.5625f), XNAHelper.PositionFromPixels(new Vector2(1280, 720), new Vector2(1280, 720)), Close);

            // Noise: a seed repeats it; grey noise fills all four channels alike; colour noise
            // keeps to its range.
            Color[] grey = Texels(XNAHelper.GenerateNoiseBaseTexture(device, 3, 8, true), 64);
            Assert.Equal(grey, Texels(XNAHelper.GenerateNoiseBaseTexture(device, 3, 8, true), 64));
            Assert.All(grey, c => Assert.True(c.R == c.G && c.G == c.B && c.B == c.A));
            Assert.True(grey.Select(c => c.R).Distinct().Count() > 10);
            Color[] colour = Texels(XNAHelper.GenerateNoiseBaseTexture(device, 3, 8, 4, 0.5f, 1, false), 32);
            Assert.All(colour, c => Assert.True(new[] { c.R, c.G, c.B, c.A }.Min() >= 127));

            // Texture processing: the texture through the technique into the target, one texel as
            // the pixel offset, then back to the back buffer (whose size is used without a target).
            FullScreenSquare square = new FullScreenSquare(device, null, new Vector3(-1, -1, 0), new Vector2(2, 2));
            Texture2D source = new Texture2D(device, 8, 8);
            XNAHelper.TextureProcessing(device, effect, square, new RenderTarget2D(device, 64, 32, 1, SurfaceFormat.Color), source, "TBlur");
            Assert.Same(source, TestGame.Parameter(effect, "ColorMap"));
            Assert.Same(effect.Techniques["TBlur"], effect.CurrentTechnique);
            Assert.Equal(new Vector2(1 / 64f, 1 / 32f), TestGame.Parameter(effect, "PixelOffset"));
            Assert.Null(device.GetRenderTarget(0));
            XNAHelper.TextureProcessing(device, effect, square, null, source, "TBlur");
            Assert.Equal(new Vector2(1 / 1280f, 1 / 720f), TestGame.Parameter(effect, "PixelOffset"));

            // An asset in the content root is asked for by its bare name.
            NamedContent named = new NamedContent();
            XNAHelper.LoadTexture(device, named, @"Content\logo.png");
            Assert.Equal("logo", named.Asked);

            // Bones: all 24 reset to identity.
            XNAHelper.ClearBoneMatrix(effect);
            Matrix[] bones = (Matrix[])TestGame.Parameter(effect, "BoneMatrix");
            Assert.Equal(24, bones.Length);
            Assert.All(bones, m => Assert.Equal(Matrix.Identity, m));
        }

        // ---- Helpers ----

        static readonly IEqualityComparer<Vector2> Close = new Nearly<Vector2>((a, b) => (a - b).Length() < 1e-3f);
        static readonly IEqualityComparer<Vector3> Close3 = new Nearly<Vector3>((a, b) => Vector3.Distance(a, b) < 1e-3f);
        static readonly IEqualityComparer<Vector4> Close4 = new Nearly<Vector4>((a, b) =>
            Vector3.Distance(new Vector3(a.X, a.Y, a.Z), new Vector3(b.X, b.Y, b.Z)) + Math.Abs(a.W - b.W) < 1e-3f);

        private class Nearly<T> : IEqualityComparer<T>
        {
            private readonly Func<T, T, bool> equal;

            public Nearly(Func<T, T, bool> equal) { this.equal = equal; }

            public bool Equals(T x, T y) { return equal(x, y); }

            public int GetHashCode(T obj) { return 0; }
        }

        /// <summary>Where the effect's view-projection puts a point: normalised x and y, and the distance (w).</summary>
        private static Vector3 OnScreen(Vector3 point, Effect effect)
        {
            Vector4 clip = Vector4.Transform(new Vector4(point, 1), (Matrix)TestGame.Parameter(effect, "matViewProj"));
            return new Vector3(clip.X / clip.W, clip.Y / clip.W, clip.W);
        }

        /// <summary>Where a texture matrix puts a point, after the divide by w.</summary>
        private static Vector2 Projected(Vector3 point, Matrix texture)
        {
            Vector4 t = Vector4.Transform(new Vector4(point, 1), texture);
            return new Vector2(t.X / t.W, t.Y / t.W);
        }

        private static Color[] Texels(Texture2D texture, int count)
        {
            Color[] texels = new Color[count];
            texture.GetData(texels);
            return texels;
        }

        /// <summary>
        /// Six vertices from first: two counter-clockwise triangles (seen from +Z) over the four
        /// corners of min..max, with U rising along X and V falling along Y over the texture cell
        /// uv0 .. uv0 + cell.
        /// </summary>
        private static void AssertQuad(Vector3[] positions, Vector2[] uvs, int first, Vector2 min, Vector2 max, Vector2 uv0, float cell)
        {
            List<Vector2> corners = new List<Vector2>();
            for (int i = first; i < first + 6; i++)
            {
                Vector2 at = new Vector2((positions[i].X - min.X) / (max.X - min.X), (positions[i].Y - min.Y) / (max.Y - min.Y));
                at = new Vector2((float)Math.Round(at.X, 3), (float)Math.Round(at.Y, 3));
                Assert.Contains(at, new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 0), new Vector2(1, 1) });
                if (!corners.Contains(at))
                    corners.Add(at);
                Assert.Equal(uv0 + new Vector2(at.X, 1 - at.Y) * cell, uvs[i], Close);
            }
            Assert.Equal(4, corners.Count);
            for (int t = first; t < first + 6; t += 3)
            {
                Vector3 a = positions[t], b = positions[t + 1], c = positions[t + 2];
                Assert.True((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X) > 0);
            }
        }

        /// <summary>Content that only notes the name it is asked for.</summary>
        private class NamedContent : ContentManager
        {
            public string Asked;

            public NamedContent() : base(new GameServiceContainer()) { }

            public override T Load<T>(string assetName) { Asked = assetName; return default(T); }
        }

        /// <summary>A volume that notes the target, culling and colour map of each draw.</summary>
        private class RecordingVolume : IRenderable
        {
            public readonly List<object> Targets = new List<object>();
            public readonly List<CullMode> Culls = new List<CullMode>();
            public readonly List<object> ColorMaps = new List<object>();

            public void Render(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
            {
                Targets.Add(device.GetRenderTarget(0));
                Culls.Add(device.RenderState.CullMode);
                ColorMaps.Add(TestGame.Parameter(effect, "ColorMap"));
            }

            public void Init(GraphicsDevice device) { }
            public void Update(float time) { }
            public Vector3 Min { get { return Vector3.Zero; } }
            public Vector3 Max { get { return Vector3.Zero; } }
            public bool IsInitialized { get { return true; } }
            public List<Matrix> Markers { get { return null; } }
            public float Flash { get { return 0; } }
        }
    }
}
