/*
 * A button container type whose constructor does nothing.
 */
namespace ZalteRo.GUI
{
    public class ButtonCollection
    {
        public ButtonCollection()
        {

        }
    }
}
