using Microsoft.Xna.Framework.Content;

namespace ZalteRo
{
    /// <summary>
    /// Reads a triangle from the content pipeline
    /// </summary>
    public class TriangleReader : ContentTypeReader<Triangle>
    {
        /// <summary>
        /// Reads the triangle from the content reader
        /// </summary>
        protected override Triangle Read(ContentReader input, Triangle existingInstance)
        {
            // Each stored triangle is read as a new instance; existingInstance is ignored.
            return new Triangle(input);
        }
    }
}
