using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace ZalteRo
{
    /// <summary>
    /// The TiledEnvironment represents a tile-based environment loaded from .xml files
    /// </summary>
    public class TiledEnvironment : RigidBody
    {
        // The integer reference to the Tile in the map
        private int[,] tileMap;

        // The width and height of the environment
        private int width = 16;
        private int height = 16;

        // The dimensions of each tile
        private float tileSize = 300;

        // The sorted lists of the Models and Textures used
        private SortedList<string, ArticulatedModel> models = new SortedList<string, ArticulatedModel>();
        private SortedList<string, ArticulatedModel> collisionModels = new SortedList<string, ArticulatedModel>();
        private SortedList<string, Texture> textures = new SortedList<string, Texture>();
        private SortedList<string, Tile> tiles = new SortedList<string, Tile>();

        // The last query ID of the physics engine
        private int lastQueryID = -1;

        /// <summary>
        /// Constructs a TiledEnvironment
        /// </summary>
        public TiledEnvironment()
        {
            // Set the depths of collision detection
            this.broadPhaseDepth = CollisionDepth.Sphere;
            this.narrowPhaseDepth = CollisionDepth.Triangles;

            // This object is entirely static
            this.IsStatic = true;
            UpdateCollisionVolumes(lastQueryID);
        }

        /// <summary>
        /// Renders the tiled environment
        /// </summary>
        /// <param name="device">The Graphics device to draw</param>
        /// <param name="effect">The effect used to draw the models</param>
        /// <param name="frustum">The BoundingFrustum with which to cull out tiles not in view</param>
        public void Render(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
        {
            // The grid is centred half a tile before the world origin, so with the default 16 by
            // 16 tiles of 300 units, tile (0,0) sits at (-2400, 0, -2400) and tile (15,15) at
            // (2100, 0, 2100).
            for (int I = 0; I < width; I++)
                for (int J = 0; J < height; J++)
                    if (tileMap[I, J] >= 0)
                    {
                        // Calculate the center of the tile
                        Vector3 tilePos = new Vector3(PosX(I), 0.0f, PosY(J));

                        // Ensure that the tile is in view
                        ContainmentType inFrustum = frustum.Contains(new BoundingSphere(tilePos,
                            (float)(Math.Sqrt(Math.Pow(tileSize * 0.5, 2.0) + Math.Pow(tileSize * 0.5, 2.0)))));
                        // Disjoint is the only result skipped, so a tile partly in view is still
                        // drawn in full.
                        if ((inFrustum == ContainmentType.Contains) || (inFrustum == ContainmentType.Intersects))
                        {
                            // Draw each model in the tile
                            foreach (int modelID in tiles.Values[tileMap[I, J]].ModelIDs)
                            {
                                // Every model of a tile shares the tile's translation; the world
                                // matrix is set before each model because a model's Render call
                                // may change effect state.
                                effect.Parameters["matWorld"].SetValue(Matrix.CreateTranslation(tilePos));
                                // ModelIDs hold positions in the sorted models list, so they stay
                                // valid only while no model is added or removed after LoadTileSet
                                // resolved them.
                                models.Values[modelID].Render(device, effect, null);
                            }
                        }
                    }
        }

        /// <summary>
        /// Calculates the tile index based on the horizontal coordinates
        /// </summary>
        private int IndexI(float X)
        {
            // Inverse of PosX with truncation toward zero, then clamped; with width 16 and tile
            // size 300, X = 450 gives 1.5 + 8 = 9.5, so I = 9. Any position off the grid maps to
            // an edge tile instead of failing.
            int I = (int)(X / tileSize + width * 0.5f);
            if (I < 0) I = 0;
            if (I >= width) I = width - 1;
            return I;
        }

        /// <summary>
        /// Calculates the tile index based on the depth coordinates
        /// </summary>
        private int IndexJ(float Y)
        {
            // Same mapping as IndexI on the depth axis; the caller passes the world Z coordinate
            // here, because the map's second axis lies along Z.
            int J = (int)(Y / tileSize + height * 0.5f);
            if (J < 0) J = 0;
            if (J >= height) J = height - 1;
            return J;
        }

        /// <summary>
        /// Calculates the world space coordinates of the tile based on the X tile index
        /// </summary>
        private float PosX(int I)
        {
            // Returns the coordinate of the tile's index point, shifted by half the grid width so
            // tile width/2 sits at zero.
            return (I - width * 0.5f) * tileSize;
        }

        /// <summary>
        /// Calculates the world space coordinates of the tile based on the Y tile index
        /// </summary>
        private float PosY(int J)
        {
            // Same as PosX along Z, using height.
            return (J - height * 0.5f) * tileSize;
        }

        /// <summary>
        /// Loads the environment files
        /// </summary>
        /// <param name="worldFile">The .xml file that represents the environment</param>
        /// <param name="tileSetFile">The .xml file that represents the tiles that make up the environment</param>
        /// <param name="device">A graphics device that can be used to initialize graphics objects</param>
        /// <param name="contentManager">A content manager used to Load textures that do not have built-in load methods</param>
        public void Load(string worldFile, string tileSetFile, GraphicsDevice device, ContentManager contentManager)
        {
            try
            {
                // The tile set must be loaded before the world file, because LoadWorld resolves
                // tile names against the tiles list built here.
                LoadTileSet(tileSetFile, device, contentManager);
                foreach (Tile tile in tiles.Values)
                {
                    // Create a static rigid body
                    List<Triangle> triangles = new List<Triangle>();
                    // Each tile's collision triangles are merged into one rigid body in tile-local
                    // space; GetTriangles moves them to the tile position on every query.
                    foreach (int modelID in tile.ColisionModelIDs)
                        triangles.AddRange(collisionModels.Values[modelID].Triangles);
                    tile.CollisionSurface = new PolygonalRigidBody(triangles);
                }
            }
            catch (Exception e)
            {
                // The inner exception carries the actual parse or load failure; this wrapper only
                // reports which of the two files failed.
                throw new Exception("Error loading Tile Set", e);
            }

            try
            {
                LoadWorld(worldFile);
            }
            catch (Exception e)
            {
                throw new Exception("Error loading World File", e);
            }
            // The bounding sphere depends on width and height, which LoadWorld has just replaced,
            // so it must be recomputed here.
            UpdateCollisionVolumes(lastQueryID);
        }

        /// <summary>
        /// Loads the tile set 
        /// </summary>
        /// <param name="tileSetFile">The .xml file that represents the tiles that make up the environment</param>
        /// <param name="device">A graphics device that can be used to initialize graphics objects</param>
        /// <param name="contentManager">A content manager used to load textures that do not have built-in load methods</param>
        private void LoadTileSet(string tileSetFile, GraphicsDevice device, ContentManager contentManager)
        {
            // Basic data structure used to represent a tile
            Dictionary<string, TileData> tileData = new Dictionary<string, TileData>();

            // Read the tile specification (.xml) file
            // This tells us what models will make up each tile, as well as its appearance
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while the XML is
            // parsed.
            doc.XmlResolver = null;
            doc.Load(tileSetFile);
            // Every Tile needs a Name attribute and every ModelInfo a Model element; a missing one
            // throws a NullReferenceException, which Load wraps. A duplicate Name makes
            // Dictionary.Add throw.
            foreach (XmlNode tileNode in doc.SelectNodes("/TileSet/Tile"))
            {
                // Get the name of the tile
                // The rest of the environment files will reference the tiles by this name
                string name = tileNode.Attributes["Name"].Value;

                // Create a new tile data object
                TileData newTile = new TileData();
                newTile.Name = name;

                // Get the number of different models in the tile
                XmlNodeList modelInfo = tileNode.SelectNodes("ModelInfo");

                // Set the arrays to the proper sizes
                // Collision, Color, Normal, and Mask maps are optional, but we store them with default values if not found
                newTile.ModelFilenames = new string[modelInfo.Count];
                newTile.CollisionFilenames = new string[modelInfo.Count];
                newTile.ColorMap = new string[modelInfo.Count];
                newTile.NormalMap = new string[modelInfo.Count];
                newTile.MaskMap = new string[modelInfo.Count];

                for (int I = 0; I < modelInfo.Count; I++)
                {
                    // Set these to empty for default
                    newTile.CollisionFilenames[I] = string.Empty;
                    newTile.ColorMap[I] = string.Empty;
                    newTile.NormalMap[I] = string.Empty;
                    newTile.MaskMap[I] = string.Empty;

                    // Read in the required model files
                    // Assume that they are stored in the Content directory, so append "Content\\" to the front
                    newTile.ModelFilenames[I] = "Content\\" + modelInfo[I].SelectSingleNode("Model").InnerText;

                    // Now check for the non-required model files
                    if (modelInfo[I].SelectSingleNode("Collision") != null)
                        newTile.CollisionFilenames[I] = "Content\\" + modelInfo[I].SelectSingleNode("Collision").InnerText;
                    if (modelInfo[I].SelectSingleNode("Color") != null)
                        newTile.ColorMap[I] = "Content\\" + modelInfo[I].SelectSingleNode("Color").InnerText;
                    if (modelInfo[I].SelectSingleNode("Normal") != null)
                        newTile.NormalMap[I] = "Content\\" + modelInfo[I].SelectSingleNode("Normal").InnerText;
                    if (modelInfo[I].SelectSingleNode("Mask") != null)
                        newTile.MaskMap[I] = "Content\\" + modelInfo[I].SelectSingleNode("Mask").InnerText;
                }

                // Add this new Tile to the dictionary
                tileData.Add(name, newTile);
            }

            // Once the file is done reading in, set up the Textures, Models, and Tiles
            tiles.Clear();
            // Clearing the caches invalidates every index stored in earlier tiles, so all tiles
            // are rebuilt from the file below. collisionModels is not cleared here, so it keeps
            // collision models from earlier loads.
            models.Clear();
            textures.Clear();

            // Transform each tile into and add it to the appropriate existing lists
            List<StringTile> tilesWithStringReferences = new List<StringTile>();
            foreach (TileData td in tileData.Values)
            {
                // Store the filenames as strings
                List<string> stringModelIDs = new List<string>();
                List<string> stringCollisionModelIDs = new List<string>();
                // Add each model, and its corresponding textures
                for (int I = 0; I < td.ModelFilenames.Length; I++)
                {
                    // Add the model
                    string modelFile = td.ModelFilenames[I];
                    string collisionModelFile = td.CollisionFilenames[I];
                    string colorMapFile = td.ColorMap[I];
                    string normalMapFile = td.NormalMap[I];
                    string maskMapFile = td.MaskMap[I];
                    // Models are cached by path, so a model used by several tiles is loaded and
                    // initialised only once. An extension other than .fbx or .atm leaves the model
                    // null, and Init then throws.
                    ArticulatedModel newModel = AddModel(modelFile, device);
                    Texture colorMap = null;
                    Texture normalMap = null;
                    Texture maskMap = null;
                    // Add the collision model if one exists
                    if (collisionModelFile != string.Empty)
                    {
                        AddCollisionModel(collisionModelFile);
                        stringCollisionModelIDs.Add(collisionModelFile);
                    }

                    // Add the Textures and set them
                    if (colorMapFile != string.Empty)
                        colorMap = AddTexture(colorMapFile, device, contentManager);
                    if (normalMapFile != string.Empty)
                        normalMap = AddTexture(normalMapFile, device, contentManager);
                    if (maskMapFile != string.Empty)
                        maskMap = AddTexture(maskMapFile, device, contentManager);
                    // When the same model file is listed more than once, each listing calls
                    // InitTextures on the one shared instance, so the textures of the last listing
                    // read are the ones kept.
                    newModel.InitTextures(colorMap, normalMap, maskMap, null);
                    stringModelIDs.Add(modelFile);
                }

                // We have to do this, because model lists aren't intialized until all the data is read
                tilesWithStringReferences.Add(new StringTile(td.Name, stringModelIDs, stringCollisionModelIDs));
            }

            // Turn each stringTile into a viable Tile by setting its ModelIDs to the index in the SortedList of where
            // that model is stored
            foreach (StringTile stringTile in tilesWithStringReferences)
            {
                List<int> modelIDs = new List<int>();
                List<int> collisionModelIDs = new List<int>();
                foreach (string fileName in stringTile.ModelIDs)
                    modelIDs.Add(models.IndexOfKey(fileName));
                foreach (string fileName in stringTile.ColisionModelIDs)
                    collisionModelIDs.Add(collisionModels.IndexOfKey(fileName));

                // Add the StringTile as a Tile
                tiles.Add(stringTile.Name, new Tile(stringTile.Name, modelIDs, collisionModelIDs));
            }
        }

        /// <summary>
        /// Loads the .xml file representing the environment
        /// </summary>
        /// <param name="worldFile">The environment .xml file</param>
        private void LoadWorld(string worldFile)
        {
            // Load the independent .xml file that defines the positions of Tiles in the world
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(worldFile);
            XmlNode worldSection = doc.SelectSingleNode("/WorldData/World");

            // Gather the initial dimensions of the world
            width = int.Parse(worldSection.Attributes["Width"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            height = int.Parse(worldSection.Attributes["Height"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);

            // Each row is a comma delimited list of tiles
            string[,] stringTileMap = new string[width, height];
            int J = 0;
            foreach (XmlNode rowNode in worldSection.SelectNodes("Row"))
            {
                // Cell text is used exactly as written, so spaces around the commas become part of
                // the tile name and the lookup fails. A row holding more than Width cells, or more
                // than Height rows, throws IndexOutOfRangeException.
                string[] rowTiles = rowNode.InnerText.Split(",".ToCharArray());
                int I = 0;
                foreach (string rowTile in rowTiles)
                {
                    stringTileMap[I, J] = rowTile;
                    I++;
                }
                J++;
            }

            // The map stores the index of the tile in the SortedList
            tileMap = new int[width, height];
            J = 0;
            for (J = 0; J < width; J++)
                for (int I = 0; I < height; I++)
                {
                    // Ensure that the specified tile IS a tile (in case a name is mispelled)
                    if (!string.IsNullOrEmpty(stringTileMap[J, I]))
                        tileMap[J, I] = tiles.IndexOfKey(stringTileMap[J, I]);
                    else
                        tileMap[J, I] = -1;
                }
        }

        /// <summary>
        /// Adds a model to our data structure as well as to the Content pipeline data
        /// </summary>
        /// <param name="modelFile">The .FBX or .ATM file that houses the model</param>
        /// <param name="device">A graphics device that can initialize the model</param>
        private ArticulatedModel AddModel(string modelFile, GraphicsDevice device)
        {
            // If the model hasn't already been added, add it, otherwise not
            if (!models.ContainsKey(modelFile))
            {
                ArticulatedModel model = null;
                if (Path.GetExtension(modelFile).ToLower() == ".fbx")
                    model = FBXParser.Parse(modelFile, true);
                if (Path.GetExtension(modelFile).ToLower() == ".atm")
                    model = new ArticulatedModel(modelFile);
                // Only visual models are initialised on the device; collision models are used only
                // for their triangles.
                model.Init(device);
                models.Add(modelFile, model);
            }
            return models[modelFile];
        }

        /// <summary>
        /// Adds the model used for collision detection to the data structure
        /// </summary>
        /// <param name="modelFile">The .FBX or .ATM file that houses the model</param>
        private ArticulatedModel AddCollisionModel(string modelFile)
        {
            // If the model hasn't already been added, add it, otherwise not
            if (!collisionModels.ContainsKey(modelFile))
            {
                ArticulatedModel model = null;
                if (Path.GetExtension(modelFile).ToLower() == ".fbx")
                    model = FBXParser.Parse(modelFile, true);
                if (Path.GetExtension(modelFile).ToLower() == ".atm")
                    model = new ArticulatedModel(modelFile);
                // An unsupported extension stores a null entry here, which later fails when Load
                // reads its Triangles.
                collisionModels.Add(modelFile, model);
            }
            return collisionModels[modelFile];
        }

        /// <summary>
        /// Adds a texture to our data structure as well as to the Content pipeline data
        /// </summary>
        /// <param name="textureFile">The texture file associated with this model</param>
        /// <param name="device">A graphics device that can initialize the texture</param>
        /// <param name="contentManager">A content manager used to load textures that do not have built-in load methods</param>
        private Texture AddTexture(string textureFile, GraphicsDevice device, ContentManager contentManager)
        {
            // If the texture hasn't already been added, add it, otherwise not
            if (!textures.ContainsKey(textureFile))
            {
                // Textures are cached by path, so several models that share a map reuse one
                // instance.
                Texture texture = XNAHelper.LoadTexture(device, contentManager, textureFile);
                textures.Add(textureFile, texture);
            }
            return textures[textureFile];
        }

        /// <summary>
        /// Updates the bounding volume of the environment
        /// </summary>
        /// <param name="queryID">The unique queryID of the physics engine</param>
        public override void UpdateCollisionVolumes(int queryID)
        {
            // The query ID is only recorded; the volume does not depend on it.
            this.lastQueryID = queryID;
            // Tiles are centred at (I - width/2) * tileSize, so the grid's centre lies half a tile
            // before position on X and Z.
            boundingSphere.Center = position - new Vector3(tileSize, 0, tileSize) * 0.5f;
            // The radius is half the diagonal of the whole grid, so it encloses every tile: for 16
            // by 16 tiles of 300 that is sqrt(2400² + 2400²), about 3394.1.
            boundingSphere.Radius = (float)(Math.Sqrt(Math.Pow(width * tileSize * 0.5, 2.0) + Math.Pow(height * tileSize * 0.5, 2.0)));
        }

        /// <summary>
        /// Returns a list of triangles in a bounding sphere 
        /// </summary>
        /// <param name="sphere">The BoundingSphere that selects triangles</param>
        /// <returns>A list of triangles in a bounding sphere</returns>
        public override List<Triangle> GetTriangles(BoundingSphere sphere)
        {
            List<Triangle> triangles = new List<Triangle>();
            // Get the calculated indicies
            int I = IndexI(sphere.Center.X);
            int J = IndexJ(sphere.Center.Z);

            // Calculate the tile info
            float tileRadius = (float)(Math.Sqrt(Math.Pow(tileSize * 0.5, 2.0) + Math.Pow(tileSize * 0.5, 2.0)));

            // Calculate the number of tiles the sphere may reach in each direction
            int indexRadius = (int)(sphere.Radius / tileSize) + 1;

            // Iterate over all the tiles that could be touched by the sphere
            for (int X = I - indexRadius; X <= I + indexRadius; X++)
                for (int Y = J - indexRadius; Y <= J + indexRadius; Y++)
                {
                    // Ensure that we're not accessing outside the array
                    if ((X >= 0) && (X < width) && (Y >= 0) && (Y < height) && (tileMap[X, Y] >= 0))
                    {
                        // Store as a vector3
                        Vector3 tilePos = new Vector3(PosX(X), 0.0f, PosY(Y));
                        // Each tile is tested by its enclosing sphere, so triangles from a corner
                        // tile may be returned even when the query sphere does not reach its
                        // geometry.
                        ContainmentType inSphere = sphere.Contains(new BoundingSphere(tilePos, tileRadius));
                        // Make sure it intersects our parameter sphere
                        if ((inSphere == ContainmentType.Contains) || (inSphere == ContainmentType.Intersects))
                        {
                            Tile tile = tiles.Values[tileMap[X, Y]];
                            if (tile.CollisionSurface != null)
                            {
                                Matrix newWorld = Matrix.CreateTranslation(tilePos);
                                foreach (Triangle t in tile.CollisionSurface.Triangles)
                                    triangles.Add(t.TransformTriangle(newWorld, -1));
                            }
                        }
                    }
                }
            return triangles;
        }
        
        /// <summary>
        /// Returns the distance from the ray origin that the ray intersects any triangle or infinity if it 
        /// doesn't intersect at all
        /// </summary>
        /// <param name="ray">A probing ray</param>
        /// <param name="range">The max possible distance along the ray we expect any possible intersectin</param>
        /// <param name="triangle">A reference to the triangle that was intersected by the ray</param>
        /// <returns>A floating point distance from the ray origin to the nearest triangle or infinity if
        /// there were no intersections</returns>
        public override float GetTriangle(Ray ray, float range, out Triangle triangle)
        {
            // Retrieve the triangles of the tiles around the ray's span within range
            List<Triangle> possTriangles = GetTriangles(new BoundingSphere(ray.Position + ray.Direction * (range * 0.5f), range * 0.5f));

            // By default, we didn't intersect anything and our range is at its max
            // and the triangle is non-existent
            triangle = null;
            // Starting the minimum at range makes hits beyond range ignored; a hit at exactly
            // range still counts because the test below uses <=.
            float minDist = range;
            // Transformation of this object
            Matrix wt = WorldTransformation;

            // Find the closest triangle we intersect with
            foreach (Triangle t in possTriangles)
            {
                float intersectDistance = 0;
                float U, V;
                // See if we intersect this triangle
                if (t.Intersect(ray.Position, ray.Direction, out intersectDistance, out U, out V))
                    if (intersectDistance <= minDist)
                    {
                        // Track the triangle and the closest distance to the ray origin
                        triangle = t;
                        minDist = intersectDistance;
                    }
            }
                
            // Return the min distance
            if (triangle != null)
                return minDist;

            // No intersections
            else
                return float.PositiveInfinity;
        }

        /// <summary>
        /// A tile that references its models by filename
        /// </summary>
        private class StringTile
        {
            private string name = "";
            private List<string> modelIDs = new List<string>();
            private List<string> collisionModelIDs = new List<string>();

            /// <summary>
            /// Constructs a StringTile
            /// </summary>
            public StringTile(string name, List<string> modelIDs, List<string> collisionModelIDs)
            {
                this.name = name;
                this.modelIDs = modelIDs;
                this.collisionModelIDs = collisionModelIDs;
            }

            /// <summary>
            /// The name of the tile
            /// </summary>
            public string Name
            {
                get { return name; }
            }

            /// <summary>
            /// The filenames of the models in the tile
            /// </summary>
            public List<string> ModelIDs
            {
                get { return modelIDs; }
            }

            /// <summary>
            /// The filenames of the collision models in the tile
            /// </summary>
            public List<string> ColisionModelIDs
            {
                get { return collisionModelIDs; }
            }
        }
    }
}
