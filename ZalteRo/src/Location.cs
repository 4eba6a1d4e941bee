/*
 * Holds an object's position, orientation, scale and radius, and combines the first three into a
 * world matrix. Radius plays no part in that matrix.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    public class Location : ILocatable
    {
        private Vector3 position;
        private Vector3 scale;
        private float radius;
        private Matrix orientation = Matrix.Identity;

        public Location()
        {
        }

        /// <summary>
        /// Constructors without a scale leave it at Vector3.Zero, so WorldTransformation collapses
        /// every point onto Position until Scale is set.
        /// </summary>
        public Location(Vector3 position)
        {
            this.position = position;
        }

        public Location(Vector3 position, Matrix orientation)
        {
            this.position = position;
            this.orientation = orientation;
        }

        public Location(Vector3 position, Matrix orientation, float scale)
        {
            this.position = position;
            this.orientation = orientation;
            this.scale = new Vector3(scale, scale, scale);
        }

        public Location(Vector3 position, Matrix orientation, Vector3 scale)
        {
            this.position = position;
            this.orientation = orientation;
            this.scale = scale;
        }

        /// <summary>
        /// Zero is one shared instance of a class, so changing its properties changes them for
        /// every holder.
        /// </summary>
        public static Location Zero = new Location();

        public Vector3 Position
        {
            get { return position; }
            set { position = value; }
        }
        public Matrix Orientation
        {
            get { return orientation; }
            set { orientation = value; }
        }
        public Vector3 Scale
        {
            get { return scale; }
            set { scale = value; }
        }
        public float Radius
        {
            get { return radius; }
            set { radius = value; }
        }

        public Matrix WorldTransformation
        {
            get
            {
                Matrix trans = Matrix.CreateTranslation(position);
                Matrix s = Matrix.CreateScale(scale);

                // With XNA's row vectors this scales, then rotates, then translates. Scale 2 at
                // position (5, 0, 0) with identity orientation maps local (1, 0, 0) to (7, 0, 0).
                return s*orientation * trans;
            }
        }

    }
}
