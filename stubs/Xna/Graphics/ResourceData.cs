// A stand-in for XNA Framework 3.1 graphics (a renderer that draws nothing): the bytes a buffer or texture holds.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>Base of the device's resources; Dispose releases nothing.</summary>
    public abstract class GraphicsResource : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>
    /// Bytes stored by SetData and returned by GetData. It grows as data is written; bytes never
    /// written read back as zero. Safe to use from several threads.
    /// </summary>
    internal sealed class ResourceData
    {
        private byte[] bytes = new byte[0];

        internal void Write<T>(int offsetInBytes, T[] data, int startIndex, int elementCount, int stride) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            if (stride <= 0) stride = size;
            byte[] source = Copy(data, startIndex, elementCount, size, null);
            lock (this)
            {
                int end = offsetInBytes + (elementCount - 1) * stride + size;
                if (elementCount > 0 && end > bytes.Length) Array.Resize(ref bytes, end);
                for (int i = 0; i < elementCount; i++)
                    Buffer.BlockCopy(source, i * size, bytes, offsetInBytes + i * stride, size);
            }
        }

        internal void Read<T>(int offsetInBytes, T[] data, int startIndex, int elementCount, int stride) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            if (stride <= 0) stride = size;
            byte[] target = new byte[elementCount * size];
            lock (this)
            {
                for (int i = 0; i < elementCount; i++)
                {
                    int at = offsetInBytes + i * stride;
                    int available = Math.Min(size, bytes.Length - at);
                    if (available > 0) Buffer.BlockCopy(bytes, at, target, i * size, available);
                }
            }
            Copy(data, startIndex, elementCount, size, target);
        }

        // Copies elements of the array out to a new byte array (from == null) or in from 'from'.
        private static byte[] Copy<T>(T[] data, int startIndex, int elementCount, int size, byte[] from) where T : struct
        {
            byte[] result = from ?? new byte[elementCount * size];
            if (elementCount <= 0) return result;
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                IntPtr at = Marshal.UnsafeAddrOfPinnedArrayElement(data, startIndex);
                if (from == null) Marshal.Copy(at, result, 0, elementCount * size);
                else Marshal.Copy(from, 0, at, elementCount * size);
            }
            finally
            {
                handle.Free();
            }
            return result;
        }
    }
}
