#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
#endregion

namespace ZalteRo
{
    /// <summary>
    /// Base class of a restraint, which is a force exerted by world obstacles.
    /// The simplest type is effectively gravity while remaing on or above the ground.
    /// </summary>
    public class Restraint
    {
        /// <summary>
        /// The direction of the restraint.
        /// </summary>
        public Vector3 direction;

        /// <summary>
        /// Directional restraints vs. restraints defined by bounding volumes
        /// that may change over time.
        /// </summary>
        public RestraintType type;

        /// <summary>
        /// Constructor for a user-defined type.
        /// </summary>
        /// <param name="type"></param>
        public Restraint(RestraintType type, Vector3 direction)
        {
            this.type = type;
            this.direction = direction;
        }

        /// <summary>
        /// Constructor for a simple directional type of restraint.
        /// </summary>
        /// <param name="direction"></param>
        public Restraint(Vector3 direction)
        {
            // Direction is stored as given, without normalising, so its length carries through to
            // whatever uses it.
            this.type = RestraintType.Directional;
            this.direction = direction;
        }
    }
}
