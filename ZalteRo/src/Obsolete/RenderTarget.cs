using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo.Obsolete
{
    /// <summary>
    /// Post-Processing class.
    /// </summary>
    public class RenderTarget
    {
        // The render target to which we can switch while drawing a post-processed scene.
        private RenderTarget2D renderTarget;
        private RenderTarget2D oldTarget;

        private bool useRealRenderTargets = true;

        public RenderTarget(GraphicsDevice device, int w, int h, SurfaceFormat format)
        {
            Init(device, w, h, format);
        }

        /// <summary>
        /// Load your graphics content.
        /// </summary>
        public void Init(GraphicsDevice device, int w, int h, SurfaceFormat format)
        {
            // With no device no surface is created, and Width, Height and Texture will then throw.
            if (device == null)
                return;

            //create our render targets.
            renderTarget = new RenderTarget2D(device, w, h, 1, format);
        }

        /// <summary>
        /// De-init.
        /// </summary>
        public void DeInit()
        {
            // This throws if Init never created a surface.
            renderTarget.Dispose();
        }

        /// <summary>
        /// Switch the device to this render target, remembering the previous one.
        /// </summary>
        public void Set(GraphicsDevice device, int level)
        {
            if (device == null)
                return;

            oldTarget = null;
            // The current target is saved first so Reset can put it back; only one level is
            // remembered, so Set calls must not nest.
            oldTarget = (RenderTarget2D)device.GetRenderTarget(level);

            // When real render targets are turned off the device is left alone, but the previous
            // target is still recorded.
            if (useRealRenderTargets)
                device.SetRenderTarget(level, renderTarget);
        }

        public void Set(GraphicsDevice device)
        {
            Set(device, 0);
        }

        public void Reset(GraphicsDevice device, int level)
        {
            if (device == null)
                return;

            if (useRealRenderTargets)
                device.SetRenderTarget(level, oldTarget);
        }

        public void Reset(GraphicsDevice device)
        {
            Reset(device, 0);
        }

        public int Width
        {
            get { return renderTarget.Width; }
        }

        public int Height
        {
            get { return renderTarget.Height; }
        }

        public Texture2D Texture
        {
            // The texture is fetched on each read, so read it only after Reset has switched the
            // device off this surface.
            get { return renderTarget.GetTexture(); }
        }

        /// <summary>
        /// Use real render targets.
        /// </summary>
        public bool UseTrueRenderTargets
        {
            get { return useRealRenderTargets; }
            set { useRealRenderTargets = value; }
        }

        /// <summary>
        /// Make a memory copy of the current texture in scratch memory for use with shaders.
        /// </summary>
        public bool UseMemoryCopy
        {
            // This is just the negation of UseTrueRenderTargets; the two share one field.
            get { return !useRealRenderTargets; }
            set { useRealRenderTargets = !value; }
        }
    }
}
