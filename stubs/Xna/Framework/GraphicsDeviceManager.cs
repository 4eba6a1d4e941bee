// A stand-in for XNA Framework 3.1: the device manager creates a stand-in GraphicsDevice with the
// preferred back-buffer size; the other settings are only kept.
using System;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Graphics
{
    public interface IGraphicsDeviceService
    {
        GraphicsDevice GraphicsDevice { get; }
    }
}

namespace Microsoft.Xna.Framework
{
    public class GraphicsDeviceManager : IGraphicsDeviceService, IDisposable
    {
        public static readonly int DefaultBackBufferWidth = 800;
        public static readonly int DefaultBackBufferHeight = 600;

        private GraphicsDevice device;
        private int deviceWidth, deviceHeight;

        public GraphicsDeviceManager(Game game)
        {
            if (game == null)
                throw new ArgumentNullException("game");
            PreferredBackBufferWidth = DefaultBackBufferWidth;
            PreferredBackBufferHeight = DefaultBackBufferHeight;
            PreferredBackBufferFormat = SurfaceFormat.Color;
            SynchronizeWithVerticalRetrace = true;
            game.Services.AddService(typeof(IGraphicsDeviceService), this);
            game.graphicsDeviceManager = this;
        }

        public GraphicsDevice GraphicsDevice { get { return device; } }

        public int PreferredBackBufferWidth { get; set; }
        public int PreferredBackBufferHeight { get; set; }
        public SurfaceFormat PreferredBackBufferFormat { get; set; }
        public bool IsFullScreen { get; set; }
        public bool SynchronizeWithVerticalRetrace { get; set; }
        public bool PreferMultiSampling { get; set; }

        /// <summary>Creates the device, or creates it again when the preferred size has changed.</summary>
        public void ApplyChanges()
        {
            if (device != null && deviceWidth == PreferredBackBufferWidth && deviceHeight == PreferredBackBufferHeight)
                return;
            DisposeDevice();
            deviceWidth = PreferredBackBufferWidth;
            deviceHeight = PreferredBackBufferHeight;
            // No DeviceCreated or DeviceReset events are raised here, unlike XNA's manager.
            device = new GraphicsDevice(deviceWidth, deviceHeight);
        }

        internal void CreateDevice()
        {
            ApplyChanges();
        }

        private void DisposeDevice()
        {
            IDisposable disposable = device as IDisposable;
            if (disposable != null)
                disposable.Dispose();
            device = null;
        }

        public void Dispose()
        {
            DisposeDevice();
        }
    }
}
