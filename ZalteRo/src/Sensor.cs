/*
 * Holds one ray query, made up of an origin, a direction and a range, together with the last hit
 * found for it: the point, the normal, the distance and the body. Clear resets the hit data but
 * keeps the ray and range.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    public class Sensor
    {
        private Ray ray = new Ray();
        private float range = float.PositiveInfinity;
        private bool hit = false;
        private Vector3 result = Vector3.Zero;
        private Vector3 normal = Vector3.Zero;
        /// <summary>
        /// Infinity stands for no hit yet.
        /// </summary>
        private float distance = float.PositiveInfinity;
        private IRigidBody who = null;

        public void Clear()
        {
            result = Vector3.Zero;
            hit = false;
            // Clear sets the normal to Up, while a new sensor starts with zero.
            normal = Vector3.Up;
            distance = float.PositiveInfinity;
            who = null;
        }

        public Ray Ray
        {
            get { return ray; }
            set { ray = value; }
        }

        public float Range
        {
            get { return range; }
            set { range = value; }
        }

        public Vector3 Position
        {
            get { return ray.Position; }
            set {
                // Ray is a struct kept in a field, so this assignment edits the stored ray.
                // Setting a member through the Ray property would only change a copy.
                ray.Position = value;
            }
        }

        public Vector3 Direction
        {
            get { return ray.Direction; }
            set {
                ray.Direction = value;
            }
        }

        public bool Hit
        {
            get { return hit; }
            set { hit = value; }
        }

        public Vector3 Result
        {
            get { return result; }
            set { result = value; }
        }

        public Vector3 Normal
        {
            get { return normal; }
            set { normal = value; }
        }

        public float Distance
        {
            get { return distance; }
            set { distance = value; }
        }

        public IRigidBody Who
        {
            get { return who; }
            set { who = value; }
        }
    }
}
