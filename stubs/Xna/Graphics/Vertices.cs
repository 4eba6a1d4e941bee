// A stand-in for XNA Framework 3.1 graphics (a renderer that draws nothing): vertex elements, declarations and vertex types.
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    public struct VertexElement
    {
        public VertexElement(short stream, short offset, VertexElementFormat elementFormat,
            VertexElementMethod elementMethod, VertexElementUsage elementUsage, byte usageIndex)
        {
            Stream = stream;
            Offset = offset;
            VertexElementFormat = elementFormat;
            VertexElementMethod = elementMethod;
            VertexElementUsage = elementUsage;
            UsageIndex = usageIndex;
        }

        /// <summary>
        /// These properties are read-only here, while XNA lets each one be set after construction.
        /// </summary>
        public short Stream { get; }
        public short Offset { get; }
        public VertexElementFormat VertexElementFormat { get; }
        public VertexElementMethod VertexElementMethod { get; }
        public VertexElementUsage VertexElementUsage { get; }
        public byte UsageIndex { get; }
    }

    public class VertexDeclaration : GraphicsResource
    {
        private readonly VertexElement[] elements;

        public VertexDeclaration(GraphicsDevice graphicsDevice, VertexElement[] elements)
        {
            this.elements = (VertexElement[])elements.Clone();
        }

        public int GetVertexStrideSize(int stream)
        {
            return GetVertexStrideSize(elements, stream);
        }

        /// <summary>The sum of the sizes of the formats of the stream's elements.</summary>
        public static int GetVertexStrideSize(VertexElement[] elements, int stream)
        {
            int size = 0;
            foreach (VertexElement element in elements)
                if (element.Stream == stream)
                    size += FormatSize(element.VertexElementFormat);
            return size;
        }

        private static int FormatSize(VertexElementFormat format)
        {
            switch (format)
            {
                case VertexElementFormat.Vector2: return 8;
                case VertexElementFormat.Vector3: return 12;
                case VertexElementFormat.Vector4: return 16;
                case VertexElementFormat.Short4: return 8;
                case VertexElementFormat.HalfVector4: return 8;
                default: return 4; // Single, Color, Byte4, Short2, HalfVector2
            }
        }
    }

    public struct VertexPositionTexture
    {
        public Vector3 Position;
        public Vector2 TextureCoordinate;

        public static readonly VertexElement[] VertexElements =
        {
            new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
            new VertexElement(0, 12, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0)
        };

        public VertexPositionTexture(Vector3 position, Vector2 textureCoordinate)
        {
            Position = position;
            TextureCoordinate = textureCoordinate;
        }

        public static int SizeInBytes { get { return 20; } }
    }

    /// <summary>
    /// Unlike XNA's, this type has no constructor and no SizeInBytes, so its size comes from
    /// GetVertexStrideSize, which gives 12 for the Vector3 plus 4 for the Color, 16 in all, as in
    /// XNA.
    /// </summary>
    public struct VertexPositionColor
    {
        public Vector3 Position;
        public Color Color;

        public static readonly VertexElement[] VertexElements =
        {
            new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
            new VertexElement(0, 12, VertexElementFormat.Color, VertexElementMethod.Default, VertexElementUsage.Color, 0)
        };
    }
}
