/*
 * Draws a textured quad held as a six-vertex TriangleList, built once in the constructor together
 * with its vertex declaration. Render binds the texture to the effect's ColorMap parameter when
 * both an effect and a texture are present, then draws the two triangles straight from the array.
 * Only the texture can change after construction; the positions are fixed.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    public class FullScreenSquare : GraphicAvatar
    {
        #region Member Variables

        public Texture texture;
        private VertexDeclaration vertexDeclaration;
        private VertexPositionTexture[] nonIndexedPlane = new VertexPositionTexture[6];

        #endregion

        #region Constructors

        public FullScreenSquare( GraphicsDevice device, Texture texture, Vector3 position, Vector2 size )
        {
            this.texture = texture;

            // The corner named topRight is offset along Y by size.Y and bottomLeft along X by
            // size.X; the UVs give u = 1 on the +X side and v = 0 on the +Y side.
            Vector3 topLeft = new Vector3( position.X, position.Y, position.Z );
            Vector3 topRight = new Vector3( position.X, position.Y + size.Y, position.Z );
            Vector3 bottomLeft = new Vector3( position.X + size.X, position.Y, position.Z );
            Vector3 bottomRight = new Vector3( position.X + size.X, position.Y + size.Y, position.Z );

            Vector2 TLuv = new Vector2( 0f, 1f );
            Vector2 TRuv = new Vector2( 0f, 0f );
            Vector2 BLuv = new Vector2( 1f, 1f );
            Vector2 BRuv = new Vector2( 1f, 0f );

            // Create a TriangleList
            // (3 vertices per triangle * 2 triangles per square = 6)
            nonIndexedPlane[2] = new VertexPositionTexture( topLeft, TLuv );
            // Slots are filled from the end, so the first triangle runs bottomLeft, topRight,
            // topLeft and the second runs bottomLeft, bottomRight, topRight; this order fixes the
            // winding the device culls by.
            nonIndexedPlane[1] = new VertexPositionTexture( topRight, TRuv );
            nonIndexedPlane[0] = new VertexPositionTexture( bottomLeft, BLuv );
            nonIndexedPlane[5] = new VertexPositionTexture( topRight, TRuv );
            nonIndexedPlane[4] = new VertexPositionTexture( bottomRight, BRuv );
            nonIndexedPlane[3] = new VertexPositionTexture( bottomLeft, BLuv );
            vertexDeclaration = new VertexDeclaration( device, VertexPositionTexture.VertexElements );
        }

        #endregion

        #region Methods

        public override void Render( GraphicsDevice device, Effect effect )
        {
            if ( device == null )
                return;

            // With a null effect or texture the parameter is left alone, but the quad is still
            // drawn with whatever state is bound; CommitChanges pushes the new texture to the
            // device before the draw.
            if ( effect != null && texture != null )
            {
                effect.Parameters["ColorMap"].SetValue( texture );
                effect.CommitChanges();
            }

            device.VertexDeclaration = vertexDeclaration;
            device.DrawUserPrimitives<VertexPositionTexture>( PrimitiveType.TriangleList, nonIndexedPlane, 0, 2 );
        }

        #endregion
    }
}
