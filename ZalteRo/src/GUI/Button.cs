/*
 * Draws a sprite-based button at a screen position. Render puts the position into the effect's
 * "matWorld" parameter as a translation. It then draws the face sprite, or the pressed sprite when
 * the button is pressed, and lays the selection sprite over it when the button is selected. At the
 * end it sets "matWorld" back to identity, so the effect passed in must expose that parameter.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace ZalteRo.GUI
{
    public class Button
    {
        /// <summary>
        /// With no size given, each sprite keeps the size Sprite picks for its texture, and the
        /// button's size is copied from the face sprite.
        /// </summary>
        public Button(GraphicsDevice device, Microsoft.Xna.Framework.Graphics.Texture face, Microsoft.Xna.Framework.Graphics.Texture selection, Microsoft.Xna.Framework.Graphics.Texture pressed, Vector2 position)
        {
            buttonFace = new Sprite(device, face);
            buttonSelected = new Sprite(device, selection);
            buttonPressed = new Sprite(device, pressed);
            this.position = position;
            this.size = buttonFace.Size;
        }

        /// <summary>
        /// All three sprites are built at the same given size, so they cover the same area when
        /// drawn under one translation.
        /// </summary>
        public Button(GraphicsDevice device, Microsoft.Xna.Framework.Graphics.Texture face, Microsoft.Xna.Framework.Graphics.Texture selection, Microsoft.Xna.Framework.Graphics.Texture pressed, Vector2 position, Vector2 size)
        {
            buttonFace = new Sprite(device, face, size);
            buttonSelected = new Sprite(device, selection, size);
            buttonPressed = new Sprite(device, pressed, size);
            this.position = position;
            this.size = size;
        }

        public void Update(float time, RalmeVel input)
        {

        }

        public void Render(GraphicsDevice device, Effect effect)
        {
            // Only X and Y are moved; Z stays 0, so the button stays in the plane the sprites are
            // drawn in.
            Matrix translation = Matrix.CreateTranslation(position.X, position.Y, 0);

            effect.Parameters["matWorld"].SetValue(translation);

            // The pressed sprite replaces the face rather than being drawn on top of it, so only
            // one of the two is drawn per call.
            if (!isPressed)
            {
                if (buttonFace != null)
                    buttonFace.Render(device, effect);
            }
            else
            {
                if (buttonPressed != null)
                    buttonPressed.Render(device, effect);
            }

            // The selection sprite is drawn last, so it lands over whichever base sprite was just
            // drawn.
            if (isSelected)
                if (buttonSelected != null)
                    buttonSelected.Render(device, effect);


            // Resetting to identity keeps later draws with the same effect from inheriting this
            // button's offset.
            effect.Parameters["matWorld"].SetValue(Matrix.Identity);
        }

        /// The image to display on the button.
        private Sprite buttonFace;
        private Sprite buttonSelected;
        private Sprite buttonPressed;

        /// The default location and size of the button.
        private Vector2 position;
        private Vector2 size;

        /// The amount of rotation for the button image(s) when they are not stationary.
        private float rotationFace;
        private float rotationSelection;
        private float rotationRate = 0;

        /// Booleans to control the rotation of the object.
        private bool rotateFace = false;
        private bool rotateSelection = false;

        /// <summary>
        /// These two flags alone choose which sprites Render draws.
        /// </summary>
        private bool isSelected;
        private bool isPressed;

    }
}
