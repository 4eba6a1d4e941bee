using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;
using ZalteRo;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Defense.Tests
{
    /// <summary>
    /// The game as Program.Main builds it, started as Game.Run starts it (device, Initialize,
    /// LoadContent with its two loader threads), but stepped frame by frame at the fixed step.
    /// </summary>
    public class TestGame : DefenseGame
    {
        public TestGame()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            for (int pad = 1; pad <= 4; pad++)
            {
                GamePad.Feed(pad.ToString());
            }
            Initialize();
        }

        public DravaDorScreen Screen { get { return activeScreen; } }
        public IntroScreen Intro { get { return introScreen; } }
        public MainMenuScreen Menu { get { return mainMenuScreen; } }
        public PlayerLoadScreen Join { get { return playerLoadScreen; } }
        public MainScreen Game { get { return mainScreen; } }
        public DravaDorPlayers Players { get { return players; } }
        public System.Threading.Thread[] Loaders { get { return new[] { loadThread, loadThread2 }; } }

        public bool Exiting { get { return (bool)Field(this, "exitRequested"); } }

        public void Frame()
        {
            GameTime time = new GameTime(TimeSpan.Zero, TargetElapsedTime, TimeSpan.Zero, TargetElapsedTime);
            Update(time);
            Draw(time);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Frame();
            }
        }

        /// <summary>Holds the pad state given for three frames, as a short press does, then releases the pad for one.</summary>
        public void Press(string line)
        {
            Hold(line, 3);
            Frame();
        }

        /// <summary>Holds the pad state given for the frames given, then releases the pad.</summary>
        public void Hold(string line, int frames)
        {
            GamePad.Feed(line);
            Frames(frames);
            GamePad.Feed(line.Split(' ')[0]);
        }

        public void WaitForLoaders()
        {
            loadThread.Join();
            loadThread2.Join();
        }

        public void Unload()
        {
            UnloadContent();
        }

        /// <summary>Skips the intro (about 10 s of frames) and shows the menu for a frame.</summary>
        public void ToMenu()
        {
            while (activeScreen == introScreen)
            {
                Frame();
            }
            Frame();
        }

        /// <summary>From the menu: PLAY, join the pads given, Start.</summary>
        public MainScreen StartGame(params int[] pads)
        {
            ToMenu();
            Press("1 A");
            foreach (int pad in pads)
            {
                Press(pad + " A");
            }
            Press("1 Start");
            Frames(2);
            return mainScreen;
        }

        /// <summary>Holds the spawner back: no wave starts and no enemy spawns until a test says so.</summary>
        public void HoldWaves()
        {
            object spawn = Field(mainScreen, "enemySpawn");
            SetField(spawn, "waveTimer", 1000f);
            SetField(spawn, "waveSpawnCount", -1);
        }

        /// <summary>Flat snow under the arena, as the real height map gives (the blank one has none).</summary>
        public void LayGround()
        {
            ArticulatedModel snow = EntityFactory.Instance.GetModel("Snow");
            SetField(snow, "min", new Vector3(-300, 0, -300));
            SetField(snow, "max", new Vector3(300, 0, 300));
            Color[] flat = new Color[256 * 256];
            for (int i = 0; i < flat.Length; i++)
            {
                flat[i] = new Color((byte)128, (byte)128, (byte)255, (byte)8);
            }
            ((RenderTarget2D)Field(MainScreen.snowfield, "normalMap")).GetTexture().SetData(flat);
        }

        /// <summary>Marks every enemy dead, and lets MainScreen take them out.</summary>
        public void ClearEnemies()
        {
            foreach (IEntity enemy in (List<IEntity>)Field(mainScreen, "badGuys"))
            {
                SetField(enemy, "isDead", true);
            }
            Frames(2);
        }

        /// <summary>The copied Content folder, for a stand-in device made by a test.</summary>
        public static ContentManager NewContent(GraphicsDevice device)
        {
            return new ContentManager(new DeviceService { GraphicsDevice = device }, "Content");
        }

        public static Effect NewEffect(GraphicsDevice device)
        {
            return NewContent(device).Load<Effect>("Shaders\\normalmapping");
        }

        /// <summary>The last value the library set on the effect's parameter.</summary>
        public static object Parameter(Effect effect, string name)
        {
            return Field(effect.Parameters[name], "Value");
        }

        private class DeviceService : IServiceProvider, IGraphicsDeviceService
        {
            public GraphicsDevice GraphicsDevice { get; set; }

            public object GetService(Type serviceType)
            {
                return serviceType == typeof(IGraphicsDeviceService) ? this : null;
            }
        }

        /// <summary>Equal to three decimals in each part.</summary>
        public static void AssertNear(Vector3 expected, Vector3 actual)
        {
            Xunit.Assert.Equal(expected.X, actual.X, 3);
            Xunit.Assert.Equal(expected.Y, actual.Y, 3);
            Xunit.Assert.Equal(expected.Z, actual.Z, 3);
        }

        public static object Field(object target, string name)
        {
            return FieldInfo(target.GetType(), name).GetValue(target);
        }

        public static void SetField(object target, string name, object value)
        {
            FieldInfo(target.GetType(), name).SetValue(target, value);
        }

        static FieldInfo FieldInfo(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field;
                }
            }
            throw new MissingFieldException(name);
        }
    }
}
