/*
 * Holds four camera values (near, far, field of view and screen ratio) with plain get/set
 * properties that store and return them unchanged.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ZalteRo
{
    /// <summary>
    /// As a struct, assigning it copies all four values, so setting a property on a copy leaves the
    /// original unchanged.
    /// </summary>
    public struct CameraSettings
    {
        private float near;
        private float far;
        private float fov;
        private float screenRatio;

        /// <summary>
        /// Values are stored exactly as passed, with no range or ordering checks between near and
        /// far.
        /// </summary>
        public CameraSettings(float near, float far, float FoV, float screenRatio)
        {
            this.near = near;
            this.far = far;
            fov = FoV;
            this.screenRatio = screenRatio;
        }

        public float Near
        {
            get { return near; }
            set { near = value; }
        }

        public float Far
        {
            get { return far; }
            set { far = value; }
        }

        public float FoV
        {
            get { return fov; }
            set { fov = value; }
        }

        public float ScreenRatio
        {
            get { return screenRatio; }
            set { screenRatio = value; }
        }
    }
}
