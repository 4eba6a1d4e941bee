// A stand-in for XNA Framework 3.1 graphics (a renderer that draws nothing): the device keeps the state it is given.
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    public class GraphicsDevice
    {
        private readonly GraphicsResource[] renderTargets = new GraphicsResource[4];
        private Viewport viewport;

        /// <summary>Creates a device whose back buffer (and default viewport and depth buffer) has the given size.</summary>
        public GraphicsDevice(int backBufferWidth, int backBufferHeight)
        {
            PresentationParameters = new PresentationParameters
            {
                BackBufferWidth = backBufferWidth,
                BackBufferHeight = backBufferHeight,
                BackBufferFormat = SurfaceFormat.Color
            };
            RenderState = new RenderState();
            Vertices = new VertexStreamCollection();
            DepthStencilBuffer = new DepthStencilBuffer(this, backBufferWidth, backBufferHeight, DepthFormat.Depth24);
            viewport = new Viewport { Width = backBufferWidth, Height = backBufferHeight };
        }

        public PresentationParameters PresentationParameters { get; private set; }
        public RenderState RenderState { get; private set; }
        public VertexStreamCollection Vertices { get; private set; }
        public VertexDeclaration VertexDeclaration { get; set; }
        public IndexBuffer Indices { get; set; }
        public DepthStencilBuffer DepthStencilBuffer { get; set; }

        /// <summary>The back buffer's size, or that of the render target set at index 0.</summary>
        public Viewport Viewport { get { return viewport; } }

        public void SetRenderTarget(int renderTargetIndex, RenderTarget2D renderTarget)
        {
            SetTarget(renderTargetIndex, renderTarget, renderTarget != null ? renderTarget.Width : 0,
                renderTarget != null ? renderTarget.Height : 0);
        }

        public void SetRenderTarget(int renderTargetIndex, RenderTargetCube renderTarget, CubeMapFace faceType)
        {
            SetTarget(renderTargetIndex, renderTarget, renderTarget != null ? renderTarget.Size : 0,
                renderTarget != null ? renderTarget.Size : 0);
        }

        /// <summary>
        /// What SetRenderTarget set at the index (null for the back buffer). XNA returns its RenderTarget
        /// base class, left out here; callers cast the result to RenderTarget2D.
        /// </summary>
        public GraphicsResource GetRenderTarget(int renderTargetIndex)
        {
            return renderTargets[renderTargetIndex];
        }

        // Setting a target at index 0 sizes the viewport to it; null restores the back buffer's size.
        private void SetTarget(int index, GraphicsResource target, int width, int height)
        {
            renderTargets[index] = target;
            if (index == 0)
            {
                viewport.Width = target != null ? width : PresentationParameters.BackBufferWidth;
                viewport.Height = target != null ? height : PresentationParameters.BackBufferHeight;
            }
        }

        public void Clear(ClearOptions options, Color color, float depth, int stencil) { }
        public void Clear(ClearOptions options, Vector4 color, float depth, int stencil) { }
        public void Present() { }
        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount) { }
        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex,
            int numVertices, int startIndex, int primitiveCount) { }
        public void DrawUserPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset,
            int primitiveCount) where T : struct { }
    }

    public class PresentationParameters
    {
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public SurfaceFormat BackBufferFormat { get; set; }
    }

    public struct Viewport
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    /// <summary>Render states, kept as set; the defaults are XNA's.</summary>
    public class RenderState
    {
        internal RenderState()
        {
            CullMode = CullMode.CullCounterClockwiseFace;
            DepthBufferEnable = true;
        }

        public CullMode CullMode { get; set; }
        public bool DepthBufferEnable { get; set; }
    }

    public class VertexStreamCollection
    {
        private readonly VertexStream[] streams = new VertexStream[16];

        internal VertexStreamCollection()
        {
            for (int i = 0; i < streams.Length; i++) streams[i] = new VertexStream();
        }

        public VertexStream this[int index] { get { return streams[index]; } }
    }

    public class VertexStream
    {
        internal VertexStream() { }

        public VertexBuffer VertexBuffer { get; private set; }
        public int OffsetInBytes { get; private set; }
        public int VertexStride { get; private set; }

        public void SetSource(VertexBuffer vb, int offsetInBytes, int vertexStride)
        {
            VertexBuffer = vb;
            OffsetInBytes = offsetInBytes;
            VertexStride = vertexStride;
        }
    }
}
