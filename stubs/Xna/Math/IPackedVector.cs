// Stand-in for XNA Framework 3.1: the packed-vector interfaces that Color implements.
namespace Microsoft.Xna.Framework.Graphics.PackedVector
{
    public interface IPackedVector
    {
        Vector4 ToVector4();
        void PackFromVector4(Vector4 vector);
    }

    public interface IPackedVector<TPacked> : IPackedVector
    {
        TPacked PackedValue { get; set; }
    }
}
