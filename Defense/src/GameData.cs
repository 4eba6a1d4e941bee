/*
 * Declares a GameData class whose only member is an empty public parameterless constructor.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using System.Xml.Serialization;
using ZalteRo;

namespace Defense
{
    public class GameData
    {
        public GameData()
        {

        }
    }
}
