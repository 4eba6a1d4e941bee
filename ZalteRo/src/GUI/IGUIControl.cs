/*
 * Defines what a GUI control must offer: an update step taking time and input, a render step, and
 * four state flags.
 */
namespace ZalteRo.GUI
{
    interface IGUIControl
    {
        void Update(float time, RalmeVel input);
        void Render(Microsoft.Xna.Framework.Graphics.GraphicsDevice device, Microsoft.Xna.Framework.Graphics.Effect effect);

        bool IsActive { get; }
        bool IsVisible { get; }
        bool IsPressed { get; }
        bool IsSelected { get; }
    }
}
