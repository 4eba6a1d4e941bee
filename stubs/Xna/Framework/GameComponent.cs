// A stand-in for XNA Framework 3.1: game components, only as the project uses them.
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework
{
    public interface IGameComponent
    {
        void Initialize();
    }

    public interface IUpdateable
    {
        bool Enabled { get; }
        void Update(GameTime gameTime);
    }

    /// <summary>
    /// Raises no ComponentAdded or ComponentRemoved events, unlike XNA's collection.
    /// </summary>
    public class GameComponentCollection : Collection<IGameComponent>
    {
    }

    public class GameComponent : IGameComponent, IUpdateable, System.IDisposable
    {
        public GameComponent(Game game)
        {
            Game = game;
            Enabled = true;
        }

        public Game Game { get; private set; }
        public bool Enabled { get; set; }

        public virtual void Initialize()
        {
        }

        public virtual void Update(GameTime gameTime)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
