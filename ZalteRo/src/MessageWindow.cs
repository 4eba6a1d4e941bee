/*
 * Shows queued messages one at a time in a framed box, with an optional picture box to its left.
 * Update takes the next message from the queue either when the current message's display time runs
 * out or, when WaitingOnButton is set, when the A button goes from up to down. ChangeMessage sets
 * up the shared SpriteText and the picture for the new message. Render draws only while timeLeft
 * is positive.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    public class MessageWindow
    {
        //current message
        protected SpriteText currentMessage = null;

        //time left for the message, in seconds.
        protected float timeLeft;

        protected Vector2 messageBoxPosition = new Vector2();

        protected Vector2 pictureBoxPosition = new Vector2();

        //for displaying the message.
        protected Sprite messageBoxBkg = null;

        //the frame of the window.
        protected Sprite messageBoxFrame = null;

        //this is the box the picture sits in's background. this is different then the pictureBox below.
        protected Sprite pictureFrameBkg = null;

        //the frame the picture sits in.
        protected Sprite pictureFrame = null;

        //the picture.
        protected Sprite pictureBox = null;

        //for drawing the message boxes.
        protected GraphicsDevice graphicDevice = null;

        //list of strings for messages.
        protected Queue<Message> messageQueue = new Queue<Message>();

        //tell us we should not advance untill the player pressed A.
        public bool WaitingOnButton = false;

        /// <summary>
        /// Tracks the button state from the previous update; because it starts true, a button
        /// already held down does not advance the first message.
        /// </summary>
        public bool IsAPressed = true;
        public string renderTechnique = "TBlendAndBlur";

        public MessageWindow(GraphicsDevice device, Texture fontTexture,
            Vector2 messageBoxPosition,
            Texture messageBoxBkgTexture, Texture messageBoxFrameTexture,
            Texture pictureFrameBkgTexture, Texture pictureFrameTexture)
        {
            this.graphicDevice = device;
            this.messageBoxPosition = messageBoxPosition;

            messageBoxBkg = new Sprite(device, messageBoxBkgTexture);
            messageBoxFrame = new Sprite(device, messageBoxFrameTexture);
            pictureFrame = new Sprite(device, pictureFrameTexture);
            pictureFrameBkg = new Sprite(device, pictureFrameBkgTexture);
            // Replaced or cleared by every ChangeMessage.
            pictureBox = new Sprite(device, pictureFrameTexture);

            // Places the picture box left of the message box: centre minus half the frame width
            // minus half the picture frame width. With X 600, frame 400 and picture frame 100,
            // this gives 350.
            pictureBoxPosition.X = messageBoxPosition.X - messageBoxFrame.Size.X * .5f - pictureFrame.Size.X * .5f;
            pictureBoxPosition.Y = messageBoxPosition.Y;

            currentMessage = new SpriteText(device,
                                            "No Message",
                                            new Vector2(),
                                            16,
                                            0.5f,
                                            true, true, fontTexture);
            // Leaves a 5% margin on each side, so a 400-wide frame allows 360 pixels of text.
            currentMessage.MaxWidthInPixels = messageBoxFrame.Size.X - (2 * messageBoxFrame.Size.X * .05f);
        }

        //return true if a new message was displayed from the queue.
        public bool Update(float time, RalmeVel input)
        {
            // Timed mode. In button mode timeLeft does not count down, so the message stays on
            // screen while waiting.
            if (!WaitingOnButton)
            {
                if (timeLeft > 0)
                {
                    timeLeft -= time;
                }

                // The next message is taken only once the current one's time is used up.
                if (timeLeft <= 0 && messageQueue.Count > 0)
                {
                    if (messageQueue.Count > 0)
                    {
                        ChangeMessage(messageQueue.Dequeue());
                    }
                    return true;
                }
            }
            else
            {

                // Advances only on the up-to-down edge; a press with an empty queue still latches
                // until the button is released.
                if (input.IsAPressed && !IsAPressed)
                {
                    IsAPressed = true;
                    if (messageQueue.Count > 0)
                    {
                        ChangeMessage(messageQueue.Dequeue());
                        return true;
                    }
                }
                else if (!input.IsAPressed)
                {
                    IsAPressed = false;
                }
            }

            return false;
        }

        public void ChangeMessage(Message newMessage)
        {
            // A displayTime of zero or less means Render draws nothing for this message.
            timeLeft = newMessage.displayTime;

            //setup our sprite text
            currentMessage.size = newMessage.fontSize;
            currentMessage.MaxWidthInPixels = messageBoxFrame.Size.X - (2 * messageBoxFrame.Size.X * .05f);
            currentMessage.isCenteredH = newMessage.centerH;
            currentMessage.isCenteredV = newMessage.centerV;
            currentMessage.position.X = messageBoxPosition.X;
            currentMessage.position.Y = messageBoxPosition.Y;

            //If message is not supposed to be centered horizontally, move it to be in the message box
            if (!newMessage.centerH)
            {
                // Left-aligned text starts at the frame's left edge.
                currentMessage.position.X = messageBoxPosition.X - messageBoxFrame.Size.X * .5f;
            }

            if (!newMessage.centerV)
            {
                currentMessage.position.Y = messageBoxPosition.Y + messageBoxFrame.Size.Y*.5f;
            }
 
            // Clearing first keeps a previous message's picture from carrying over.
            pictureBox = null;

            if (newMessage.picture != null)
            {
                pictureBox = new Sprite(this.graphicDevice, newMessage.picture);
            }

            currentMessage.Text = newMessage.text;
        }

        public void AddMessage(Message newMessage)
        {
            messageQueue.Enqueue(newMessage);
        }

        public void Clear()
        {
            // Leaves pictureBox as it was; with timeLeft at 0, Render draws nothing anyway.
            messageQueue.Clear();
            currentMessage.Text = "";
            timeLeft = 0;
        }

        public void Render(GraphicsDevice device, Effect effect)
        {

            if (timeLeft <= 0)
            {
                //no message to draw.
                return;
            }

            Matrix worldTransformation = Matrix.CreateTranslation(
                                                    messageBoxPosition.X,
                                                    messageBoxPosition.Y, 0);

            effect.Parameters["matWorld"].SetValue(worldTransformation);

            // Order sets layering: background, text, frame, then picture background, picture and
            // picture frame.
            messageBoxBkg.Render(device, effect);

            // The text uses its own position, so it is drawn with the identity world matrix.
            effect.Parameters["matWorld"].SetValue(Matrix.Identity);

            currentMessage.Render(device, effect);

            effect.Parameters["matWorld"].SetValue(worldTransformation);

            messageBoxFrame.Render(device, effect);

            if (pictureBox != null)
            {
                worldTransformation = Matrix.CreateTranslation(
                                                    pictureBoxPosition.X,
                                                    pictureBoxPosition.Y, 0);

                effect.Parameters["matWorld"].SetValue(worldTransformation);

                pictureFrameBkg.Render(device, effect);

                pictureBox.Render(device, effect);

                pictureFrame.Render(device, effect);

            }

            //restore
            effect.Parameters["matWorld"].SetValue(Matrix.Identity);

        }
    }
}
