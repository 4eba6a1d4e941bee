/*
 * Declares an internal class whose only member is an empty public constructor.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    class DravaDorData
    {
        #region Constructors
        public DravaDorData()
        {
        }
        #endregion
    }
}
