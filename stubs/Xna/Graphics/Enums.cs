// A stand-in for XNA Framework 3.1 graphics (a renderer that draws nothing): the enumerations the game uses.
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Each enumeration holds only the members the game uses; XNA's have more, such as
    /// ClearOptions.Stencil.
    /// </summary>
    public enum SurfaceFormat { Color, Single, Vector4 }

    public enum DepthFormat { Depth24 }

    public enum TextureUsage { None, Linear }

    public enum BufferUsage { WriteOnly }

    public enum SaveStateMode { None, SaveState }

    public enum CullMode { None = 1, CullClockwiseFace = 2, CullCounterClockwiseFace = 3 }

    [Flags]
    public enum ClearOptions { Target = 1, DepthBuffer = 2 }

    public enum PrimitiveType { LineList = 2, TriangleList = 4 }

    public enum CubeMapFace { PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }

    public enum VertexElementFormat
    {
        Single = 0, Vector2 = 1, Vector3 = 2, Vector4 = 3, Color = 4, Byte4 = 5, Short2 = 6, Short4 = 7,
        HalfVector2 = 15, HalfVector4 = 16
    }

    public enum VertexElementMethod { Default = 0 }

    public enum VertexElementUsage
    {
        Position = 0, BlendWeight = 1, BlendIndices = 2, Normal = 3, TextureCoordinate = 5, Tangent = 6,
        Binormal = 7, Color = 10
    }
}
