/*
 * Builds a planet whose terrain is regenerated on the GPU around a moving observer and drawn in
 * several detail levels. Each update, RenderVisibleHeightMap draws a noise pass into one 512x256
 * height target per level. UpdateRenderBuffers then turns each height target into a normal target
 * and copies level 0 back to the CPU. Render, RenderWater and RenderAtmosphere draw the planet's
 * surface, water and atmosphere with those targets. Collide reads the CPU copy, so
 * UpdateRenderBuffers must run before collisions or rendering give useful results.
 * SetPlanetaryVariables is called once per pass, and each call can change the shared cellSize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ZalteRo
{
	/// <summary>
	/// (Camera oriented) Planet class using height map to build its polygons
	/// </summary>
	public class HeightMapPlanet : RigidBody
	{
		/// <summary>
		/// Number of detail levels. It sizes every per-level target array, and the starting scale
		/// 0.5^(levelCount-1) is 0.25 for three levels.
		/// </summary>
		static int levelCount = 3;

		/// <summary>
		/// Must be set before any render call. It should lie outside the planet radius, because the
		/// horizon angle uses acos(radius/distance), which is NaN when the argument exceeds 1.
		/// </summary>
		public Vector3 ObserverLocation
		{
			get;
			set;
		}

		public Vector3 lockedObserverLocation = Vector3.Right;

		private RenderTarget2D[] heightMap = new RenderTarget2D[levelCount];
		private RenderTarget2D[] normalMap = new RenderTarget2D[levelCount];
		private ArticulatedModel model, model2, sphereRadius1;
		/// <summary>
		/// The 2:1 ratio matches VectortoUV, which maps 2π of longitude and π of latitude each onto
		/// 0..1.
		/// </summary>
		private Vector2 heightMapSize = new Vector2(512, 256);
		private RenderTarget2D[] positiveModifier = new RenderTarget2D[levelCount];
		private RenderTarget2D heightMapBuffer, normalMapBuffer;
		private static int f = 0;
		private bool firstFrame = true;
		private FullScreenSquare fullScreenSquare;
		private Texture initialHeightMap, noiseMap;
		private Color[] heightMapData;
		/// <summary>
		/// Replaced in the constructor by 128.
		/// </summary>
		private int cellCount = 64 * levelCount;
		private float cellSize = MathHelper.Pi;

		private PlanetSurfaceSprite planetSurfaceSprite;

		private Texture planetTexture, planetNormalTexture;

		/// <summary>
		/// Makes the body a static sphere-broadphase collider and allocates the per-level height
		/// and normal targets and their buffers. It then sets the sampling grid to 128 cells of
		/// π/128.
		/// </summary>
		public HeightMapPlanet(GraphicsDevice device, ArticulatedModel model, ArticulatedModel model2, ArticulatedModel sphereRadius1, Texture heightMap, Texture planetTexture, Texture planetNormalTexture)
		{
			this.model = model;
			this.model2 = model2;
			this.sphereRadius1 = sphereRadius1;
			this.planetTexture = planetTexture;
			this.planetNormalTexture = planetNormalTexture;
			broadPhaseDepth = CollisionDepth.Sphere;
			narrowPhaseDepth = CollisionDepth.Custom;
			isStatic = true;
			UpdateCollisionVolumes(-1);

			// Spans x from -1 to 1 and y from -0.5 to 0.5, the same 2-by-1 extent as the
			// orthographic projection in UpdateRenderBuffers.
			fullScreenSquare = new FullScreenSquare(device, null, new Vector3(-1, -(heightMapSize.Y / heightMapSize.X), 0), new Vector2(2, 2 * (heightMapSize.Y / heightMapSize.X)));
			initialHeightMap = heightMap;

			noiseMap = XNAHelper.GenerateNoiseBaseTexture(device, -1, 64, 32, -0.25f, 0.8f, true);

			for(int i = 0; i < levelCount; i++) this.heightMap[i] = new RenderTarget2D(device, (int)heightMapSize.X, (int)heightMapSize.Y, 1, SurfaceFormat.Color);
			heightMapBuffer = new RenderTarget2D(device, (int)heightMapSize.X, (int)heightMapSize.Y, 1, SurfaceFormat.Color);

			for(int i = 0; i < levelCount; i++) this.normalMap[i] = new RenderTarget2D(device, (int)heightMapSize.X, (int)heightMapSize.Y, 1, SurfaceFormat.Color);
			normalMapBuffer = new RenderTarget2D(device, (int)heightMapSize.X, (int)heightMapSize.Y, 1, SurfaceFormat.Color);

			for(int i = 0; i < levelCount; i++) this.positiveModifier[i] = new RenderTarget2D(device, (int)heightMapSize.X, (int)heightMapSize.Y, 1, SurfaceFormat.Color);

			// CPU copy of normal level 0. It holds all zeros until UpdateRenderBuffers first runs,
			// so Collide then finds no contacts.
			heightMapData = new Color[(int)heightMapSize.X * (int)heightMapSize.Y];

			planetSurfaceSprite = new PlanetSurfaceSprite(device, Vector2.One);

			cellCount = 128;
			cellSize = MathHelper.Pi/cellCount;
		}

		/// <summary>
		/// Fills the height targets first, then projects the full-screen square orthographically
		/// over 2x1 units so that it covers each normal target exactly.
		/// </summary>
		public void UpdateRenderBuffers(GraphicsDevice device, Effect effect)
		{
			RenderVisibleHeightMap(device, effect);

			Matrix matProj = Matrix.CreateOrthographic(2, 2 * (heightMapSize.Y / heightMapSize.X), -1, 1);
			Matrix matView = Matrix.Identity;
			effect.Parameters["matWorld"].SetValue(Matrix.Identity);
			effect.Parameters["matView"].SetValue(matView);
			effect.Parameters["matViewProj"].SetValue(matView * matProj);
			effect.Parameters["heightDisplacement"].SetValue(radius * 0.005f);

			for(int g = 0; g < levelCount; g++)
			{
				// Binds this level's height target as input before writing normalMap[g].
				effect.Parameters["HeightMap"].SetValue(heightMap[g].GetTexture());
				XNAHelper.TextureProcessing(device, effect, fullScreenSquare, normalMap[g], initialHeightMap, "THeightToNormalMap");
			}

			// GetData stalls until the GPU finishes; this copy is what Collide samples.
			normalMap[0].GetTexture().GetData<Color>(heightMapData);
		}

		/// <summary>
		/// Sets the shader's arc width and observer position for one level. scaleFactor shrinks the
		/// arc for the finer levels.
		/// </summary>
		private void SetPlanetaryVariables(GraphicsDevice device, Effect effect, float scaleFactor)
		{
			effect.Parameters["PlanetRadius"].SetValue(radius);

			// Half-angle from the planet centre to the observer's horizon, widened by 25%.
			float fov = (float)Math.Acos((radius) / (ObserverLocation - position).Length()) * 1.25f;
			Vector2 location = VectortoUV(ObserverLocation);
			Vector2 discretizedLocation = location;

			// location.Y is 0.5 at the equator, where the cos term is 0. Near a pole |cos|
			// approaches 1, so the power of 32 adds up to π only there. The result is capped at π.
			fov = Math.Min((fov + MathHelper.Pi * (float)Math.Pow((float)Math.Abs(Math.Cos(location.Y * MathHelper.Pi)), 32.0f)), MathHelper.Pi);

			// Moves cellSize by at most one doubling and one halving per call, so it settles over
			// several calls rather than at once. The second test uses the already-doubled value.
			if((fov * 2) / cellCount >= cellSize * 2)
				cellSize *= 2;
			if((fov * 2) / cellCount < cellSize * 2)
				cellSize *= 0.5f;
			// Keeps the total arc within π. With cellCount 128, π/128 gives 256·π/128 = 2π, so
			// cellSize is clamped to π/256.
			if(cellSize * 2 * cellCount > MathHelper.Pi)
				cellSize = MathHelper.Pi / (cellCount * 2);

			effect.Parameters["PlanetArcDistance"].SetValue((cellSize * 2 * cellCount) * scaleFactor);

			// UV step of one cell: longitude covers 2π per unit of U, so the U step is
			// cellSize/(π/2). Snapping the observer down to multiples of the step keeps
			// PlanetObserver constant until the observer crosses a step boundary.
			Vector2 step = new Vector2(cellSize / (0.5f * MathHelper.Pi), cellSize / (0.25f * MathHelper.Pi));
			discretizedLocation.X = ((float)Math.Floor(location.X / step.X)) * step.X;
			discretizedLocation.Y = ((float)Math.Floor(location.Y / step.Y)) * step.Y;
			effect.Parameters["PlanetObserver"].SetValue(new Vector3(discretizedLocation.X * MathHelper.TwoPi, discretizedLocation.Y * MathHelper.Pi, 0));
		}

		/// <summary>
		/// Renders the model with the noise technique into each level's height target. It restores
		/// the back buffer at the end.
		/// </summary>
		private void RenderVisibleHeightMap(GraphicsDevice device, Effect effect)
		{
			Matrix matProj = Matrix.CreateOrthographic(1, 1, -1, 1);
			Vector3 upOffset = new Vector3(0.5f, -0.5f, 0);
			// Looks down the -Z axis from an offset of (0.5, -0.5) with Down as up, so the 1x1
			// orthographic view frames the unit square.
			Matrix matView = Matrix.CreateLookAt(Vector3.Forward + upOffset, upOffset, Vector3.Down);

			device.RenderState.DepthBufferEnable = false;
			device.RenderState.CullMode = CullMode.None;
			effect.Parameters["matView"].SetValue(matView);
			effect.Parameters["matViewProj"].SetValue(matView * matProj);
			effect.Parameters["matWorld"].SetValue(Matrix.Identity);
			effect.Parameters["ColorMap"].SetValue(noiseMap);
			ArticulatedModel mod = model;
			float scale = (float)Math.Pow(0.5, levelCount - 1);
			for(int i = 0; i < levelCount; i++)
			{
				SetPlanetaryVariables(device, effect, scale);
				scale *= 2;
				device.SetRenderTarget(0, heightMap[i]);
				// Coral stays wherever the model draws nothing.
				device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Coral, 1.0f, 0);
				mod.ColorMap = null;
				XNAHelper.SetTechnique(effect, "TPlanetNoise");
				mod.Render(device, effect, null);
				XNAHelper.EndTechnique(effect);
			}
			device.SetRenderTarget(0, null);
		}

		/// <summary>
		/// Level 0 is drawn with model and every later level with model2. Each level is paired with
		/// its own height and normal target and the same scale sequence used when the targets were
		/// built. The frustum is not consulted.
		/// </summary>
		public void Render(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
		{
			effect.Parameters["heightDisplacement"].SetValue(radius * 0.005f);
			effect.Parameters["PlanetWaterLevel"].SetValue(radius * 0.0002f);
			effect.Parameters["matWorld"].SetValue(WorldTransformation);
			ArticulatedModel mod = model;

			float scale = (float)Math.Pow(0.5, levelCount - 1);
			for(int i = 0; i < levelCount; i++)
			{
				mod.NormalMap = null;
				mod.ColorMap = null;
				SetPlanetaryVariables(device, effect, scale);
				scale *= 2;
				effect.Parameters["HeightMap"].SetValue(heightMap[i].GetTexture());
				effect.Parameters["BumpMap"].SetValue(normalMap[i].GetTexture());
				// When a texture is null the effect keeps whatever was bound before.
				if(planetTexture != null)
				{
					effect.Parameters["Volume"].SetValue(planetTexture);
				}
				if(planetNormalTexture != null)
				{
					effect.Parameters["VolumeNormal"].SetValue(planetNormalTexture);
				}
				effect.CommitChanges();
				mod.Render(device, effect, null);
				mod = model2;
			}
		}

		/// <summary>
		/// A single full-scale pass with zero displacement, so the water is drawn as an undisplaced
		/// surface.
		/// </summary>
		public void RenderWater(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
		{
			effect.Parameters["heightDisplacement"].SetValue(0);
			effect.Parameters["PlanetWaterLevel"].SetValue(radius * 0.0002f);
			effect.Parameters["matWorld"].SetValue(WorldTransformation);
			ArticulatedModel mod = model;
			mod.NormalMap = null;
			mod.ColorMap = null;

			SetPlanetaryVariables(device, effect, 1);

			effect.CommitChanges();
			mod.Render(device, effect, null);
		}

		/// <summary>
		/// Draws sphereRadius1 scaled to 1.025 times the planet radius.
		/// </summary>
		public void RenderAtmosphere(GraphicsDevice device, Effect effect, BoundingFrustum frustum)
		{
			effect.Parameters["matWorld"].SetValue(Matrix.CreateScale(radius * 1.025f) * WorldTransformation);
			effect.CommitChanges();
			sphereRadius1.Render(device, effect, null);
		}

		/// <summary>
		/// Returns null instead of throwing when noiseMap is not a Texture2D.
		/// </summary>
		public Texture2D DebugTexture
		{
			get
			{
				try{
					return (Texture2D)noiseMap;
				}
				catch { }
				return null;
			}
		}

		/// <summary>
		/// Radius is half the diagonal of the model's bounding box. queryID is not used.
		/// </summary>
		public override void UpdateCollisionVolumes(int queryID)
		{
			boundingSphere.Center = position;
			boundingSphere.Radius = Vector3.Distance(model.Max, model.Min) * 0.5f;
		}

		/// <summary>
		/// Treats the XZ plane as the terrain: height is the sampled alpha times 25, so a full
		/// alpha of 1.0 gives 25.
		/// </summary>
		public override List<ContactPoint> Collide(BoundingSphere sphere)
		{
			List<ContactPoint> contacts = new List<ContactPoint>();
			Color c = heightMapData[VectortoIndex(new Vector2(sphere.Center.X, sphere.Center.Z), normalMap[0].Width, normalMap[0].Height)];
			Vector4 cv = c.ToVector4();
			float val = cv.W * 25.0f;
			if(val <= 0) return contacts;

			// Heights up to 0.8 are flattened to a floor at 0.8 with an up normal. For example,
			// alpha 0.02 gives 0.5, so the contact is at y 0.8.
			if(sphere.Center.Y - val <= sphere.Radius && val <= 0.8f)
			{
				contacts.Add(new ContactPoint(new Vector3(sphere.Center.X, 0.8f, sphere.Center.Z), new Vector3(0, 1, 0)));
			}
			else if(sphere.Center.Y - val <= sphere.Radius)
			{
				// The normal is decoded from RGB in 0..1 to -1..1, with R and G negated and placed
				// on X and Z.
				contacts.Add(new ContactPoint(new Vector3(sphere.Center.X, val, sphere.Center.Z), new Vector3(-(cv.X * 2.0f - 1.0f), (cv.Z * 2.0f - 1.0f), -(cv.Y * 2.0f - 1.0f))));
			}
			return contacts;
		}

		/// <summary>
		/// Uses only the ray origin: the returned distance is its height above the terrain sample,
		/// whatever the ray direction. The normal's Y here is twice that of the sphere version.
		/// </summary>
		public override float Collide(Ray ray, float range, out ContactPoint contactPoint)
		{
			Color c = heightMapData[VectortoIndex(new Vector2(ray.Position.X, ray.Position.Z), normalMap[0].Width, normalMap[0].Height)];
			Vector4 cv = c.ToVector4();
			float val = cv.W * 25.0f;
			if(val <= 0)
			{
				contactPoint = new ContactPoint();
				return float.PositiveInfinity;
			}
			if(val <= 0.8f && ray.Position.Y - 0.8f <= range)
			{
				contactPoint = new ContactPoint(new Vector3(ray.Position.X, 0.8f, ray.Position.Z), new Vector3(0, 1, 0));
				return ray.Position.Y - 0.8f;
			}
			else if(ray.Position.Y - val <= range)
			{
				contactPoint = new ContactPoint(new Vector3(ray.Position.X, val, ray.Position.Z), new Vector3(-(cv.X * 2.0f - 1.0f), 2.0f * (cv.Z * 2.0f - 1.0f), -(cv.Y * 2.0f - 1.0f)));
				return ray.Position.Y - val;
			}

			contactPoint = new ContactPoint();
			return float.PositiveInfinity;
		}

		/// <summary>
		/// Maps an XZ position inside the model's bounds to a texel of a CountX-by-CountY image.
		/// Both axes are negated, so +X maps toward column 0.
		/// </summary>
		private int VectortoIndex(Vector2 pos, int CountX, int CountY)
		{
			float SizeX = model.Max.X - model.Min.X;
			float SizeY = model.Max.Z - model.Min.Z;
			// Example: SizeX 2, pos.X 0 and CountX 512 give column 256 - 1 = 255. Any index
			// outside the image falls back to texel 0.
			int index = (int)(((-pos.X + SizeX * 0.5f) / SizeX) * CountX) - 1 + (int)(((-pos.Y + SizeY * 0.5f) / SizeY) * CountY - 1) * CountX;
			if(index < 0 || index >= CountX * CountY)
				return 0;
			return index;
		}

		/// <summary>
		/// Converts a world point into equirectangular UV around the planet centre: U is longitude
		/// over 2π, and V is 0 at +Y and 1 at -Y.
		/// </summary>
		private Vector2 VectortoUV(Vector3 pos)
		{
			Vector2 uv = Vector2.Zero;
			Vector3 normPos = Vector3.Normalize(pos - position);

			//Set the longitude
			if(normPos.X > 0 && normPos.Z >= 0)
			{
				uv.X = (float)Math.Atan(normPos.Z / normPos.X);
			}
			else if(normPos.X > 0 && normPos.Z < 0)
			{
				uv.X = (float)Math.Atan(normPos.Z / normPos.X) + MathHelper.TwoPi;
			}
			else if(normPos.X < 0)
			{
				uv.X = (float)Math.Atan(normPos.Z / normPos.X) + MathHelper.Pi;
			}
			else if(normPos.X == 0 && normPos.Z > 0)
			{
				uv.X = MathHelper.PiOver2;
			}
			else if(normPos.X == 0 && normPos.Z < 0)
			{
				uv.X = MathHelper.Pi * 1.5f;
			}
			uv.X = uv.X / MathHelper.TwoPi;

			//Set the latitude
			uv.Y = (float)Math.Atan(normPos.Y / new Vector2(normPos.X, normPos.Z).Length()) / (0.5f * MathHelper.Pi);
			uv.Y = uv.Y * 0.5f + 0.5f;
			return new Vector2(uv.X, (1 - uv.Y));
		}

		/// <summary>
		/// A two-triangle quad from -size to +size in XY, drawn without a vertex buffer.
		/// </summary>
		private class PlanetSurfaceSprite
		{
			private VertexPositionTexture[] nonIndexedPlane = new VertexPositionTexture[6];
			private Vector2 size = new Vector2();
			protected VertexDeclaration VBODeclaration;

			public PlanetSurfaceSprite(GraphicsDevice device, Vector2 size)
			{
				this.size = size;
				this.Create(device, size);
			}

			private void Create(GraphicsDevice device, Vector2 size)
			{
				this.size = size;
				Vector3 leftTop = new Vector3(-size.X, -size.Y, 0);
				Vector3 rightTop = new Vector3(-size.X, size.Y, 0);
				Vector3 leftBottom = new Vector3(size.X, -size.Y, 0);
				Vector3 rightBottom = new Vector3(size.X, size.Y, 0);


				// The texture coordinates run half a unit past each edge, from -0.5 to 1.5.
				Vector2 nlt = new Vector2(-0.5f, 1.5f);
				Vector2 nrt = new Vector2(-0.5f, -0.5f);
				Vector2 nlb = new Vector2(1.5f, 1.5f);
				Vector2 nrb = new Vector2(1.5f, -0.5f);

				// Filled in reverse index order, which sets each triangle's winding.
				nonIndexedPlane[2] = new VertexPositionTexture(leftTop, nlt);
				nonIndexedPlane[1] = new VertexPositionTexture(rightTop, nrt);
				nonIndexedPlane[0] = new VertexPositionTexture(leftBottom, nlb);

				nonIndexedPlane[5] = new VertexPositionTexture(rightTop, nrt);
				nonIndexedPlane[4] = new VertexPositionTexture(rightBottom, nrb);
				nonIndexedPlane[3] = new VertexPositionTexture(leftBottom, nlb);

				VBODeclaration = new VertexDeclaration(device, VertexPositionTexture.VertexElements);
			}

			/// <summary>
			/// Does nothing without a device. Otherwise it draws the six stored vertices as two
			/// triangles.
			/// </summary>
			public void Render(GraphicsDevice device, Effect effect)
			{
				if(device == null) return;

				device.VertexDeclaration = VBODeclaration;
				device.DrawUserPrimitives<VertexPositionTexture>(PrimitiveType.TriangleList, nonIndexedPlane, 0, 2);
			}
		}
	}
}
