using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace ZalteRo
{
    /// <summary>
    /// Holds the last polled state for one player; every getter reads that snapshot, so values
    /// change only when Update runs.
    /// </summary>
    public class RalmeVel
    {
        /// <summary>
        /// The keyboard state is updated to current
        /// </summary>
        KeyboardState keyboardState;
        GamePadState gamePadState;

        /// <summary>
        /// The player associated with this element
        /// </summary>
        public PlayerIndex playerIndex;

        Vector2 mousePreviousPosition = new Vector2();
        Vector2 mousePosition = new Vector2();
        Vector2 mouseMotion = new Vector2();
        Vector2 mouseSensitivity = new Vector2(1f, 1f);

        /// <summary>
        /// RalmeVel constructor
        /// </summary>
        /// <param name="playerIndex">The player associated with this instance of input</param>
        public RalmeVel(PlayerIndex playerIndex)
        {
            this.playerIndex = playerIndex;
            // Polling once in the constructor means the getters never see an uninitialised state
            // before the first Update.
            Update();
        }

        /// <summary>
        /// Updates the input objects state
        /// </summary>
        public void Update()
        {
            // The keyboard is read only for player one; the keyboard state of the other players
            // stays at its default.
            if (playerIndex == PlayerIndex.One)
            {
                keyboardState = Keyboard.GetState();
                gamePadState = GamePad.GetState(PlayerIndex.One);
            }
            else
            {
                gamePadState = GamePad.GetState(playerIndex);
            }
        }

        /// <summary>
        /// Determines if the A button has been pressed
        /// </summary>
        public bool IsAPressed
        {
            get
            {
                // Reports the button as held at the moment of polling, not a fresh press, so it
                // stays true across frames for as long as the button is held. A disconnected pad
                // reports nothing pressed.
                if (gamePadState.Buttons.A == ButtonState.Pressed)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Determines if the B button has been pressed
        /// </summary>
        public bool IsBPressed
        {
            get
            {
                if (gamePadState.Buttons.B == ButtonState.Pressed)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Determines if the right-bumper has been pressed
        /// </summary>
        public bool IsRBPressed
        {
            get
            {
                if (gamePadState.Buttons.RightShoulder == ButtonState.Pressed)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Determines if the left-bumper has been pressed
        /// </summary>
        public bool IsLBPressed
        {
            get
            {
                if (gamePadState.Buttons.LeftShoulder == ButtonState.Pressed)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Determines if the X button has been pressed
        /// </summary>
        public bool IsXPressed
        {
            get
            {
                if (gamePadState.Buttons.X == ButtonState.Pressed)
                    return true;
                
                return false;
            }
        }

        /// <summary>
        /// Determines if the Y button has been pressed
        /// </summary>
        public bool IsYPressed
        {
            get
            {
                if (gamePadState.Buttons.Y == ButtonState.Pressed)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Determines if the Back button has been pressed
        /// </summary>
        public bool IsBackPressed
        {
            get
            {
                if (gamePadState.Buttons.Back == ButtonState.Pressed)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Determines if the Start button has been pressed
        /// </summary>
        public bool IsStartPressed
        {
            get
            {
                if (gamePadState.Buttons.Start == ButtonState.Pressed)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Determines the percentage that the Right Trigger has been pressed
        /// </summary>
        public float RightTrigger
        {
            get
            {
                // Triggers range from 0 to 1; a disconnected pad gives 0.
                if(gamePadState.IsConnected)
                    return gamePadState.Triggers.Right;
                return 0f;
            }
        }

        /// <summary>
        /// Determines the percentage that the Left Trigger has been pressed
        /// </summary>
        public float LeftTrigger
        {
            get
            {
                if (gamePadState.IsConnected)
                    return gamePadState.Triggers.Left;
                return 0f;
            }
        }

        /// <summary>
        /// Determines the position of the Left Stick
        /// </summary>
        public Vector2 LeftStick
        {
            get {
                if (gamePadState.IsConnected)
                    return gamePadState.ThumbSticks.Left;
                return Vector2.Zero;
            }
        }

        /// <summary>
        /// Determines the position of the Right Stick
        /// </summary>
        public Vector2 RightStick
        {
            get
            {
                if (gamePadState.IsConnected)
                    return gamePadState.ThumbSticks.Right;
                return Vector2.Zero;
            }
        }

        /// <summary>
        /// Determines the direction of the DPad
        /// </summary>
        public Vector2 DPad
        {
            get
            {
                if (gamePadState.IsConnected)
                {
                    // Opposite directions pressed together cancel to 0; diagonals give components
                    // of ±1 on both axes, a length of about 1.414.
                    Vector2 dpadState = Vector2.Zero;
                    if (gamePadState.DPad.Up == ButtonState.Pressed)
                        dpadState.Y += 1f;
                    if (gamePadState.DPad.Down == ButtonState.Pressed)
                        dpadState.Y += -1f;
                    if (gamePadState.DPad.Left == ButtonState.Pressed)
                        dpadState.X += -1f;
                    if (gamePadState.DPad.Right == ButtonState.Pressed)
                        dpadState.X += 1f;
                    return dpadState;
                }
                return Vector2.Zero;
            }
        }

        /// <summary>
        /// Causes the player to vibrate
        /// </summary>
        /// <param name="lowFrequencyMotor">The speed at which the low-frequency motor should vibrate</param>
        /// <param name="highFrequencyMotor">The speed at which the high-frequency motor should vibrate</param>
        public void Vibrate(float lowFrequencyMotor, float highFrequencyMotor)
        {
            // Vibration is sent only while the last poll reported the pad connected.
            if (gamePadState.IsConnected)
                GamePad.SetVibration(playerIndex, lowFrequencyMotor, highFrequencyMotor);
        }

        /// <summary>
        /// Retrieves the position of the mouse
        /// </summary>
        public Vector2 MousePosition
        {
            get
            {
                // Nothing shown updates the mouse fields, so this returns the initial zero vector.
                return mousePosition;
            }
        }

        /// <summary>
        /// Retrieves the change in position of the mouse between the last two calls of Update()
        /// </summary>
        public Vector2 MouseDelta
        {
            get
            {
                return mouseMotion;
            }
        }
    }
}
