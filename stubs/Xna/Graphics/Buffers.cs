// A stand-in for XNA Framework 3.1 graphics (a renderer that draws nothing): vertex and index buffers that keep their data.
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    public class VertexBuffer : GraphicsResource
    {
        private readonly ResourceData data = new ResourceData();

        public VertexBuffer(GraphicsDevice graphicsDevice, Type vertexType, int elementCount, BufferUsage usage)
        {
        }

        public void SetData<T>(T[] data) where T : struct
        {
            this.data.Write(0, data, 0, data.Length, 0);
        }

        /// <summary>Stores elementCount elements from data[startIndex] at offsetInBytes, one every vertexStride bytes.</summary>
        public void SetData<T>(int offsetInBytes, T[] data, int startIndex, int elementCount, int vertexStride) where T : struct
        {
            this.data.Write(offsetInBytes, data, startIndex, elementCount, vertexStride);
        }

        public void GetData<T>(T[] data) where T : struct
        {
            this.data.Read(0, data, 0, data.Length, 0);
        }
    }

    public class IndexBuffer : GraphicsResource
    {
        private readonly ResourceData data = new ResourceData();

        public IndexBuffer(GraphicsDevice graphicsDevice, Type indexType, int elementCount, BufferUsage usage)
        {
        }

        public void SetData<T>(T[] data) where T : struct
        {
            this.data.Write(0, data, 0, data.Length, 0);
        }

        public void GetData<T>(T[] data) where T : struct
        {
            this.data.Read(0, data, 0, data.Length, 0);
        }
    }
}
