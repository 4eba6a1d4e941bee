/*
 * Drives a TestGame through its screens frame by frame with scripted pad presses, then checks
 * which screen is active and reads private fields through the TestGame reflection helpers. Most
 * tests build their own game, walk it from intro to menu, join screen and MainScreen, and call
 * Unload at the end so the loader threads stop. Static state on Guide and Console is swapped
 * inside try blocks and put back in finally, since later tests share it. The last test runs the
 * built executable as a separate process and feeds it a press script on standard input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Xunit;
using ZalteRo;

namespace Defense.Tests
{
    public class ScreenTests
    {
        [Fact]
        public void IntroHandsOverToTheMenuAfterTenSeconds()
        {
            TestGame game = new TestGame();
            // The two frame counts sit on either side of the ten-second handover: the intro is
            // still active after 290 frames and is gone after 20 more.
            game.Frames(290);
            Assert.Same(game.Intro, game.Screen);
            game.Frames(20);
            Assert.Same(game.Menu, game.Screen);
            game.Unload();
        }

        [Fact]
        public void MenuMovesOpensOverlaysAndGoesToTheJoinScreen()
        {
            TestGame game = new TestGame();
            game.ToMenu();
            // menuTrial is the trial-mode list, and currentSelection is the index of the
            // highlighted item.
            SelectionList menu = (SelectionList)TestGame.Field(game.Menu, "menuTrial");

            // A press is written as "pad button" or "pad LeftStick=x,y", with the pad numbered
            // from 1.
            game.Press("1 DPadDown");
            Assert.Equal(1, menu.currentSelection);
            game.Press("1 A");
            Assert.True((bool)TestGame.Field(game.Menu, "showInstructions"));
            game.Press("1 B");
            Assert.False((bool)TestGame.Field(game.Menu, "showInstructions"));

            // Pushing the stick down (y = -1) steps the selection like DPadDown, from 1 to 2.
            game.Press("1 LeftStick=0,-1");
            Assert.Equal(2, menu.currentSelection);
            game.Press("1 A");
            Assert.True((bool)TestGame.Field(game.Menu, "showControls"));
            // The closing A press is still held on the next frames: it must not pick CONTROLS again.
            game.Press("1 A");
            Assert.False((bool)TestGame.Field(game.Menu, "showControls"));
            Assert.Same(game.Menu, game.Screen);

            // Stick up and then DPadUp take the selection from 2 back to 0, the item that opens
            // the join screen.
            game.Press("1 LeftStick=0,1");
            game.Press("1 DPadUp");
            Assert.Equal(0, menu.currentSelection);
            game.Press("1 A");
            Assert.Same(game.Join, game.Screen);
            game.Unload();
        }

        [Fact]
        public void TrialMenuOffersBuyWhichAsksForSignInAndFullMenuExits()
        {
            TestGame game = new TestGame();
            game.ToMenu();
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Synchronized output lets text written from another thread reach the same writer,
            // because the sign-in note comes later and is polled for below.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                // Three steps down reach item 3 of the trial menu, the buy entry, which asks for a
                // purchase-capable profile.
                for (int i = 0; i < 3; i++)
                {
                    game.Press("1 DPadDown");
                }
                Assert.Equal(3, ((SelectionList)TestGame.Field(game.Menu, "menuTrial")).currentSelection);
                game.Press("1 A");
                Assert.Contains("You must be signed-in with a profile that allows you to make purchases.", output.ToString());
                // Polls for up to 40 × 100 ms = 4 s before the assert below decides.
                for (int wait = 0; wait < 40 && !output.ToString().Contains("[Guide sign-in]"); wait++)
                {
                    Thread.Sleep(100);
                }
                Assert.Contains("[Guide sign-in]", output.ToString());
                Assert.False(Guide.IsVisible);
                Assert.True(Guide.IsTrialMode);
                Assert.False(game.Exiting);

                // With trial mode off, the same three steps down land on the full menu's exit
                // entry, so A ends the game.
                Guide.SimulateTrialMode = false;
                for (int i = 0; i < 3; i++)
                {
                    game.Press("1 DPadDown");
                }
                game.Press("1 A");
                Assert.True(game.Exiting);
            }
            finally
            {
                // Guide.SimulateTrialMode is static, so it is set back to true for the other tests
                // even when an assert fails.
                Guide.SimulateTrialMode = true;
                Console.SetOut(console);
            }
            game.Unload();
        }

        [Fact]
        public void TrialMenuExitEndsTheGameAndUnloadStopsTheLoaders()
        {
            TestGame game = new TestGame();
            game.ToMenu();
            // In the trial menu the exit entry is four steps down.
            for (int i = 0; i < 4; i++)
            {
                game.Press("1 DPadDown");
            }
            game.Press("1 A");
            Assert.True(game.Exiting);
            game.Unload();
            // Each loader thread must end within 5 s of Unload.
            foreach (Thread loader in game.Loaders)
            {
                Assert.True(loader.Join(5000));
            }
        }

        [Fact]
        public void JoinScreenStartsTheGameWithTheJoinedPadsOrGoesBack()
        {
            TestGame game = new TestGame();
            game.ToMenu();
            // Pads 1 and 2 join, and then B on pad 1 leaves for the menu instead of starting.
            game.Press("1 A");
            game.Press("2 A");
            game.Press("1 B");
            Assert.Same(game.Menu, game.Screen);

            game.Press("1 A");
            Assert.Same(game.Join, game.Screen);
            game.Press("1 A");
            // Only pads 1 and 3 join, so playerPlaying is true at indexes 0 and 2, and only those
            // slots get a vehicle.
            game.Press("3 A");
            game.Press("1 Start");
            Assert.IsType<MainScreen>(game.Screen);
            Assert.Equal(new[] { true, false, true, false }, game.Join.playerPlaying);
            Assert.All(game.Loaders, loader => Assert.False(loader.IsAlive));
            Vehicle[] vehicles = (Vehicle[])TestGame.Field(game.Screen, "vehicles");
            Assert.NotNull(vehicles[0]);
            Assert.Null(vehicles[1]);
            Assert.NotNull(vehicles[2]);
            game.Unload();
        }

        [Fact]
        public void ThreePlayersSlowTheStepAndCapTurretsUntilASmallerGame()
        {
            TestGame game = new TestGame();
            game.StartGame(1, 2, 3);
            // Three players get a 500001-tick step (about 50 ms) and a cap of 2 turrets each. One
            // player gets 333334 ticks (about 33.3 ms) and a cap of 3, so the static cap is reset
            // when a smaller game starts.
            Assert.Equal(TimeSpan.FromTicks(500001), game.TargetElapsedTime);
            Assert.Equal(2, MainScreen.maxTurretPerPlayer);

            QuitToMenu(game);
            game.StartGame(1);
            Assert.Equal(TimeSpan.FromTicks(333334), game.TargetElapsedTime);
            Assert.Equal(3, MainScreen.maxTurretPerPlayer);
            game.Unload();
        }

        [Fact]
        public void StartPausesContinueResumesAndQuitGameReturnsToTheMenu()
        {
            TestGame game = new TestGame();
            MainScreen first = game.StartGame(1, 2);
            game.Press("1 Start");
            Assert.True((bool)TestGame.Field(first, "paused"));
            // On the pause menu, A on the first item resumes play.
            game.Press("1 A");
            Assert.False((bool)TestGame.Field(first, "paused"));

            QuitToMenu(game);
            Assert.Same(game.Menu, game.Screen);
            Assert.IsType<MainScreen>(game.StartGame(1));
            // Each start builds a fresh MainScreen rather than reusing the one that was quit.
            Assert.NotSame(first, game.Screen);
            game.Unload();
        }

        [Fact]
        public void WithNoDefenderLeftTheGameIsOverAndStartReturnsToTheMenu()
        {
            TestGame game = new TestGame();
            MainScreen screen = game.StartGame(1);
            ((Vehicle[])TestGame.Field(screen, "vehicles"))[0].lives = 0;
            foreach (IEntity defender in new List<IEntity>((List<IEntity>)TestGame.Field(screen, "goodGuys")))
            {
                defender.ReceiveDamage(null, 10000);
            }
            game.Frames(2);
            Assert.True((bool)TestGame.Field(screen, "gameOver"));
            // The game-over screen stays up on its own, and a Start from pad 2, which never
            // joined, returns to the menu.
            game.Frames(5);
            Assert.Same(screen, game.Screen);
            game.Press("2 Start");
            Assert.Same(game.Menu, game.Screen);
            game.Unload();
        }

        /// <summary>
        /// Counts DrawLoadingStatus calls in place of drawing, so a frame shows whether the loading
        /// status was drawn.
        /// </summary>
        class LoadingScreen : DravaDorScreen
        {
            public int loadingStatusDrawn;

            public LoadingScreen(GraphicsDevice device, ContentManager content) : base(device, content)
            {
            }

            public override void DrawLoadingStatus()
            {
                loadingStatusDrawn++;
            }
        }

        [Fact]
        public void TheLoadingStatusIsDrawnWhileALoaderRuns()
        {
            TestGame game = new TestGame();
            // With every loader done, a frame draws no loading status.
            game.WaitForLoaders();
            LoadingScreen screen = new LoadingScreen(game.GraphicsDevice, game.Content);
            TestGame.SetField(game, "activeScreen", screen);
            game.Frame();
            Assert.Equal(0, screen.loadingStatusDrawn);

            ManualResetEvent release = new ManualResetEvent(false);
            // A thread blocked on the event stands in as a running loader in loadThread2, so one
            // frame draws the status once. Set and Join then let it end.
            Thread loader = new Thread(() => release.WaitOne());
            loader.Start();
            TestGame.SetField(game, "loadThread2", loader);
            game.Frame();
            Assert.Equal(1, screen.loadingStatusDrawn);
            release.Set();
            loader.Join();
            game.Unload();
        }

        /// <summary>
        /// Start pauses, one step down selects QUIT GAME, and A confirms.
        /// </summary>
        static void QuitToMenu(TestGame game)
        {
            game.Press("1 Start");
            game.Press("1 DPadDown");
            game.Press("1 A");
        }

        [Fact]
        public void TheStartCommandRunsFromIntroThroughAGameToExit()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "Defense.exe");
            start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardError = true;
            // MONO_IOMAP=all makes Mono match file paths without regard to case and slash
            // direction.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process game = Process.Start(start))
            {
                string[] script =
                {
                    "13", "1 A", "1", "1 A", "1", "2 A", "2", "1 Start", "1", // menu PLAY, join 1 and 2, start
                    "2", "1 Start", "1", "1 DPadDown", "1", "1 A", "1",        // pause, QUIT GAME
                    "1", "1 DPadDown", "1", "1 DPadDown", "1", "1 DPadDown", "1", "1 DPadDown", "1", "1 A" // EXIT
                };
                // script[0] is the number of seconds to wait for startup. Each later line is sent
                // on its own, followed by a pause of 1000 ms for one-character lines and 300 ms
                // for presses.
                Thread.Sleep(TimeSpan.FromSeconds(int.Parse(script[0])));
                for (int i = 1; i < script.Length; i++)
                {
                    game.StandardInput.WriteLine(script[i]);
                    game.StandardInput.Flush();
                    Thread.Sleep(script[i].Length == 1 ? 1000 : 300);
                }
                // The game has 20 s to exit with code 0, and its error output is shown if it does
                // not.
                Assert.True(game.WaitForExit(20000), game.StandardError.ReadToEnd());
                Assert.Equal(0, game.ExitCode);
            }
        }
    }
}
