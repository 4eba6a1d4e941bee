using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;
using ZalteRo;

namespace Defense.Tests
{
    /// <summary>
    /// The engine library's audio, music, gamepad, menu and screen-base jobs, on its classes built
    /// directly (no game), with the stand-in's silent audio and pads fed by the test.
    /// </summary>
    public class AudioInputTests
    {
        // ---- Sound cues ----

        [Fact]
        public void CuesFromTheBanksStartStopAndPlay()
        {
            string audio = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "Audio");
            DravaDorAudio.Initialize(Path.Combine(audio, "Audio.xgs"), Path.Combine(audio, "Waves.xwb"), Path.Combine(audio, "Sounds.xsb"));

            // Start hands back a cue already running; Get one the caller still has to play.
            Cue music = DravaDorAudio.Start("music");
            Cue idle = DravaDorAudio.Get("explosion");
            Assert.True(music.IsPlaying);
            Assert.False(idle.IsPlaying);
            DravaDorAudio.Stop(music);
            Assert.False(music.IsPlaying);
            DravaDorAudio.Play("meep");
            DravaDorAudio.Update();
            DravaDorAudio.Shutdown();
        }

        // ---- Generated music ----

        [Fact]
        public void EachNoteFadesOutWhenTheNextOneOnItsChannelStarts()
        {
            string folder = Path.Combine(Path.GetTempPath(), "music-" + Guid.NewGuid().ToString("N"));
            string previous = Environment.CurrentDirectory;
            try
            {
                // An instrument is a folder of notes; the stand-in makes a silent sound of each file.
                Directory.CreateDirectory(Path.Combine(folder, "notes"));
                File.WriteAllText(Path.Combine(folder, "notes", "low.wav"), "");
                File.WriteAllText(Path.Combine(folder, "notes", "high.wav"), "");
                Environment.CurrentDirectory = folder;
                DynamicMusic music = new DynamicMusic(new ContentManager(new GameServiceContainer(), folder));
                music.LoadInstrument(MusicChannel.Melody, new List<string> { "notes" });
                music.LoadInstrument(MusicChannel.Bass, new List<string> { "notes" });
                // Seed 1: the first notes of both measures are notes, not rests.
                XNAHelper.SeedRandom(1);
                music.Generate(MusicChannel.Melody, 60, 2);
                music.Generate(MusicChannel.Bass, 30, 1);
                Dictionary<MusicChannel, SoundEffectInstance> active =
                    (Dictionary<MusicChannel, SoundEffectInstance>)TestGame.Field(music, "active");

                music.Update(0.01f);
                SoundEffectInstance first = active[MusicChannel.Melody];
                SoundEffectInstance bass = active[MusicChannel.Bass];
                Assert.Equal(SoundState.Playing, first.State);

                // One beat later (60 BPM) the second melody note starts; the bass beat is 2 s.
                music.Update(1);
                Assert.NotSame(first, active[MusicChannel.Melody]);
                Assert.Same(bass, active[MusicChannel.Bass]);

                // The first note loses 4 volume units a second from its 0.25, and stops when spent;
                // the new note and the other channel keep theirs.
                music.Update(0.025f);
                Assert.Equal(0.15f, first.Volume, 4);
                Assert.Equal(SoundState.Playing, first.State);
                music.Update(0.05f);
                Assert.Equal(SoundState.Stopped, first.State);
                Assert.Equal(SoundState.Playing, active[MusicChannel.Melody].State);
                Assert.Equal(0.25f, active[MusicChannel.Melody].Volume);
                Assert.Equal(0.25f, bass.Volume);
            }
            finally
            {
                Environment.CurrentDirectory = previous;
                Directory.Delete(folder, true);
            }
        }

        // ---- Gamepad input ----

        [Fact]
        public void PadsAreReadPerPlayerAndTogether()
        {
            try
            {
                GamePad.Feed("1 LeftShoulder RightTrigger=0.5 LeftStick=0.6,0 DPadUp DPadRight");
                GamePad.Feed("2 A B Start LeftTrigger=0.25 RightStick=0,-1");
                GamePad.Feed("3 A X Y Back RightShoulder LeftStick=0.6,0");
                GamePad.Feed("4");
                DravaDorPlayers players = new DravaDorPlayers();
                RalmeVel one = players[PlayerIndex.One], two = players[PlayerIndex.Two], three = players[PlayerIndex.Three];

                // Each player reads its own pad.
                Assert.True(one.IsLBPressed && !one.IsRBPressed && !one.IsAPressed);
                Assert.Equal(0.5f, one.RightTrigger);
                Assert.Equal(0f, one.LeftTrigger);
                Assert.Equal(new Vector2(0.6f, 0), one.LeftStick);
                Assert.Equal(new Vector2(1, 1), one.DPad);
                Assert.True(two.IsAPressed && two.IsBPressed && two.IsStartPressed && !two.IsXPressed);
                Assert.Equal(0.25f, two.LeftTrigger);
                Assert.Equal(new Vector2(0, -1), two.RightStick);
                Assert.True(three.IsXPressed && three.IsYPressed && three.IsBackPressed && three.IsRBPressed);

                // Together: the lowest pad pressing a button is the one remembered; sticks and pads
                // add up and are cut back to length 1.
                Assert.True(players.IsAPressed);
                Assert.Equal(PlayerIndex.Two, players.lastInput);
                Assert.True(players.IsYPressed);
                Assert.Equal(PlayerIndex.Three, players.lastInput);
                Assert.Equal(new Vector2(1, 0), players.LeftStick);
                Assert.Equal(new Vector2(0, -1), players.RightStick);
                Assert.Equal(1, players.DPad.Length(), 4);

                // A new pad state shows only after Update.
                GamePad.Feed("2");
                Assert.True(players.IsBPressed);
                players.Update();
                Assert.False(players.IsBPressed);
                Assert.True(players.IsAPressed);
                Assert.Equal(PlayerIndex.Three, players.lastInput);

                two.Vibrate(0.3f, 0.7f);
                Assert.Equal(new Vector2(0.3f, 0.7f), GamePad.GetVibration(PlayerIndex.Two));
            }
            finally
            {
                ReleasePads();
            }
        }

        // ---- Menu selection list ----

        [Fact]
        public void SelectionListMovesClampsPicksAndDrawsTheHighlightOnItsRow()
        {
            GraphicsDevice device = new GraphicsDevice(800, 600);
            ContentManager content = TestGame.NewContent(device);
            Texture2D font = new Texture2D(device, 256, 256);
            SelectionList list = new SelectionList(device, font, new Vector2(10, -75), null, new Texture2D(device, 64, 16));
            list.Add(new Message("PLAY", 36));
            list.Add(new Message("BUY", 20, new Texture2D(device, 8, 8)));
            list.Add(new Message("EXIT", 36));
            DravaDorPlayers players = new DravaDorPlayers();
            Func<string, int> frame = line =>
            {
                GamePad.Feed(line);
                players.Update();
                return list.Update(0.1f, players);
            };
            try
            {
                // An A still held when the list opens picks nothing.
                Assert.Equal(-1, frame("1 A"));
                Assert.Equal(-1, frame("1"));
                // Down held: a step, another once the 0.25 s delay has run out, then the end of
                // the list stops it.
                for (int i = 0; i < 9; i++)
                    frame("1 DPadDown");
                Assert.Equal(2, list.currentSelection);
                frame("1");
                frame("1 LeftStick=0,1");
                Assert.Equal(1, list.currentSelection);
                // The pick is made on A's press edge, by whoever pressed it.
                Assert.Equal(1, frame("3 A"));
                Assert.Equal(PlayerIndex.Three, list.Who);
                Assert.Equal(-1, frame("3 A"));

                // Rows go down by their own font size from the list's position; the highlight is
                // drawn on the selected row, the background at the position.
                RecordingSprite highlight = new RecordingSprite(device), background = new RecordingSprite(device);
                TestGame.SetField(list, "selectionSprite", highlight);
                TestGame.SetField(list, "backgroundSprite", background);
                list.currentSelection = 2;
                Effect effect = content.Load<Effect>(@"Shaders\normalmapping");
                list.Render(device, effect);
                Assert.Equal(new[] { Matrix.CreateTranslation(10, -75, 0) }, background.Worlds);
                Assert.Equal(new[] { Matrix.CreateTranslation(10, -75 - 36 - 20, 0) }, highlight.Worlds);
                Assert.Equal(Matrix.Identity, TestGame.Parameter(effect, "matWorld"));
                Assert.Same(font, TestGame.Parameter(effect, "ColorMap"));
            }
            finally
            {
                ReleasePads();
            }
        }

        // ---- Screen base ----

        [Fact]
        public void ScreenCountsPlayTimeOnlyUnpausedAndTogglesPauseOnStartsPressOrTheGuide()
        {
            GraphicsDevice device = new GraphicsDevice(800, 600);
            ContentManager content = TestGame.NewContent(device);
            TestScreen screen = new TestScreen(device, content);
            DravaDorPlayers players = new DravaDorPlayers();
            screen.Init(players);
            GameTime tenth = new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(100), TimeSpan.Zero, TimeSpan.FromMilliseconds(100));
            Action<string> frame = line =>
            {
                GamePad.Feed(line);
                players.Update();
                screen.Update(tenth);
            };
            try
            {
                // A Start held over from the screen before does not pause; a new press does, and
                // holding it keeps the pause; the next press lifts it.
                frame("1 Start");
                frame("1");
                frame("2 Start");
                Assert.True(screen.Paused);
                frame("2 Start");
                frame("2");
                Assert.True(screen.Paused);
                Assert.Equal(0.3f, screen.PlayTime, 4);
                frame("2 Start");
                Assert.False(screen.Paused);
                frame("2");
                Assert.Equal(0.4f, screen.PlayTime, 4);

                // The Guide showing pauses the screen, and it stays paused after the Guide closes.
                IAsyncResult box = Guide.BeginShowMessageBox(PlayerIndex.One, "Guide", "open", new[] { "OK" }, 0, MessageBoxIcon.None, null, null);
                frame("2");
                Guide.EndShowMessageBox(box);
                frame("2");
                Assert.True(screen.Paused);
                Assert.Equal(0.4f, screen.PlayTime, 4);
            }
            finally
            {
                ReleasePads();
            }
        }

        [Fact]
        public void PostProcessPassHandsTheMapsToTheEffectAndRestoresTheTarget()
        {
            GraphicsDevice device = new GraphicsDevice(800, 600);
            ContentManager content = TestGame.NewContent(device);
            TestScreen screen = new TestScreen(device, content);
            Effect effect = content.Load<Effect>(@"Shaders\SpecialEffects");
            RenderTarget2D dest = new RenderTarget2D(device, 640, 360, 1, SurfaceFormat.Color);
            RenderTarget2D color = new RenderTarget2D(device, 1280, 720, 1, SurfaceFormat.Color);
            RenderTarget2D glow = new RenderTarget2D(device, 320, 180, 1, SurfaceFormat.Color);
            Func<string, object> value = name => TestGame.Parameter(effect, name);

            screen.PostProcess("Bloom", dest, color, glow, null);

            Assert.Same(effect.Techniques["Bloom"], effect.CurrentTechnique);
            Assert.Equal(Matrix.CreateOrthographic(2, 1.125f, -1, 1), value("matViewProj"));
            Assert.Equal(new Vector2(1f / 1280, 1f / 720), value("PixelOffset"));
            Assert.Same(color.GetTexture(), value("ColorMap"));
            Assert.Equal(new Vector2(1f / 320, 1f / 180), value("EffectSample1PixelOffset"));
            Assert.Same(glow.GetTexture(), value("EffectMap1"));
            Assert.Null(value("EffectMap2"));
            Assert.Null(device.GetRenderTarget(0));
            Assert.Equal(800, device.Viewport.Width);

            // A later pass without an effect map unbinds the earlier one; one without a colour
            // map does nothing.
            screen.PostProcess("Blur", null, color, null, null);
            Assert.Null(value("EffectMap1"));
            screen.PostProcess("Glow", dest, null, glow, glow);
            Assert.Same(effect.Techniques["Blur"], effect.CurrentTechnique);
            Assert.Null(value("EffectMap1"));
            Assert.Null(device.GetRenderTarget(0));
        }

        // ---- Helpers ----

        private class TestScreen : DravaDorScreen
        {
            public TestScreen(GraphicsDevice device, ContentManager content) : base(device, content)
            {
                isPausable = true;
            }

            public bool Paused { get { return paused; } }
            public float PlayTime { get { return totalTime; } }

            public void PostProcess(string technique, RenderTarget2D dest, RenderTarget2D colorMap, RenderTarget2D effectMap1, RenderTarget2D effectMap2)
            {
                RenderPostProcess(technique, dest, colorMap, effectMap1, effectMap2);
            }
        }

        /// <summary>Keeps the world matrix the effect holds each time the sprite is drawn.</summary>
        private class RecordingSprite : Sprite
        {
            public readonly List<Matrix> Worlds = new List<Matrix>();

            public RecordingSprite(GraphicsDevice device) : base(device, null, Vector2.One)
            {
            }

            public override void Render(GraphicsDevice device, Effect effect)
            {
                Worlds.Add((Matrix)TestGame.Parameter(effect, "matWorld"));
            }
        }

        /// <summary>Leaves the four pads connected with nothing pressed, as the other tests expect.</summary>
        private static void ReleasePads()
        {
            for (int pad = 1; pad <= 4; pad++)
            {
                GamePad.Feed(pad.ToString());
                GamePad.SetVibration((PlayerIndex)(pad - 1), 0, 0);
            }
        }
    }
}
