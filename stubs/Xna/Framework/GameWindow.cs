// A stand-in for XNA Framework 3.1: there is no window; the title is only kept.
namespace Microsoft.Xna.Framework
{
    public class GameWindow
    {
        internal GameWindow()
        {
            Title = "";
        }

        public string Title { get; set; }
    }
}
