/*
 * XNA content reader that builds an ArticulatedModel from the ContentReader through its
 * constructor and ignores existingInstance.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace ZalteRo
{
    public class ArticulatedModelReader : ContentTypeReader<ArticulatedModel>
    {
        protected override ArticulatedModel Read(ContentReader input, ArticulatedModel existingInstance)
        {
            return new ArticulatedModel(input);
        }
    }
}
