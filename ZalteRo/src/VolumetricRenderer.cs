/*
 * Builds a low-resolution thickness image of volume objects and blurs it into a 1280x720 output
 * target. For each volume it draws the mesh twice with opposite culling, into frontBuffer and
 * backBuffer. It then merges that pair into one of two thickness buffers that alternate as source
 * and destination. A final blur pass writes outputBuffer, which Output returns.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ZalteRo
{
    public class VolumetricRenderer
    {
        Vector2 bufferSize = new Vector2(320, 180);

        RenderTarget2D frontBuffer;
        RenderTarget2D backBuffer;

        RenderTarget2D outputBuffer;
        RenderTarget2D[] thicknessBuffer = new RenderTarget2D[2];

        FullScreenSquare fullScreenSquare;
        FullScreenSquare outputScreenSquare;

        public VolumetricRenderer(GraphicsDevice device)
        {
            frontBuffer = new RenderTarget2D(device, (int)bufferSize.X, (int)bufferSize.Y, 1, SurfaceFormat.Color);
            backBuffer = new RenderTarget2D(device, (int)bufferSize.X, (int)bufferSize.Y, 1, SurfaceFormat.Color);
            thicknessBuffer[0] = new RenderTarget2D(device, (int)bufferSize.X, (int)bufferSize.Y, 1, SurfaceFormat.Color);
            thicknessBuffer[1] = new RenderTarget2D(device, (int)bufferSize.X, (int)bufferSize.Y, 1, SurfaceFormat.Color);

            outputBuffer = new RenderTarget2D(device, 1280, 720, 1, SurfaceFormat.Color);

            // The quad spans x from -1 to 1 and y from -0.5625 to 0.5625, matching the 320x180
            // aspect.
            fullScreenSquare = new FullScreenSquare(device, null, new Vector3(-1, -bufferSize.Y / bufferSize.X, 0), new Vector2(2, 2 * bufferSize.Y / bufferSize.X));
            outputScreenSquare = new FullScreenSquare(device, null, new Vector3(-1, -720f/1280f, 0), new Vector2(2, 2 * 720f / 1280f));
        }

        public void Render(GraphicsDevice device, Effect effect, List<IRenderable> opaques, List<IRenderable> volumes, ICamera camera)
        {
            // A fixed seed makes the random thickness centers repeat identically every frame.
            XNAHelper.SeedRandom(0);

            int thicknessIndex = 0;

            XNAHelper.ClearRenderTarget(device, this.thicknessBuffer[0]);
            XNAHelper.ClearRenderTarget(device, this.thicknessBuffer[1]);

            foreach (IRenderable target in volumes)
            {
                
                // The camera is set again for every volume because the end of each iteration
                // overwrites matWorld, matView and matViewProj for the screen-space pass.
                camera.SetCamera(effect, "vecEye", "matWorld", "matView", "matViewProj");

                // The center lies 1500 units along Vector3.Forward, plus a random offset scaled by
                // 100.
                Vector3 thicknessCenter = XNAHelper.RandomVector3()*100f + Vector3.Forward * 1500;
                float thickness = 1000;

                // With thickness 1000, this passes 2010.
                effect.Parameters["TotalThickness"].SetValue(thickness * 2.01f);
                effect.Parameters["ThicknessCenter"].SetValue(thicknessCenter);
                effect.Parameters["ThicknessDensity"].SetValue(2.5f);

                Matrix translation = Matrix.CreateTranslation(thicknessCenter);
                effect.Parameters["matWorld"].SetValue(Matrix.CreateScale(1)*translation);


                device.SetRenderTarget(0, this.frontBuffer);
                device.RenderState.CullMode = CullMode.CullClockwiseFace;
                XNAHelper.SetTechnique(effect, "TThickness");
                target.Render(device, effect, null);
                XNAHelper.EndTechnique(effect);

                device.SetRenderTarget(0, this.backBuffer);
                device.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
                XNAHelper.SetTechnique(effect, "TThickness");
                target.Render(device, effect, null);
                XNAHelper.EndTechnique(effect);

                device.SetRenderTarget(0, null);
                device.RenderState.CullMode = CullMode.None;

                // The orthographic height is 2·180/320 = 1.125, which matches fullScreenSquare.
                Matrix proj = Matrix.CreateOrthographic(2, 2*bufferSize.Y/bufferSize.X, -1, 1);
                Matrix view = Matrix.Identity;

                effect.Parameters["matWorld"].SetValue(Matrix.Identity);
                effect.Parameters["matView"].SetValue(view);
                effect.Parameters["matViewProj"].SetValue(view * proj);

                effect.Parameters["BumpMap"].SetValue(this.frontBuffer.GetTexture());
                effect.Parameters["MaskMap"].SetValue(this.backBuffer.GetTexture());

                // The combine reads the other thickness buffer and writes the current one. The
                // first volume writes buffer 0 while reading the cleared buffer 1, and the second
                // writes buffer 1 while reading buffer 0.
                XNAHelper.TextureProcessing(device, effect, fullScreenSquare, thicknessBuffer[thicknessIndex], this.thicknessBuffer[(thicknessIndex + 1) % 2].GetTexture(), "TCombineThickness");
                thicknessIndex = (thicknessIndex + 1) % 2;
            }

            // One more flip points back at the last buffer written. After one volume the index is
            // 1 and returns to 0; with no volumes it ends on the cleared buffer 1.
            thicknessIndex = (thicknessIndex + 1) % 2;
            XNAHelper.TextureProcessing(device, effect, outputScreenSquare, this.outputBuffer, this.thicknessBuffer[thicknessIndex].GetTexture(), "TBlur");

            device.RenderState.CullMode = CullMode.None;
            device.SetRenderTarget(0, null);
        }

        public RenderTarget2D Output
        {
            get
            {
                try
                {
                    return this.outputBuffer;
                }
                catch { };

                return null;
            }
        }

        /// <summary>
        /// Gives the backBuffer texture from the last volume drawn, or null if reading it throws.
        /// </summary>
        public Texture2D DebugTexture
        {
            get
            {
                try
                {

                    return this.backBuffer.GetTexture();

                }
                catch { };

                return null;
            }
        }
    }
}
