// Stand-in for XNA Framework 3.1: ContainmentType and PlaneIntersectionType.
namespace Microsoft.Xna.Framework
{
    public enum ContainmentType
    {
        Disjoint,
        Contains,
        Intersects
    }

    public enum PlaneIntersectionType
    {
        Front,
        Back,
        Intersecting
    }
}
