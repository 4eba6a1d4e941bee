/*
 * Runs a vertical menu of text rows with optional icons, driven by the summed Y of the left stick
 * and the D-pad. Update moves a clamped selection index and returns that index when A is newly
 * pressed, or -1 otherwise. Render stacks the rows downward from position and draws the highlight
 * under the current row. Add, Remove and Clear keep three parallel lists aligned by index.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;

namespace ZalteRo
{
    public class SelectionList
    {
        public Vector2 position = Vector2.Zero;
        protected GraphicsDevice graphicDevice;
        private Texture fontTexture;

        protected Sprite backgroundSprite;
        protected Sprite selectionSprite;

        private float autoScrollDelayTimer = 0;
        private List<Message> messages = new List<Message>();
        private List<SpriteText> texts = new List<SpriteText>();
        private List<Sprite> images = new List<Sprite>();

        private Boolean IsJoystickRecentered = true;
        /// <summary>
        /// Starts true, so an A button already held when the list appears must be released before a
        /// press counts.
        /// </summary>
        public Boolean IsAPressed = true;

        public float autoScrollDelay = 0.25f;
        public int currentSelection = 0;

        public PlayerIndex Who;

        public SelectionList(GraphicsDevice device, Texture fontTexture, Vector2 position, Texture bkgTexture, Texture selectionTexture)
        {
            this.graphicDevice = device;
            this.fontTexture = fontTexture;
            this.backgroundSprite = new Sprite(this.graphicDevice, bkgTexture);
            this.selectionSprite = new Sprite(this.graphicDevice, selectionTexture);
            this.position = position;
        }

        public int Update(float time, DravaDorPlayers input)
        {
            if (this.autoScrollDelayTimer > 0)
                this.autoScrollDelayTimer -= time;

            // Positive Y moves the selection up, that is, to a lower index.
            if (input.LeftStick.Y + input.DPad.Y > 0.1 && this.IsJoystickRecentered)
            {    
                this.currentSelection--;
                this.IsJoystickRecentered = false;
                this.autoScrollDelayTimer = this.autoScrollDelay;
            }

            if (input.LeftStick.Y + input.DPad.Y < -0.1 && this.IsJoystickRecentered)
            {   
                this.currentSelection++;
                this.IsJoystickRecentered = false;
                this.autoScrollDelayTimer = this.autoScrollDelay;
            }

            // Re-arms stepping when the input is back inside ±0.1 or the delay has run out, so a
            // held stick repeats about every autoScrollDelay seconds. E.g. a delay of 0.25 s at 60
            // updates per second steps again roughly every 16 updates.
            if ((input.LeftStick.Y + input.DPad.Y >= -0.1 && input.LeftStick.Y + input.DPad.Y <= 0.1) || this.autoScrollDelayTimer <= 0)
                this.IsJoystickRecentered = true;


             // With an empty list this clamp gives -1 and the next one lifts it to 0, so pressing
             // A still returns 0.
             if(this.currentSelection >= this.messages.Count)
                this.currentSelection = this.messages.Count-1;
            if (this.currentSelection < 0)
                this.currentSelection = 0;

            if (input.IsAPressed && !this.IsAPressed )
            {
                // Records which controller made the choice.
                this.Who = input.lastInput;
                this.IsAPressed = true;
                return this.currentSelection;
            }

            if (!input.IsAPressed)
            {
                this.IsAPressed = false;
            }

            return -1;
        }

        public void Add(Message newMessage)
        {
            this.messages.Add(newMessage);

            this.texts.Add(new SpriteText(this.graphicDevice, newMessage.text, Vector2.Zero, newMessage.fontSize, 0.5f, newMessage.centerH, true,  this.fontTexture));

            // The icon is a square with fontSize per side, so its height matches the row's text
            // height.
            this.images.Add(new Sprite(this.graphicDevice, newMessage.picture, new Vector2(newMessage.fontSize, newMessage.fontSize)));
        }

        public void Remove(int selection)
        {
            // The index must be valid in all three lists. The selection index is not adjusted
            // here; it is clamped on the next Update.
            this.messages.Remove(this.messages[selection]);
            this.texts.Remove(this.texts[selection]);
            this.images.Remove(this.images[selection]);
        }

        public void Clear()
        {
            this.messages.Clear();
            this.texts.Clear();
            this.images.Clear();
        }

        public void Render(GraphicsDevice device, Effect effect)
        {
            Matrix parentTransform = Matrix.CreateTranslation(this.position.X, this.position.Y, 0);
            effect.Parameters["matWorld"].SetValue(parentTransform);
            if (this.backgroundSprite != null)
                this.backgroundSprite.Render(device, effect);
            effect.Parameters["matWorld"].SetValue(Matrix.Identity);

            float height = 0;
            for (int i = 0; i < this.texts.Count; i++)
            {
                // Each row is placed at height, measured downward from position; e.g. font sizes
                // 20 and 30 put rows 0, 1 and 2 at offsets 0, -20 and -50.
                effect.Parameters["matWorld"].SetValue(parentTransform * Matrix.CreateTranslation(0, height, 0));

                if(i == this.currentSelection)
                    this.selectionSprite.Render(device, effect);

                float iwidth = 0f;
                if(this.images[i].texture != null)
                {
                    this.images[i].Render(device, effect);
                    iwidth = this.images[i].Size.X;
                }

                // Text starts after the icon width, or at the row start when the row has no icon.
                effect.Parameters["matWorld"].SetValue(parentTransform * Matrix.CreateTranslation(iwidth, height, 0));

                this.texts[i].Render(device, effect);
                height -= this.messages[i].fontSize;
            }

            // Resets matWorld so later draws with this effect are not offset by the list's
            // transform.
            effect.Parameters["matWorld"].SetValue(Matrix.Identity);
        }
    }
}
