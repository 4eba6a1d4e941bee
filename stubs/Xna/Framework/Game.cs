// A stand-in for XNA Framework 3.1: Game runs Initialize, then Update and Draw at a fixed step in
// real time until Exit, then UnloadContent. There is no window; pads come from standard input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework
{
    public class GameServiceContainer : IServiceProvider
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void AddService(Type type, object provider)
        {
            lock (services)
                services.Add(type, provider);
        }

        public void RemoveService(Type type)
        {
            lock (services)
                services.Remove(type);
        }

        public object GetService(Type serviceType)
        {
            object service;
            lock (services)
                services.TryGetValue(serviceType, out service);
            return service;
        }
    }

    public class Game : IDisposable
    {
        internal GraphicsDeviceManager graphicsDeviceManager;
        private volatile bool exitRequested;
        private TimeSpan targetElapsedTime = TimeSpan.FromTicks(166667);

        public Game()
        {
            Services = new GameServiceContainer();
            Components = new GameComponentCollection();
            Content = new ContentManager(Services);
            Window = new GameWindow();
            IsFixedTimeStep = true;
        }

        public GameServiceContainer Services { get; private set; }
        public GameComponentCollection Components { get; private set; }
        public ContentManager Content { get; set; }
        public GameWindow Window { get; private set; }
        /// <summary>Kept as set; the game sets it true, and Run always steps at TargetElapsedTime.</summary>
        public bool IsFixedTimeStep { get; set; }

        public TimeSpan TargetElapsedTime
        {
            get { return targetElapsedTime; }
            set
            {
                if (value <= TimeSpan.Zero)
                    throw new ArgumentOutOfRangeException("value", "The target elapsed time must be positive.");
                targetElapsedTime = value;
            }
        }

        public GraphicsDevice GraphicsDevice
        {
            get
            {
                IGraphicsDeviceService service = (IGraphicsDeviceService)Services.GetService(typeof(IGraphicsDeviceService));
                if (service == null)
                    throw new InvalidOperationException("No graphics device service is registered.");
                return service.GraphicsDevice;
            }
        }

        public void Run()
        {
            // Starts reading pad lines from standard input; the reader thread runs until standard
            // input ends.
            GamePad.StartStandardInputReader();
            if (graphicsDeviceManager != null)
                graphicsDeviceManager.CreateDevice();
            try
            {
                Initialize();

                Stopwatch clock = Stopwatch.StartNew();
                TimeSpan totalGameTime = TimeSpan.Zero;
                TimeSpan lastRealTime = TimeSpan.Zero;
                TimeSpan nextDue = TimeSpan.Zero;
                while (!exitRequested)
                {
                    TimeSpan now = clock.Elapsed;
                    if (now < nextDue)
                    {
                        Thread.Sleep(nextDue - now);
                        continue;
                    }
                    // A step more than one late is not caught up; the game time loses it.
                    bool runningSlowly = now - nextDue > TargetElapsedTime;
                    // XNA instead runs extra Updates without Draw to catch up.
                    if (runningSlowly)
                        nextDue = now;

                    totalGameTime += TargetElapsedTime;
                    GameTime gameTime = new GameTime(now, now - lastRealTime, totalGameTime, TargetElapsedTime, runningSlowly);
                    lastRealTime = now;

                    Update(gameTime);
                    if (exitRequested)
                        break;
                    Draw(gameTime);
                    nextDue += TargetElapsedTime;
                }
            }
            finally
            {
                UnloadContent();
            }
        }

        public void Exit()
        {
            exitRequested = true;
        }

        protected virtual void Initialize()
        {
            // Components added after this are never initialized, unlike XNA, which initializes a
            // component added while the game runs.
            foreach (IGameComponent component in new List<IGameComponent>(Components))
                component.Initialize();
            LoadContent();
        }

        protected virtual void LoadContent()
        {
        }

        protected virtual void UnloadContent()
        {
        }

        protected virtual void Update(GameTime gameTime)
        {
            // Components update in collection order, as this stub has no UpdateOrder, which XNA
            // sorts by.
            foreach (IGameComponent component in new List<IGameComponent>(Components))
            {
                IUpdateable updateable = component as IUpdateable;
                if (updateable != null && updateable.Enabled)
                    updateable.Update(gameTime);
            }
        }

        /// <summary>
        /// Draws nothing, unlike XNA's Game.Draw, which draws the drawable components.
        /// </summary>
        protected virtual void Draw(GameTime gameTime)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;
            foreach (IGameComponent component in new List<IGameComponent>(Components))
            {
                IDisposable disposable = component as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
            if (Content != null)
                Content.Dispose();
            if (graphicsDeviceManager != null)
                graphicsDeviceManager.Dispose();
        }
    }
}
