// A stand-in for XNA Framework 3.1 graphics (a renderer that draws nothing): textures, render targets, depth buffers.
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    public abstract class Texture : GraphicsResource
    {
    }

    public class Texture2D : Texture
    {
        private readonly ResourceData data = new ResourceData();

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height)
            : this(graphicsDevice, width, height, 1, TextureUsage.None, SurfaceFormat.Color)
        {
        }

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels,
            TextureUsage usage, SurfaceFormat format)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>Stores the elements; GetData returns them (level 0).</summary>
        public void SetData<T>(T[] data) where T : struct
        {
            this.data.Write(0, data, 0, data.Length, 0);
        }

        /// <summary>Fills the array with what SetData stored, and zero elements past it.</summary>
        public void GetData<T>(T[] data) where T : struct
        {
            this.data.Read(0, data, 0, data.Length, 0);
        }
    }

    public class TextureCube : Texture
    {
        internal TextureCube(GraphicsDevice graphicsDevice, int size)
        {
        }
    }

    public class Texture3D : Texture
    {
        internal Texture3D(GraphicsDevice graphicsDevice, int width, int height, int depth)
        {
        }
    }

    // XNA's common base class RenderTarget is left out on purpose: ZalteRo.Obsolete.RenderTarget has the
    // same name, and code that imports both namespaces would find the name ambiguous.
    public class RenderTarget2D : GraphicsResource
    {
        private readonly Texture2D texture;

        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, SurfaceFormat format)
        {
            texture = new Texture2D(graphicsDevice, width, height, numberLevels, TextureUsage.None, format);
        }

        public int Width { get { return texture.Width; } }
        public int Height { get { return texture.Height; } }

        /// <summary>The target's texture: blank, since nothing is drawn.</summary>
        public Texture2D GetTexture()
        {
            return texture;
        }
    }

    public class RenderTargetCube : GraphicsResource
    {
        private readonly TextureCube texture;

        public RenderTargetCube(GraphicsDevice graphicsDevice, int size, int numberLevels, SurfaceFormat format)
        {
            Size = size;
            texture = new TextureCube(graphicsDevice, size);
        }

        internal int Size { get; private set; }

        public TextureCube GetTexture()
        {
            return texture;
        }
    }

    public class DepthStencilBuffer : GraphicsResource
    {
        public DepthStencilBuffer(GraphicsDevice graphicsDevice, int width, int height, DepthFormat format)
        {
        }
    }
}
