/*
 * XNA content reader that builds an ArticulatedBone from the ContentReader through its constructor
 * and ignores existingInstance.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace ZalteRo
{
    public class ArticulatedBoneReader : ContentTypeReader<ArticulatedBone>
    {
        protected override ArticulatedBone Read(ContentReader input, ArticulatedBone existingInstance)
        {
            return new ArticulatedBone(input);
        }
    }
}
