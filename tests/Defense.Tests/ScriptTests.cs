using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;
using ZalteRo;

namespace Defense.Tests
{
    /// <summary>
    /// The engine library's messages, typed commands and scripted events, called as a caller would
    /// (no game).
    /// </summary>
    public class ScriptTests
    {
        // ---- Messages ----

        [Fact]
        public void MessageWindowShowsQueuedMessagesByTimeOrByButton()
        {
            GraphicsDevice device = new GraphicsDevice(1280, 720);
            Effect effect = TestGame.NewEffect(device);
            Texture2D frame = new Texture2D(device, 400, 100);
            Texture2D pictureFrame = new Texture2D(device, 100, 100);
            Texture2D nothing = new Texture2D(device, 1, 1);
            MessageWindow window = new MessageWindow(device, new Texture2D(device, 256, 256), new Vector2(640, 600),
                new Texture2D(device, 400, 100), frame, new Texture2D(device, 100, 100), pictureFrame);
            SpriteText text = (SpriteText)TestGame.Field(window, "currentMessage");
            GamePad.Feed("1 A");
            RalmeVel input = new RalmeVel(PlayerIndex.One);

            // Timed: each message stays for its own time, then the next one is shown. The frame
            // is drawn last, or the picture frame when the message has a portrait; the next
            // message, without one, drops the portrait.
            window.AddMessage(new Message("one", 16, 1, new Texture2D(device, 64, 64)));
            window.AddMessage(new Message("two", 16, 1));
            Assert.True(window.Update(0.5f, input));
            Assert.Equal("one", text.Text);
            window.Render(device, effect);
            Assert.Same(pictureFrame, ColorMap(effect));
            Assert.False(window.Update(0.5f, input));
            Assert.True(window.Update(0.5f, input));
            Assert.Equal("two", text.Text);
            window.Render(device, effect);
            Assert.Same(frame, ColorMap(effect));
            // Its time up and nothing queued: nothing new, nothing drawn.
            Assert.False(window.Update(1, input));
            effect.Parameters["ColorMap"].SetValue(nothing);
            window.Render(device, effect);
            Assert.Same(nothing, ColorMap(effect));
            // Clear hides the message shown and drops the queue.
            window.AddMessage(new Message("three", 16));
            window.AddMessage(new Message("four", 16));
            Assert.True(window.Update(0.1f, input));
            window.Clear();
            Assert.Equal("", text.Text);
            Assert.False(window.Update(0.1f, input));
            window.Render(device, effect);
            Assert.Same(nothing, ColorMap(effect));

            // Button mode: the A already held is ignored, then each fresh press shows the next
            // message, which stays however long it waits; a press with the queue empty shows
            // nothing new, so it must not report one.
            window.WaitingOnButton = true;
            window.AddMessage(new Message("five", 16, 1));
            window.AddMessage(new Message("six", 16, 1));
            Assert.False(Pad(window, input, "1 A"));
            Assert.False(Pad(window, input, "1"));
            Assert.True(Pad(window, input, "1 A"));
            Assert.Equal("five", text.Text);
            Assert.False(Pad(window, input, "1 A"));
            window.Render(device, effect);
            Assert.Same(frame, ColorMap(effect));
            Assert.False(Pad(window, input, "1"));
            Assert.True(Pad(window, input, "1 A"));
            Assert.Equal("six", text.Text);
            Assert.False(Pad(window, input, "1"));
            Assert.False(Pad(window, input, "1 A"));
            Assert.Equal("six", text.Text);
            GamePad.Feed("1");
        }

        // ---- Commands ----

        [Fact]
        public void CommandParserReadsTheDocumentedForms()
        {
            // The documented example, unquoted values, and a quoted value with a space and an =.
            XmlNode move = CommandParser.Parse("move x=1.5 name=a");
            Assert.Equal("move", move.Name);
            Assert.Equal(1.5f, CommandParser.GetFloat(move, "x"));
            Assert.Equal("a", CommandParser.GetValue(move, "name"));
            XmlNode spawn = CommandParser.Parse("spawn count=-3 boss=T label=\"x=12 snowmen\"");
            Assert.Equal(-3, CommandParser.GetInt(spawn, "count"));
            Assert.True(CommandParser.GetBool(spawn, "boss"));
            Assert.Equal("x=12 snowmen", CommandParser.GetValue(spawn, "label"));
            Assert.Null(CommandParser.Parse(""));

            // Missing attributes and values that do not parse give the default (or 0, "", false).
            Assert.Equal("", CommandParser.GetValue(move, "speed"));
            Assert.Equal(0f, CommandParser.GetFloat(move, "speed"));
            Assert.Equal(2f, CommandParser.GetFloat(move, "speed", 2));
            Assert.Equal(2f, CommandParser.GetFloat(move, "name", 2));
            Assert.Equal(0, CommandParser.GetInt(move, "x"));
            Assert.Equal(7, CommandParser.GetInt(move, "x", 7));
            Assert.Equal(7, CommandParser.GetInt(move, "count", 7));
            Assert.False(CommandParser.GetBool(move, "name"));
            Assert.False(CommandParser.GetBool(move, "boss"));
        }

        // ---- Scripted events ----

        [Fact]
        public void ScriptedEventsFireByTheirTestsAndReturnTheirCommands()
        {
            ScriptedEventsProcessor processor = new ScriptedEventsProcessor();
            processor.events.Add(new ScriptedEvents { zoneCenter = new Vector3(10, 0, 0), zoneRange = 2, commands = new[] { "message text=gate" } });
            processor.events.Add(new ScriptedEvents { zoneType = "exclusion", zoneRange = 5, commands = new[] { "message text=far" } });
            processor.events.Add(new ScriptedEvents { test = "time", time = 1, commands = new[] { "spawn type=boss" } });
            processor.events.Add(new ScriptedEvents { test = "clear", commands = new[] { "message text=clear" } });
            ScriptedEvents repeating = new ScriptedEvents { test = "true", clearAfterTrigger = false, repeatingInterval = 2, commands = new[] { "music" } };
            processor.events.Add(repeating);

            // At the origin with an enemy left, before time 1: only "true" fires, and re-arms 2 s on.
            Assert.Equal(new[] { "music" }, processor.Update(0.2f, 0.2f, Vector3.Zero, 1));
            // Between polls (every 0.2 s) there is no answer at all.
            Assert.Null(processor.Update(0.1f, 0.3f, Vector3.Zero, 1));
            // Inside the gate zone, outside the exclusion range, past time 1, no enemies: the spawn
            // counts as an enemy for the rest of the poll, so "clear" waits; the three fired go.
            Assert.Equal(new[] { "message text=gate", "message text=far", "spawn type=boss" },
                processor.Update(0.2f, 1.5f, new Vector3(9, 0, 0), 0));
            Assert.Equal(new[] { "message text=clear", "music" }, processor.Update(0.2f, 2.5f, Vector3.Zero, 0));
            Assert.Same(repeating, Assert.Single(processor.events));
        }

        [Fact]
        public void ScriptedEventsFollowConditionsTimersAndSequences()
        {
            ScriptedEventsProcessor processor = new ScriptedEventsProcessor();
            processor.events.Add(new ScriptedEvents { test = "time", time = 1.5f, commands = new[] { "resetcondition id=2" } });
            // Ids wrap: timer 5 is timer 1, condition 18 is condition 2.
            processor.events.Add(new ScriptedEvents { test = "true", commands = new[] { "resettimer id=5", "setcondition id=18" } });
            processor.events.Add(new ScriptedEvents { test = "timer", timer = 1, time = 0.5f, condition = 2, clearAfterTrigger = false, commands = new[] { "spawn type=a" } });
            processor.events.Add(new ScriptedEvents { test = "true", condition = 3, commands = new[] { "never" } });
            processor.events.Add(new ScriptedEvents { test = "true", sequence = 1, commands = new[] { "second part" } });
            processor.events.Add(new ScriptedEvents { test = "time", time = 1, commands = new[] { "sequence++" } });

            // Control commands are acted on, not returned: a poll with nothing else gives an empty list.
            Assert.Empty(processor.Update(0.2f, 0.2f, Vector3.Zero, 1));
            // Timer 1 reaches 0.5 s: the timed event fires, stays, and its timer starts again.
            Assert.Equal(new[] { "spawn type=a" }, processor.Update(0.6f, 0.8f, Vector3.Zero, 1));
            Assert.Empty(processor.Update(0.4f, 1.2f, Vector3.Zero, 1));
            // Sequence 1 began in the last poll (after its event was tested).
            Assert.Equal(new[] { "spawn type=a", "second part" }, processor.Update(0.2f, 1.4f, Vector3.Zero, 1));
            // Condition 2 cleared: the timer is due again, but its event is off.
            Assert.Empty(processor.Update(0.6f, 2.0f, Vector3.Zero, 1));
            Assert.Equal(2, processor.events.Count);

            // Reset empties the list, stops the timers and goes back to sequence 0.
            processor.Reset();
            Assert.Empty(processor.events);
            processor.events.Add(new ScriptedEvents { test = "timer", timer = 1, commands = new[] { "timer" } });
            processor.events.Add(new ScriptedEvents { test = "true", sequence = 1, commands = new[] { "second part" } });
            processor.events.Add(new ScriptedEvents { test = "true", commands = new[] { "first part" } });
            Assert.Equal(new[] { "first part" }, processor.Update(0.2f, 2.2f, Vector3.Zero, 1));
        }

        // ---- Helpers ----

        /// <summary>Feeds pad 1 the line, polls it, and steps the window.</summary>
        private static bool Pad(MessageWindow window, RalmeVel input, string line)
        {
            GamePad.Feed(line);
            input.Update();
            return window.Update(0.1f, input);
        }

        private static object ColorMap(Effect effect)
        {
            return TestGame.Parameter(effect, "ColorMap");
        }
    }
}
