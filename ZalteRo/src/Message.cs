using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    /// <summary>
    /// Message structure to be sent to a MessageSystem
    /// </summary>
    public struct Message
    {
        /// <summary>
        /// Text of the message
        /// </summary>
        public string text;
        /// <summary>
        /// Size of the font
        /// </summary>
        public float fontSize;
        /// <summary>
        /// Time of the message
        /// </summary>
        public float displayTime;
        /// <summary>
        /// Picture to be shown on the left of the message
        /// </summary>
        public Texture picture;
        /// <summary>
        /// Does the message center horizontaly
        /// </summary>
        public bool centerH;
        /// <summary>
        /// Does the message center verticaly
        /// </summary>
        public bool centerV;
        /// <summary>
        /// Constructor for a simple message
        /// </summary>
        /// <param name="text">Display text</param>
        /// <param name="fontSize">Size of the font</param>
        public Message(string text, float fontSize)
        {
            // A struct constructor must assign every field. Messages without a time default to a
            // display time of 3.
            this.text = text;
            this.displayTime = 3;
            this.fontSize = fontSize;
            picture = null;
            this.centerH = false;
            this.centerV = false;
        }

        /// <summary>
        /// Constructor for a simple message
        /// </summary>
        /// <param name="text">Display text</param>
        /// <param name="fontSize">Size of the font</param>
        /// <param name="time">Time to show the message</param>
        public Message(string text, float fontSize, float time)
        {
            this.text = text;
            this.displayTime = time;
            this.fontSize = fontSize;
            picture = null;
            this.centerH = false;
            this.centerV = false;
        }

        /// <summary>
        /// Constructor for a simple message containing a picture
        /// </summary>
        /// <param name="text">Display text</param>
        /// <param name="fontSize">Size of the font</param>
        /// <param name="picture">Picture display on the left of the message</param>
        public Message(string text, float fontSize, Texture picture)
        {
            this.text = text;
            this.displayTime = 3;
            this.fontSize = fontSize;
            this.picture = picture;
            this.centerH = false;
            this.centerV = false;
        }

        /// <summary>
        /// Constructor for a simple message containing a picture
        /// </summary>
        /// <param name="text">Display text</param>
        /// <param name="fontSize">Size of the font</param>
        /// <param name="time">Time to show the message</param>
        /// <param name="picture">Picture display on the left of the message</param>
        public Message(string text, float fontSize, float time, Texture picture)
        {
            this.text = text;
            this.displayTime = time;
            this.fontSize = fontSize;
            this.picture = picture;
            this.centerH = false;
            this.centerV = false;
        }

        /// <summary>
        /// Constructor for a simple message containing a picture
        /// </summary>
        /// <param name="text">Display text</param>
        /// <param name="fontSize">Size of the font</param>
        /// <param name="time">time to show the message</param>
        /// <param name="picture">Picture display on the left of the message</param>
        public Message(string text, float fontSize, float time, Texture picture, bool centerH, bool centerV)
        {
            this.text = text;
            this.displayTime = time;
            this.fontSize = fontSize;
            this.picture = picture;
            this.centerH = centerH;
            this.centerV = centerV;
        }

        /// <summary>
        /// Constructor for a simple message containing a picture
        /// </summary>
        /// <param name="text">Display text</param>
        /// <param name="fontSize">Size of the font</param>
        /// <param name="picture">Picture display on the left of the message</param>
        public Message(string text, float fontSize, Texture picture, bool centerH, bool centerV)
        {
            this.text = text;
            this.displayTime = 3;
            this.fontSize = fontSize;
            this.picture = picture;
            this.centerH = centerH;
            this.centerV = centerV;
        }
    }
}
