using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Audio;
using System.IO;

namespace ZalteRo
{
    /// <summary>
    /// Helper functions for XNA game development
    /// </summary>
    public class XNAHelper
    {
        /// <summary>
        /// Begins a pass or a technique on an effect
        /// For XNA 3.1 ONLY
        /// </summary>
        /// <param name="effect">The effect</param>
        /// <param name="techique">The technique</param>
        /// <param name="saveStateMode">The save state behavior</param>
        public static void SetTechnique(Effect effect, string techique, SaveStateMode saveStateMode)
        {
            effect.CurrentTechnique = effect.Techniques[techique];
            // Every SetTechnique must be followed by EndTechnique on the same effect. Only pass 0
            // is begun.
            effect.Begin(saveStateMode);
            effect.CurrentTechnique.Passes[0].Begin();

        }

        /// <summary>
        /// Begins a pass or a technique on an effect (with SaveStateMode.SaveState)
        /// For XNA 3.1 ONLY
        /// </summary>
        /// <param name="effect">The effect</param>
        /// <param name="techique">The technique</param>
        public static void SetTechnique(Effect effect, string techique)
        {

            effect.CurrentTechnique = effect.Techniques[techique];
            effect.Begin(SaveStateMode.SaveState);
            effect.CurrentTechnique.Passes[0].Begin();
        }

        /// <summary>
        /// Ends a pass or technique on an effect
        /// For XNA 3.1 ONLY
        /// </summary>
        /// <param name="effect">The effect</param>
        public static void EndTechnique(Effect effect)
        {
            effect.CurrentTechnique.Passes[0].End();
            effect.End();
        }

        static Random rand = new Random();

        /// <summary>
        /// Seeds the rand variable
        /// </summary>
        /// <param name="seed"></param>
        public static void SeedRandom(int seed)
        {
            rand = new Random(seed);
        }

        /// <summary>
        /// Generates a random number within a certain range
        /// </summary>
        /// <param name="center"></param>
        /// <param name="range"></param>
        /// <param name="doublesided"></param>
        /// <returns></returns>
        public static float Random(float center, float range, float doublesided)
        {
            // With doublesided 1 the result is center ± range/2. With 0 it is
            // center..center+range. Any value outside center ± |range| falls back to center.
            float value = (float)rand.NextDouble() * range + center - (range / 2) * doublesided;
            if (Math.Abs(value - center) > Math.Abs(range))
                value = center;
            return value;
        }

        /// <summary>
        /// Generates a random number within a certain range
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public static int Random(int min, int max)
        {
            // Random.Next excludes max, so Random(0, 10) returns 0..9. When min equals max, the
            // result is min.
            if (min > max)
                return min;
            return rand.Next(min, max);
        }
        /// <summary>
        /// Generates a random number within a certain range
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public static float Random(float min, float max)
        {
            if (min > max)
                return min;
            // The result lies in [min, max).
            return (float)rand.NextDouble() * (max - min) + min;
        }
        /// <summary>
        /// Retrieve a number between 0.0f and 1.0f
        /// </summary>
        /// <returns></returns>
        public static float Random()
        {
            return (float)rand.NextDouble();
        }

        /// <summary>
        /// Generate a vector of random values
        /// </summary>
        /// <returns>vector3 with x, y, z randomly initialised</returns>
        public static Vector3 RandomVector3()
        {
            return new Vector3(Random(), Random(), Random());
        }

        /// <summary>
        /// The unit to meter factor of your choice. Default value is 100.0f.
        /// </summary>
        static public float UnittoMeter = 100.0f;

        /// <summary>
        /// Returns a size from a number of pixel
        /// </summary>
        /// <param name="size">Number of pixel</param>
        /// <param name="screenHeight">Height of the screen</param>
        /// <returns>size parameter value (for DrawText, for example)</returns>
        public static float SizeFromPixels(float size, float screenHeight)
        {
            // Example: 48 pixels on a 720-high screen gives a size of 0.1333, a fraction of half
            // the screen height.
            return 2 * size / screenHeight;
        }

        /// <summary>
        /// Returns a position based on pixel position
        /// </summary>
        /// <param name="pos">Position in pixel</param>
        /// <param name="screenSize">Size of the screen</param>
        /// <returns></returns>
        public static Vector2 PositionFromPixels(Vector2 pos, Vector2 screenSize)
        {
            float dy = screenSize.Y / screenSize.X;
            // X maps 0..width to -1..1. Y maps 0..height to dy..-dy, so both axes keep the same
            // scale. Example: on 1280x720, pixel (640, 0) becomes (0, 0.5625).
            return new Vector2(2 * pos.X / screenSize.X - 1, dy * (-2 * pos.Y / screenSize.Y + 1));
        }

        public static Texture2D LoadTexture(GraphicsDevice device, ContentManager content, string texture)
        {
            // The content-relative name needs the leading Content folder and the file extension
            // removed, because ContentManager.Load takes asset names without an extension.
            texture = texture.Replace("Content\\", "");
            return content.Load<Texture2D>(Path.Combine(Path.GetDirectoryName(texture), Path.GetFileNameWithoutExtension(texture)));
        }

        public static TextureCube LoadCubeTexture(GraphicsDevice device, ContentManager content, string texture)
        {
            texture = texture.Replace("Content\\", "");
            return content.Load<TextureCube>(Path.Combine(Path.GetDirectoryName(texture), Path.GetFileNameWithoutExtension(texture)));
        }

        public static Texture3D LoadVolumeTexture(GraphicsDevice device, ContentManager content, string texture)
        {
            texture = texture.Replace("Content\\", "");
            return content.Load<Texture3D>(Path.Combine(Path.GetDirectoryName(texture), Path.GetFileNameWithoutExtension(texture)));
        }

        public static SoundEffect LoadSoundEffect(ContentManager content, string soundeffect)
        {
            soundeffect = soundeffect.Replace("Content\\", "");
            return content.Load<SoundEffect>(Path.Combine(Path.GetDirectoryName(soundeffect), Path.GetFileNameWithoutExtension(soundeffect)));
        }

        public static Song LoadSong(ContentManager content, string song)
        {
            song = song.Replace("Content\\", "");
            return content.Load<Song>(Path.Combine(Path.GetDirectoryName(song), Path.GetFileNameWithoutExtension(song)));
        }

        public static List<Triangle> TriangleListFromModel(SkinnedModel model)
        {
            if (model == null)
                return null;

            List<Triangle> triangles = new List<Triangle>(model.FaceNumber);
            for (int i = 0; i < model.FaceNumber; i++)
            {
                Triangle triangle = new Triangle();
                triangle.p[0] = new Vector3(model.Vertices[model.Faces[i].v1].v.x, model.Vertices[model.Faces[i].v1].v.y, model.Vertices[model.Faces[i].v1].v.z);
                triangle.p[1] = new Vector3(model.Vertices[model.Faces[i].v2].v.x, model.Vertices[model.Faces[i].v2].v.y, model.Vertices[model.Faces[i].v2].v.z);
                triangle.p[2] = new Vector3(model.Vertices[model.Faces[i].v3].v.x, model.Vertices[model.Faces[i].v3].v.y, model.Vertices[model.Faces[i].v3].v.z);
                triangle.CalcCN();
                triangles.Add(triangle);
            }
            return triangles;
        }

        /// <summary>
        /// The array holds 24 matrices, and this count must match the size of the shader's
        /// BoneMatrix array.
        /// </summary>
        static Matrix[] currentPose = new Matrix[24];
        public static void ClearBoneMatrix(Effect effect)
        {
            for (int i = 0; i < 24; i++)
            {
                currentPose[i] = Matrix.Identity;
            }
            effect.Parameters["BoneMatrix"].SetValue(currentPose);
        }

        // projects v1 on v2
        public static Vector3 Project(Vector3 v1, Vector3 v2)
        {
            // The result is the true projection only when v2 is unit length. Otherwise it is
            // scaled by v2's squared length.
            return v2 * Vector3.Dot(v1, v2);
        }

        /// <summary>
        /// Process all available textures
        /// </summary>
        /// <param name="device">The graphics device</param>
        /// <param name="effect">The effect used</param>
        /// <param name="fullScreenSquare">The fsqr descriptor</param>
        /// <param name="target">The rendertarget in which the texture are beeing processed</param>
        /// <param name="texture">The texture to process</param>
        /// <param name="effectString">The technique to use</param>
        public static void TextureProcessing(GraphicsDevice device, Effect effect,
            FullScreenSquare fullScreenSquare, RenderTarget2D target, Texture texture, string effectString)
        {
            if (target != null)
            {
                device.SetRenderTarget(0, target);
            }
            fullScreenSquare.texture = texture;
            if (target != null)
            {
                // PixelOffset is the size of one texel in UV units, taken from the target, or from
                // the viewport when drawing to the back buffer.
                effect.Parameters["PixelOffset"].SetValue(new Vector2(1f / target.Width, 1f / target.Height));
            }
            else
            {
                effect.Parameters["PixelOffset"].SetValue(new Vector2(1f / device.Viewport.Width, 1f / device.Viewport.Height));
            }
            XNAHelper.SetTechnique(effect, effectString);
            fullScreenSquare.Render(device, effect);
            XNAHelper.EndTechnique(effect);
            if (target != null)
            {
                // Setting the target back to null puts later draws back on the back buffer.
                device.SetRenderTarget(0, null);
            }

        }
        /// <summary>
        /// Clears the screen
        /// </summary>
        /// <param name="device">The graphics device</param>        
        /// <param name="target">The rendertarget to clear</param>
        public static void ClearRenderTarget(GraphicsDevice device, RenderTarget2D target)
        {
            if (target != null)
            {
                device.SetRenderTarget(0, target);
            }
            // Depth is cleared to 1 (farthest) and colour to transparent black.
            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.TransparentBlack, 1.0f, 0);
            if (target != null)
            {
                device.SetRenderTarget(0, null);
            }
        }

        /// <summary>
        /// Generate GRAY colored noise base texture
        /// </summary>
        /// <param name="device">Graphics device</param>
        /// <param name="seed">seed to be used for the reset of the random generator (-1 for no reset)</param>
        /// <param name="size">Size of the texture (must be power of two)</param>
        /// <param name="monochrome">Monochrome</param>
        /// <returns>The generated noise texture</returns>
        public static Texture2D GenerateNoiseBaseTexture(GraphicsDevice device, int seed, int size, bool monochrome)
        {
            return GenerateNoiseBaseTexture(device, seed, size, size, 0, 1, monochrome);
        }

        /// <summary>
        /// Generate COLORED noise base texture
        /// </summary>
        /// <param name="device">Graphics device</param>
        /// <param name="seed">seed to be used for the reset of the random generator (-1 for no reset)</param>
        /// <param name="sizeX">X size of the texture (must be power of two)</param>
        /// <param name="sizeY">Y size of the texture (must be power of two)</param>
        /// <param name="min">Minimum value of a color</param>
        /// <param name="max">Maximum value of a color</param>
        /// <param name="monochrome">Monochrome or Color</param>
        /// <returns>The generated noise texture</returns>
        public static Texture2D GenerateNoiseBaseTexture(GraphicsDevice device, int seed, int sizeX, int sizeY, float min, float max, bool monochrome)
        {
            Texture2D texture = new Texture2D(device, sizeX, sizeY, 1, TextureUsage.None, SurfaceFormat.Color);
            Color[] colors = new Color[sizeX * sizeY];
            // A negative seed keeps the shared generator's current sequence. A seed of 0 or more
            // replaces the shared generator for every later Random call.
            if (seed >= 0)
            {
                SeedRandom(seed);
            }
            for (int i = 0; i < sizeX * sizeY; i++)
            {
                if (monochrome)
                {
                    // In monochrome, the same value fills every channel including alpha, so the
                    // alpha channel carries the same noise.
                    float value = XNAHelper.Random(min, max);
                    colors[i] = new Color(value, value, value, value);
                }
                else
                {
                    colors[i] = new Color(XNAHelper.Random(min, max), XNAHelper.Random(min, max), XNAHelper.Random(min, max), XNAHelper.Random(min, max));
                }
            }
            texture.SetData<Color>(colors);
            return texture;
        }
    }
}
