/*
 * Lets the XNA content pipeline load an Animation by passing the ContentReader to Animation's
 * constructor; existingInstance is not used.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace ZalteRo
{
    public class AnimationReader : Microsoft.Xna.Framework.Content.ContentTypeReader<Animation>
    {
        protected override Animation Read(Microsoft.Xna.Framework.Content.ContentReader input, Animation existingInstance)
        {
            return new Animation(input);
        }
    }
}
