/*
 * Tile names a set of model IDs and collision model IDs and carries a collision surface that can
 * be set later. TileData holds the file names of models, collision meshes and color, normal and
 * mask maps as string arrays, with get/set properties for loading. Neither class copies or checks
 * the values it holds.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace ZalteRo
{
    public class Tile
    {
		private PolygonalRigidBody collisionSurface;
        private string name = "";
        /// <summary>
        /// These initial lists are replaced by whatever the constructor receives.
        /// </summary>
        private List<int> modelIDs = new List<int>();
        private List<int> collisionModelIDs = new List<int>();

        public Tile(string name, List<int> modelIDs, List<int> collisionModelIDs)
        {
            this.name = name;
            // The lists are stored as given, not copied, so later changes made by the caller show
            // up in this tile.
            this.modelIDs = modelIDs;
            this.collisionModelIDs = collisionModelIDs;
        }

        public string Name
        {
            get { return name; }
        }

        public List<int> ModelIDs
        {
            get { return modelIDs; }
        }

        public List<int> ColisionModelIDs
        {
            get { return collisionModelIDs; }
        }

		/// <summary>
		/// The constructor does not set this, so it stays null until assigned.
		/// </summary>
		public PolygonalRigidBody CollisionSurface
		{
			get { return collisionSurface; }
			set { collisionSurface = value; }
		}
    }

	/// <summary>
	/// TileData is a form of data used to load Tile objects.
	/// It contains references to files.
	/// </summary>
	public class TileData
	{
		private string name;
		/// <summary>
		/// The arrays are handed out and accepted as they are, so a caller changing an element
		/// changes the stored data.
		/// </summary>
		private string[] modelFilenames;
		private string[] collisionFilenames;
		private string[] colorMap;
		private string[] normalMap;
		private string[] maskMap;

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public string[] ModelFilenames
		{
			get { return modelFilenames; }
			set { modelFilenames = value; }
		}

		public string[] CollisionFilenames
		{
			get { return collisionFilenames; }
			set { collisionFilenames = value; }
		}

		public string[] ColorMap
		{
			get { return colorMap; }
			set { colorMap = value; }
		}

		public string[] NormalMap
		{
			get { return normalMap; }
			set { normalMap = value; }
		}

		public string[] MaskMap
		{
			get { return maskMap; }
			set { maskMap = value; }
		}
	}

}
