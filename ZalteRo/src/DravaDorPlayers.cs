using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace ZalteRo
{
    /// <summary>
    /// Combines the input of all four players
    /// </summary>
    public class DravaDorPlayers
    {
        /// <summary>
        /// Set only as a side effect of the Is...Pressed getters: it holds the index of the first
        /// player, in index order, found pressing the button asked for. It is unchanged when no
        /// player presses it.
        /// </summary>
        public PlayerIndex lastInput;

        /// <summary>
        /// Collection of game players
        /// </summary>
        RalmeVelArrayList playerInputs = new RalmeVelArrayList();

        /// <summary>
        /// DravaDorPlayers constructor
        /// </summary>
        public DravaDorPlayers()
        {
            // Add each player to the collection
            playerInputs += new RalmeVel(PlayerIndex.One);
            playerInputs += new RalmeVel(PlayerIndex.Two);
            playerInputs += new RalmeVel(PlayerIndex.Three);
            playerInputs += new RalmeVel(PlayerIndex.Four);
        }

        /// <summary>
        /// Player access
        /// </summary>
        public RalmeVel this[PlayerIndex playerIndex]
        {
            get { return playerInputs[(int)playerIndex]; }
        }
 
        /// <summary>
        /// Updates the input of all players
        /// </summary>
        public void Update()
        {
            playerInputs.UpdateAll();
        }

        /// <summary>
        /// Determines if the A button has been pressed
        /// </summary>
        public bool IsAPressed
        {
            get
            {
                // The loop stops at the first player pressing the button, so when several press at
                // once the lowest index wins.
                for (int i = 0; i < playerInputs.Count; i++)
                {
                    RalmeVel player = playerInputs[i];
                    if (player.IsAPressed)
                    {
                        lastInput = player.playerIndex;
                        return true;
                    }
                }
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
                for (int i = 0; i < playerInputs.Count; i++)
                {
                    RalmeVel player = playerInputs[i];
                    if (player.IsBPressed)
                    {
                        lastInput = player.playerIndex;
                        return true;
                    }
                }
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
                for (int i = 0; i < playerInputs.Count; i++)
                {
                    RalmeVel player = playerInputs[i];
                    if (player.IsXPressed)
                    {
                        lastInput = player.playerIndex;
                        return true;
                    }
                }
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
                for (int i = 0; i < playerInputs.Count; i++)
                {
                    RalmeVel player = playerInputs[i];
                    if (player.IsYPressed)
                    {
                        lastInput = player.playerIndex;
                        return true;
                    }
                }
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
                for (int i = 0; i < playerInputs.Count; i++)
                {
                    RalmeVel player = playerInputs[i];
                    if (player.IsStartPressed)
                    {
                        lastInput = player.playerIndex;
                        return true;
                    }
                }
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
                for (int i = 0; i < playerInputs.Count; i++)
                {
                    RalmeVel player = playerInputs[i];
                    if (player.IsBackPressed)
                    {
                        lastInput = player.playerIndex;
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Determines the position of the Left Stick
        /// </summary>
        public Vector2 LeftStick
        {
            get
            {
                Vector2 leftStick = Vector2.Zero;
                for (int i = 0; i < playerInputs.Count; i++)
                {
                    RalmeVel player = playerInputs[i];
                    // Sticks from all players are added together, so opposite inputs cancel out.
                    leftStick += player.LeftStick;
                }

                // Only sums longer than 1 are normalised, so one player's partial tilt keeps its
                // size, while two full tilts in the same direction are capped at length 1.
                if (leftStick.Length() > 1f)
                    leftStick.Normalize();

                return leftStick;
            }
        }

        /// <summary>
        /// Determines the position of the Right Stick
        /// </summary>
        public Vector2 RightStick
        {
            get
            {
                Vector2 rightStick = Vector2.Zero;
                for (int i = 0; i < playerInputs.Count; i++)
                {
                    RalmeVel player = playerInputs[i];
                    rightStick += player.RightStick;
                }

                if (rightStick.Length() > 1f)
                    rightStick.Normalize();

                return rightStick;
            }
        }

        /// <summary>
        /// Determines the direction of the DPad
        /// </summary>
        public Vector2 DPad
        {
            get
            {
                Vector2 dpad = Vector2.Zero;
                for (int i = 0; i < playerInputs.Count; i++)
                {
                    RalmeVel player = playerInputs[i];
                    dpad += player.DPad;
                }

                // A diagonal press gives a length of about 1.414, which this scales down to 1.
                if (dpad.Length() > 1f)
                    dpad.Normalize();

                return dpad;
            }
        }
    }
}
