/*
 * Plain settings for a particle volume: shape, switches for random rotation, color, size and
 * image, range, particle size, rotation speed, colors, alpha, image cell and blending mode. All
 * are public fields with defaults.
 */
using Microsoft.Xna.Framework;
using System;

namespace ZalteRo
{
    /// <summary>
    /// Particle volumes are big, cubic clouds of moving particles.
    /// </summary>
    public class ParticleVolumeDescriptor
    {
        public ParticleVolumeShape volumeShape = ParticleVolumeShape.Cube;
        public bool Rotation_Random = true;
        public bool Image_RowProbabilityDecrease = true;
        public bool Image_ColumnProbabilityDecrease = true;
        public bool Color_Random = false;
        public bool Size_Random = false;
        public bool Image_Random = false;

        public float Range = 5000;
        public float Size = 50f;
        /// <summary>
        /// Pi/10 radians, about 0.314, or 18 degrees.
        /// </summary>
        public float Rotation_Speed = (float)Math.PI / 10f;

        public Vector3 Color = new Vector3(0.2f, 0.2f, 1.0f);
        public Vector3 minColor = new Vector3(0.75f, 0.75f, 0.75f);
        public float Alpha = 1.0f;

        /// <summary>
        /// Together these select one cell of a texture grid.
        /// </summary>
        public int imageRow = 0, imageColumn = 0;

        // when true, additive blending is used
        public bool additive = true;
    }
}
