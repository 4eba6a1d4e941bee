// A stand-in for XNA Framework 3.1: pads are fed as text lines (from standard input, or from tests
// through GamePad.Feed); the keyboard has nothing pressed.
using System;
using System.Globalization;
using System.Threading;

namespace Microsoft.Xna.Framework.Input
{
    public enum ButtonState
    {
        Released = 0,
        Pressed = 1,
    }

    public struct GamePadButtons
    {
        public ButtonState A { get; internal set; }
        public ButtonState B { get; internal set; }
        public ButtonState X { get; internal set; }
        public ButtonState Y { get; internal set; }
        public ButtonState Start { get; internal set; }
        public ButtonState Back { get; internal set; }
        public ButtonState LeftShoulder { get; internal set; }
        public ButtonState RightShoulder { get; internal set; }
    }

    public struct GamePadDPad
    {
        public ButtonState Up { get; internal set; }
        public ButtonState Down { get; internal set; }
        public ButtonState Left { get; internal set; }
        public ButtonState Right { get; internal set; }
    }

    public struct GamePadThumbSticks
    {
        public Vector2 Left { get; internal set; }
        public Vector2 Right { get; internal set; }
    }

    public struct GamePadTriggers
    {
        public float Left { get; internal set; }
        public float Right { get; internal set; }
    }

    public struct GamePadState
    {
        public bool IsConnected { get; internal set; }
        public GamePadButtons Buttons { get; internal set; }
        public GamePadDPad DPad { get; internal set; }
        public GamePadThumbSticks ThumbSticks { get; internal set; }
        public GamePadTriggers Triggers { get; internal set; }
    }

    public static class GamePad
    {
        private static readonly object sync = new object();
        private static readonly GamePadState[] states = new GamePadState[4];
        private static readonly Vector2[] vibrations = new Vector2[4];
        private static Thread reader;

        public static GamePadState GetState(PlayerIndex playerIndex)
        {
            // No dead zone is applied to the sticks, unlike XNA, whose GetState applies one by
            // default.
            lock (sync)
                return states[(int)playerIndex];
        }

        /// <summary>Keeps the motor values (read back with GetVibration); true if the pad is connected.</summary>
        public static bool SetVibration(PlayerIndex playerIndex, float leftMotor, float rightMotor)
        {
            lock (sync)
            {
                vibrations[(int)playerIndex] = new Vector2(Clamp(leftMotor, 0f, 1f), Clamp(rightMotor, 0f, 1f));
                return states[(int)playerIndex].IsConnected;
            }
        }

        /// <summary>For tests: the last motor values set for a pad, as (left, right).</summary>
        public static Vector2 GetVibration(PlayerIndex playerIndex)
        {
            lock (sync)
                return vibrations[(int)playerIndex];
        }

        /// <summary>
        /// Sets the whole state of one pad from a line
        /// "&lt;pad 1-4&gt; [A] [B] [X] [Y] [Start] [Back] [LeftShoulder] [RightShoulder] [DPadUp] [DPadDown]
        /// [DPadLeft] [DPadRight] [LeftStick=x,y] [RightStick=x,y] [LeftTrigger=v] [RightTrigger=v]";
        /// anything not named is released. Blank lines are ignored; a bad line throws FormatException.
        /// </summary>
        public static void Feed(string line)
        {
            if (line == null)
                throw new ArgumentNullException("line");
            string[] tokens = line.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
                return;

            int pad;
            // Feed has no XNA counterpart; each line replaces the pad's whole state, so a held
            // button must be named again on every line, and once fed a pad stays connected, as no
            // line disconnects it.
            if (!int.TryParse(tokens[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out pad) || pad < 1 || pad > 4)
                throw new FormatException("Pad line must start with a pad number 1-4: \"" + line + "\"");

            GamePadButtons buttons = new GamePadButtons();
            GamePadDPad dpad = new GamePadDPad();
            GamePadThumbSticks sticks = new GamePadThumbSticks();
            GamePadTriggers triggers = new GamePadTriggers();
            for (int i = 1; i < tokens.Length; i++)
            {
                string token = tokens[i];
                int eq = token.IndexOf('=');
                // Names ignore case, so "start" and "Start" both press Start.
                string name = (eq < 0 ? token : token.Substring(0, eq)).ToLowerInvariant();
                string value = eq < 0 ? null : token.Substring(eq + 1);
                // A value must come exactly with stick and trigger tokens, so both "A=1" and
                // "LeftTrigger" throw.
                if ((value != null) != (name.EndsWith("stick") || name.EndsWith("trigger")))
                    throw new FormatException("Bad pad token \"" + token + "\" in \"" + line + "\"");
                switch (name)
                {
                    case "a": buttons.A = ButtonState.Pressed; break;
                    case "b": buttons.B = ButtonState.Pressed; break;
                    case "x": buttons.X = ButtonState.Pressed; break;
                    case "y": buttons.Y = ButtonState.Pressed; break;
                    case "start": buttons.Start = ButtonState.Pressed; break;
                    case "back": buttons.Back = ButtonState.Pressed; break;
                    case "leftshoulder": buttons.LeftShoulder = ButtonState.Pressed; break;
                    case "rightshoulder": buttons.RightShoulder = ButtonState.Pressed; break;
                    case "dpadup": dpad.Up = ButtonState.Pressed; break;
                    case "dpaddown": dpad.Down = ButtonState.Pressed; break;
                    case "dpadleft": dpad.Left = ButtonState.Pressed; break;
                    case "dpadright": dpad.Right = ButtonState.Pressed; break;
                    case "leftstick": sticks.Left = ParseStick(value, line); break;
                    case "rightstick": sticks.Right = ParseStick(value, line); break;
                    case "lefttrigger": triggers.Left = Clamp(ParseNumber(value, line), 0f, 1f); break;
                    case "righttrigger": triggers.Right = Clamp(ParseNumber(value, line), 0f, 1f); break;
                    default: throw new FormatException("Unknown pad token \"" + token + "\" in \"" + line + "\"");
                }
            }

            GamePadState state = new GamePadState();
            state.IsConnected = true;
            state.Buttons = buttons;
            state.DPad = dpad;
            state.ThumbSticks = sticks;
            state.Triggers = triggers;
            lock (sync)
                states[pad - 1] = state;
        }

        /// <summary>Starts, once, the background thread that feeds standard-input lines to Feed.</summary>
        internal static void StartStandardInputReader()
        {
            lock (sync)
            {
                if (reader != null)
                    return;
                reader = new Thread(ReadStandardInput);
                reader.IsBackground = true;
                reader.Name = "GamePad standard input";
                reader.Start();
            }
        }

        private static void ReadStandardInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                try
                {
                    Feed(line);
                }
                catch (FormatException e)
                {
                    // A bad line is reported and skipped, leaving the pad's last state; when
                    // standard input ends, the thread stops and pads keep their last states.
                    Console.Error.WriteLine(e.Message);
                }
            }
        }

        private static Vector2 ParseStick(string value, string line)
        {
            string[] parts = value.Split(',');
            if (parts.Length != 2)
                throw new FormatException("A stick takes x,y: \"" + line + "\"");
            // Each axis is clamped: "LeftStick=2,-0.5" gives (1, -0.5); numbers use invariant
            // culture, so 0.5 is written with a dot, as a comma splits x from y.
            return new Vector2(Clamp(ParseNumber(parts[0], line), -1f, 1f), Clamp(ParseNumber(parts[1], line), -1f, 1f));
        }

        private static float ParseNumber(string value, string line)
        {
            float number;
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                throw new FormatException("Bad number \"" + value + "\" in \"" + line + "\"");
            return number;
        }

        private static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }

    /// <summary>Nothing is pressed.</summary>
    public struct KeyboardState
    {
    }

    public static class Keyboard
    {
        public static KeyboardState GetState()
        {
            return new KeyboardState();
        }
    }
}
