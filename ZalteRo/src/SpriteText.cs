/*
 * Draws text as textured quads, each glyph one cell of a 16 by 16 grid in a single font texture.
 * Setting Text to a different value runs Update. Update breaks lines longer than maxLineLength by
 * inserting newlines into the stored text, works out the centering offsets, and writes six
 * vertices for each visible character into a new vertex buffer on graphicDevice. Render binds that
 * buffer, sets the font as the effect's ColorMap and draws it. Changes to position, size, spacing
 * or centering show only after Update runs again. TextureList is a typed wrapper over an ArrayList
 * of textures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;



namespace ZalteRo
{
    public class SpriteText
    {
        public bool isCenteredH;
        public bool isCenteredV;

        private string text = "";
        public Vector2 position = new Vector2();
        public float size = 1f;
        public float spacing = 0.5f;
        /// <summary>
        /// Number of glyphs drawn, with newlines left out; Render draws two triangles for each.
        /// </summary>
        private int textLength;

        public Texture font;
        public int maxLineLength = 1024; //wrap text after this many chars

        public SpriteText(GraphicsDevice device, string text, Vector2 pos,
            float size, float spacing, bool centerH, bool centerV,
            Texture fontTexture)
        {
            position = pos;
            // Must be set before Text, because Update creates the vertex buffer on this device.
            graphicDevice = device;
            this.size = size;
            this.font = fontTexture;
            isCenteredH = centerH;
            isCenteredV = centerV;
            // The buffer is built here, so size, spacing, font and centering must be set before
            // this line.
            this.spacing = spacing;
            // The text field starts as "", so an empty string here skips Update and VBO stays
            // null, which makes Render draw nothing.
            Text = text;
            VBODeclaration = new VertexDeclaration(device, VertexPositionTexture.VertexElements);
        }
       
        public void Update()
        {
            //insert a line break wherever a line grows longer than the maximum
            if (text == "" || text == null) { VBO = null; return; }
            // lineCheck counts every newline, both original and inserted; totCount is the length
            // of the current line.
            int lineCheck = 0;
            int totCount = 0;
            
            // text.Length is read again on each pass, so the loop covers inserted newlines. With
            // maxLineLength 3, "abcde" becomes "abc\nde": at 'd' totCount reaches 4, a newline
            // goes before it, and 'd' starts the next line.
            for (int index = 0; index < text.Length; index++)
            {
                totCount++;

                if (text[index] == '\n')
                {
                    lineCheck++;
                    totCount = 0;
                }
                if (totCount > maxLineLength)
                {
                    // This rewrites the stored text itself, so the Text getter afterwards returns
                    // the wrapped string.
                    text = text.Insert(index, "\n");
                    lineCheck++;
                    totCount = 0;
                }
            }

            textLength = text.Length - lineCheck;
            VertexPositionTexture[] textArray = new VertexPositionTexture[textLength * 6];

            // Characters advance by spacing * size horizontally and lines step down by size.
            Vector2 offset = new Vector2(this.spacing, 1);
            Vector2 center = new Vector2(this.size * 0.5f * offset.X, -this.size * 0.5f);

            // Shifts the first line left by half its width. For "abc" at size 1 and spacing 0.5,
            // center.X is -0.5, so the glyphs sit at -0.5, 0 and 0.5 around position.X.
            if (isCenteredH && lineCheck == 0) { center.X = -((float)(text.Length - 1) * 0.5f * size * offset.X); }
            else if (isCenteredH) { center.X = -((float)(text.IndexOf("\n") - 1) * 0.5f * size * offset.X); }
            // With two newlines at size 1, center.Y is 1, so the three lines sit at +1, 0 and -1
            // around position.Y. Without vertical centering it stays at -size/2.
            if (isCenteredV) { center.Y = (float)(lineCheck) * 0.5f * size * offset.Y; }

            int lineNumber = 0;
            float x = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    lineNumber++;
                    x = 0;
                    
                    if (isCenteredH) {
                        // This is the length of the line after this newline. When there is no
                        // further newline, IndexOf returns -1, count goes negative, and the rest
                        // of the string is used instead.
                        int count = (text.IndexOf('\n', i + 1) - 1) - i;
                        if (count < 0)
                        {
                            count = text.Length - i - 1;
                        }
                        center.X = -((float)(count - 1) * 0.5f * size * offset.X);
                    }
                }
                else
                {
                    CreateLetter(this.text[i], i - lineNumber, this.position.X + x * size * offset.X + center.X, this.position.Y + -lineNumber * size * offset.Y + center.Y, ref textArray);
                    x += 1;
                }
            }

            // A new buffer replaces the old one on every Update.
            VBO = new VertexBuffer(graphicDevice, typeof(VertexPositionTexture), textLength * 6, BufferUsage.WriteOnly);
            VBO.SetData(textArray);
        }

        
        /// <summary>
        /// Fills slots currentIndex*6 to currentIndex*6+5 with two triangles that share the
        /// lowerLeft–upperRight diagonal of a size by size square centered on (px, py).
        /// </summary>
        private void CreateLetter(char letter, int currentIndex, float px, float py, ref VertexPositionTexture[] textArray)
        {
            Vector3 upperLeft = new Vector3(px - size * 0.5f, py - size * 0.5f, 0);
            Vector3 lowerLeft = new Vector3(px - size * 0.5f, py + size * 0.5f, 0);
            Vector3 upperRight = new Vector3(px + size * 0.5f, py - size * 0.5f, 0);
            Vector3 lowerRight = new Vector3(px + size * 0.5f, py + size * 0.5f, 0);
            


            // The character code picks the atlas cell: column code % 16, row code / 16. For 'A'
            // (65) that is column 1, row 4, which scales to UV (0.0625, 0.25).
            Vector2 charBlock = new Vector2( letter % 16, letter / 16);
            Vector2 scale = new Vector2(1 / 16f, 1 / 16f);
            charBlock *= scale;

            Vector2 texLL = new Vector2(charBlock.X, charBlock.Y + scale.Y);
            Vector2 texUL = new Vector2(charBlock.X, charBlock.Y);
            Vector2 texLR = new Vector2(charBlock.X + scale.X, charBlock.Y + scale.Y);
            Vector2 texUR = new Vector2(charBlock.X + scale.X, charBlock.Y);

            // The vertex with the smaller y gets the larger v, which flips the cell vertically.
            // Texture v grows downward while world y grows upward here.
            textArray[currentIndex * 6 + 2] = new VertexPositionTexture(upperLeft, texLL);
            textArray[currentIndex * 6 + 1] = new VertexPositionTexture(lowerLeft, texUL);
            textArray[currentIndex * 6 + 0] = new VertexPositionTexture(upperRight, texLR);
            textArray[currentIndex * 6 + 5] = new VertexPositionTexture(lowerLeft, texUL);
            textArray[currentIndex*6+4] = new VertexPositionTexture(lowerRight, texUR);
            textArray[currentIndex * 6 + 3] = new VertexPositionTexture(upperRight, texLR);
        }

        private void SetTextures(Effect effect)
        {
            // Without an effect or font the effect keeps whatever ColorMap it already had.
            // CommitChanges pushes the new value to an effect pass that is already in progress.
            if (effect != null && font != null)
            {
                effect.Parameters["ColorMap"].SetValue(font);
                effect.CommitChanges();
            }
        }

        public void Render(GraphicsDevice device, Effect effect)
        {
            // A null VBO means the text is empty.
            if(device == null || VBO==null) {return;}
            SetTextures(effect);
            device.Vertices[0].SetSource(this.VBO, 0, VertexPositionTexture.SizeInBytes);
            device.VertexDeclaration = VBODeclaration;
            device.DrawPrimitives(PrimitiveType.TriangleList, 0, 2 * textLength);
            
        }


        public string Text
        {
            get { return text; }
            // string.Equals handles null on either side, and assigning the same text does not
            // rebuild the buffer.
            set { if(!string.Equals(text, value)){text = value; Update(); } }
        }

        public float MaxWidthInPixels
        {
            // Assumes each character is half of size wide. For example, a maxLineLength of 1024 at
            // a size of 1 gives 512.
            get { return (float)maxLineLength * size * 0.5f; }
            // This is the inverse of the getter: 256 at size 1 gives a maxLineLength of 512,
            // truncated to an integer. The new limit takes effect only at the next Update.
            set { maxLineLength = (int)(2.0f * value / size); }
        }

        protected VertexDeclaration VBODeclaration;
        private VertexBuffer VBO;
        public GraphicsDevice graphicDevice;
        
    }

    /// <summary>
    /// Same pattern as CollisionEventList: an ArrayList behind ICollection&lt;Texture&gt;, with a
    /// cast on every read.
    /// </summary>
    public class TextureList : ICollection<Texture>
    {
        private ArrayList textureArray = new ArrayList();

        public void Add(Texture texture)
        {
            textureArray.Add(texture);
        }

        public void Insert(int index, Texture texture)
        {
            textureArray.Insert(index, texture);
        }

        public void Clear()
        {
            textureArray.Clear();
        }

        public bool Contains(Texture texture)
        {
            return textureArray.Contains(texture);
        }

        public void CopyTo(Texture[] array, int arrayIndex)
        {
            textureArray.CopyTo(array, arrayIndex);
        }


        public int Count
        {
            get { return textureArray.Count; }
        }

        public bool IsReadOnly
        {
            get { return textureArray.IsReadOnly; }
        }

        public bool Remove(Texture texture)
        {
            textureArray.Remove(texture);
            return true;
        }

        public IEnumerator<Texture> GetEnumerator()
        {
            foreach (Texture texture in textureArray)
            {
                yield return texture;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return textureArray.GetEnumerator();
        }

        public Texture this[int index]
        {
            // Returns null when the list is empty. On a non-empty list, an index out of range
            // throws.
            get { if (textureArray.Count == 0) { return null; } return (Texture)textureArray[index]; }
        }

        /// <summary>
        /// Adds to the given list in place and returns it, so list += texture changes the existing
        /// list.
        /// </summary>
        public static TextureList operator +(TextureList list, Texture texture)
        {
            list.Add(texture);
            return list;
        }

        public static TextureList operator -(TextureList list, Texture texture)
        {
            list.Remove(texture);
            return list;
        }
    }
}
