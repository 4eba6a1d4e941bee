/*
 * Implements IGUIControl as a control with a position, a size, three sprites and four state flags:
 * selected, pressed, active and visible. The flags are exposed only through read-only properties,
 * so any change to them has to come from inside the class.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo.GUI
{
    public class GUIControl : IGUIControl
    {
        #region Variables
        private Vector2 position;
        private Vector2 size;

        private Sprite baseSprite;
        private Sprite selectedSprite;
        private Sprite pressedSprite;

        private bool isSelected;
        private bool isPressed;
        private bool isActive;
        private bool isVisible;
        #endregion

        #region Update
        public void Update(float time, RalmeVel input)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        #endregion
        #region Render
        public void Render(GraphicsDevice device, Effect effect)
        {
        }
        #endregion

        #region Properties
        public bool IsActive
        {
            get { return isActive; }
        }

        public bool IsVisible
        {
            get { return isVisible; }
        }

        public bool IsPressed
        {
            get { return isPressed; }
        }

        public bool IsSelected
        {
            get { return isSelected; }
        }
        #endregion
    }

}
