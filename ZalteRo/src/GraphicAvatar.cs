/*
 * Base class for renderable geometry. Every buffer property and VertexCount returns null or zero,
 * and CreateVertexBuffer, SetTextures and GetVertices do nothing until a subclass overrides them.
 * The default Render draws one unit quad at the origin from user-memory vertices. It builds a new
 * vertex declaration on every call, so it needs no buffers to be created first.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    /// <summary>
    /// An avatar is a class containing vertex information for rendering.
    /// </summary>
    public class GraphicAvatar
    {
        public GraphicAvatar()
        {
        }

        public virtual void CreateVertexBuffer(GraphicsDevice device) 
        { 
        }

        /// <summary>
        /// This should be overridden to perform a render operation.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="effect"></param>
        public virtual void Render(GraphicsDevice device, Effect effect) 
        {
            // Six vertices describe two separate triangles, because no index buffer is used and
            // the two shared corners are written twice.
            VertexPositionTexture[] newVertices = new VertexPositionTexture[6];
            Vector3 position = new Vector3(0, 0, 0);
            Vector2 size = new Vector2(1, 1);

                // With position (0,0,0) and size (1,1), the quad spans X 0..1 and Y 0..1 at Z 0,
                // and "bottom" is the +Y side.
                Vector3 topLeft =     new Vector3(position.X,          position.Y,          position.Z);
                Vector3 bottomLeft =  new Vector3(position.X,          position.Y + size.Y, position.Z);
                Vector3 topRight =    new Vector3(position.X + size.X, position.Y,          position.Z);
                Vector3 bottomRight = new Vector3(position.X + size.X, position.Y + size.Y, position.Z);
                // V runs opposite to Y: the Y=0 edge samples V=1 and the Y=1 edge samples V=0,
                // which flips the texture vertically against the geometry.
                Vector2 textureTopLeft =      new Vector2(0.0f, 1.0f);
                Vector2 textureBottomLeft =   new Vector2(0.0f, 0.0f);
                Vector2 textureTopRight =     new Vector2(1.0f, 1.0f);
                Vector2 textureBottomRight =  new Vector2(1.0f, 0.0f);

                // Triangle one is topLeft, bottomLeft, topRight; triangle two is bottomLeft,
                // bottomRight, topRight. Both run in the same winding order, so culling treats
                // them alike.
                newVertices[0] = new VertexPositionTexture(topLeft, textureTopLeft);
                newVertices[1] = new VertexPositionTexture(bottomLeft, textureBottomLeft);
                newVertices[2] = new VertexPositionTexture(topRight, textureTopRight);
                newVertices[3] = new VertexPositionTexture(bottomLeft, textureBottomLeft);
                newVertices[4] = new VertexPositionTexture(bottomRight, textureBottomRight);
                newVertices[5] = new VertexPositionTexture(topRight, textureTopRight);
            // The declaration has to be set before the draw so the device knows the
            // position-plus-texture layout of the array.
            device.VertexDeclaration = new VertexDeclaration(device, VertexPositionTexture.VertexElements);
            // Two is the primitive count: six TriangleList vertices divided by three per triangle.
            device.DrawUserPrimitives(PrimitiveType.TriangleList, newVertices, 0, 2);
        }

        public virtual void SetTextures(Effect effect)
        {
        }

        /// <summary>
        /// The base version adds no vertices and leaves index unchanged.
        /// </summary>
        public virtual void GetVertices(ref Vertex[] vertices, ref int index)
        { 
        }

        /// <summary>
        /// The number of rendered vertices.
        /// </summary>
        public virtual int VertexCount
        {
            // Zero vertices and null buffers tell callers that the base class holds no buffered
            // geometry.
            get { return 0; }
        }

        public virtual VertexBuffer VertexBuffer
        {
            get { return null; }
        }

        public virtual IndexBuffer IndexBuffer
        {
            get { return null; }
        }

        public virtual VertexDeclaration VertexDeclaration
        {
            get { return null; }
        }
    }
}
