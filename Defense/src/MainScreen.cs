/*
 * Runs one session of the snowfield defense game, from setup through per-frame simulation to
 * rendering, and signals when to return to the menu. Init must run first: it builds the cameras,
 * render targets, terrain, one vehicle per joined player slot, the core, the enemy spawner,
 * particle systems and HUD sprites. Each Update feeds input, spawning, removal, AI and physics
 * through the shared entity collections, then drives the pause camera and the wave-based texture
 * swaps. Draw renders a cube map and a shadow map before the lit world, lasers, particles and HUD
 * overlay. The entities list is the master copy; renderList, controlableList, goodGuys, badGuys
 * and physicsSimulation hold subsets of it and must be updated together whenever an entity is
 * added or removed.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ZalteRo;

namespace Defense
{
	/// <summary>
	/// Game screen for active play; ChangeScreen tells the owning screen system to stay on MAIN
	/// until exitRequest falls to zero or below.
	/// </summary>
	public class MainScreen : DravaDorScreen
	{			
	
		/// <summary>
		/// The static terrain and particle pools are assigned in Init, so they are only usable
		/// after a MainScreen has been initialised; each new Init replaces them.
		/// </summary>
		public static HeightMapEnvironment snowfield = null;
		public static DynamicParticles dynamicParticles = null;
		public static DynamicParticles dynamicParticlesAdditive = null;
		public static DynamicParticles dynamicTextParticles = null;

		public static int maxTurretPerPlayer = 3;
		
		private ICamera camera;
		/// <summary>
		/// playCamera follows vehicleCenter during play and pauseCamera orbits a chosen target
		/// while paused; Update points camera at one of them each frame, and both input and Draw
		/// read from camera.
		/// </summary>
		private TrackingCamera playCamera, pauseCamera;		
		private Effect normalMappingEffects;
		private Effect particleEffects;

		
		public GameData gameData = null;

		/// <summary>
		/// Only slot 0 is filled in Init; the whole array is passed to Light.ApplytoShader, and
		/// Draw toggles castShadow on slot 0 between passes.
		/// </summary>
		private Light[] lights = new Light[4]; // 0 = spot (shadows)
		/// <summary>
		/// Slot 0 is filled each frame by GetSpotLightMatrices in Draw, and the whole array is sent
		/// to the shader as matLightTex.
		/// </summary>
		private Matrix[] lightTex = new Matrix[4];

		private PhysicsSimulation physicsSimulation = new PhysicsSimulation();

		/// <summary>
		/// Only player vehicles are put here, so only they receive ProcessInput each unpaused
		/// frame.
		/// </summary>
		private List<IControlable> controlableList = new List<IControlable>();	
		private List<IRenderable> renderList = new List<IRenderable>();
		/// <summary>
		/// goodGuys and badGuys are the two sides passed to each other's AI calls; an entity on
		/// neither side is simulated and drawn but never runs AI.
		/// </summary>
		private List<IEntity> goodGuys = new List<IEntity>();
		private List<IEntity> badGuys = new List<IEntity>();
		/// <summary>
		/// Master list walked by Update; spawned entities are appended here, and dead ones are
		/// removed from it and from every other collection in the same step.
		/// </summary>
		private List<IEntity> entities = new List<IEntity>();

		/// <summary>
		/// Replaced by the constructor argument; index i maps to PlayerIndex One to Four, and
		/// vehicles[i] is non-null only where this flag was true during Init.
		/// </summary>
		private bool[] playersPlaying = new bool[4] { false, false, false, false };
		private Vehicle[] vehicles = new Vehicle[4] { null, null, null, null };
		private string[] playersNames = new string[4];
		/// <summary>
		/// Lives and score last written to each HUD, kept so the HUD text is rebuilt only when one
		/// of them changes.
		/// </summary>
		private int[] playersLives = new int[4] { 0, 0, 0, 0 };
		private int[] playersScores = new int[4] { 0, 0, 0, 0 };	
		/// <summary>
		/// Reset to zero and summed from every entity's GetThreat on each unpaused frame.
		/// </summary>
		private float totalThreat = 1;
		/// <summary>
		/// Stepped with player one's bumpers while paused and wrapped across the range -1 to
		/// entities.Count - 1.
		/// </summary>
		private int pauseTarget = -1; // -1 is the world origin, after that indexed from entities

		private CubeMapCamera cubeMapCamera;
		private RenderTargetCube fireCubeMap;
		private DepthStencilBuffer cubeMapDepthBuffer;

		private RenderTarget2D shadowMapBuffer;
		private DepthStencilBuffer depthBuffer;
		private Particles fallingSnow;
		private Particles fire, fire2, smoke;
		private Particles smallFire;

		private Core core = null;
		private EnemySpawn enemySpawn = null;

		/// <summary>
		/// Starts true so a bumper already held when the pause begins does not move the pause
		/// target until it has been released once.
		/// </summary>
		private bool isBumperHeld = true;
		private SpriteText pauseText;
		private SpriteText intermissionText;
		private SpriteText waveText;
		private SpriteText[] playerHUD = new SpriteText[4];
		private Vector2[] playerHUDPos = new Vector2[4];
		/// <summary>
		/// ChangeScreen leaves the screen once this is zero or below; it starts at 2, the pause
		/// menu's quit sets -999, and pressing Start after game over sets -100.
		/// </summary>
		private float exitRequest = 2.0f;
		/// <summary>
		/// Multiplier on the maximum height of the random terrain modifiers added each frame;
		/// raised to 1.25, 1.5 and 2.0 at waves 26, 51 and 76, and left at 2.0 at wave 101.
		/// </summary>
		private float currentPlateau = 1.0f;

		private bool gameOver = false;

		private Sprite HUDBack;
		private Sprite HUDTurret;
		private Sprite HUDTurretHealth;
		private Sprite HUDTurretReady;
		private Sprite   HUDTurretWait;
		private Sprite HUDWait;
		private Sprite HUDHealth;
		private Sprite HUDThreat;
		private Sprite HUDHealthMeter;
        private Sprite HUDDecoy;

		private Sprite textureDebug;
		private Sprite intermissionBackground;
		private Sprite endingBackground;

		/// <summary>
		/// Set together with paused at each wave threshold, so the pause menu is skipped and the
		/// intermission artwork is drawn; cleared on the first unpaused frame afterwards.
		/// </summary>
		private bool intermission = false;

		private Cue music;

		/// <summary>
		/// Grows every Update whether or not the game is paused, and is the clock for the pause
		/// camera's orbit.
		/// </summary>
		private float totalPausedTime = 0.0f;
		private SelectionList menu;
		
		/// <summary>
		/// Fixed point the play camera tracks, a little below the world origin.
		/// </summary>
		private Location vehicleCenter = new Location(new Vector3(0, -45, 0));

		/// <summary>
		/// Last wave threshold that was handled, so each threshold block in SwapTextures runs once
		/// even though the method is called every frame.
		/// </summary>
		private int lastWaveSwap = 0;

		/// <summary>
		/// Stores the session setup only; every other resource is created in Init, which has to be
		/// called before Update or Draw.
		/// </summary>
		public MainScreen(GraphicsDevice device, ContentManager content, GameData gameData, bool[] playersPlaying)
			:base(device, content)
		{
			this.gameData = gameData;
			this.playersPlaying = playersPlaying;

			// Marks the screen as pausable to the base screen, which is what sets paused from
			// player input.
			isPausable = true;
		}

		/// <summary>
		/// Builds the whole session in one pass: shaders and render targets, cameras, terrain and
		/// particle pools, model textures, player vehicles, core and spawner, particle effects, HUD
		/// sprites, music and pause menu.
		/// </summary>
		public override void Init(DravaDorPlayers players)
		{
			base.Init(players);

			normalMappingEffects = contentManager.Load<Effect>("Shaders\\normalmapping");
			particleEffects = contentManager.Load<Effect>("Shaders\\particles");
			// Shadow map and its depth buffer are square, with both sides taken from the screen
			// width; at 1280x720 both are 1280x1280, so they match each other for the shadow pass
			// in Draw.
			shadowMapBuffer = new RenderTarget2D(graphicDevice, (int)this.screenSize.X, (int)this.screenSize.X, 0, SurfaceFormat.Color);
			depthBuffer = new DepthStencilBuffer(graphicDevice, (int)this.screenSize.X, (int)this.screenSize.X, DepthFormat.Depth24);

			// The aspect ratio comes from the screen size, so both cameras need rebuilding if the
			// resolution changes.
			playCamera = new TrackingCamera(new Vector3(0, 450, -550), vehicleCenter, true, new CameraSettings(1, 5000, MathHelper.PiOver4, screenSize.X / screenSize.Y));
			pauseCamera = new TrackingCamera(new Vector3(0, 450, -550), new Location(new Vector3(0, -45, 0)), true, new CameraSettings(1, 5000, MathHelper.PiOver4, screenSize.X / screenSize.Y));
			camera = playCamera;

			// Cube map faces and cubeMapDepthBuffer are both 64 pixels wide so they can be bound
			// together in RefreshCubeMap; the cube camera uses a 90-degree field and aspect 1 so
			// the six faces meet edge to edge.
			fireCubeMap = new RenderTargetCube(graphicDevice, 64, 1, SurfaceFormat.Color);
			cubeMapDepthBuffer = new DepthStencilBuffer(graphicDevice, 64, 64, DepthFormat.Depth24);
			cubeMapCamera = new CubeMapCamera(new Location(), new CameraSettings(1, 2000, (float)Math.PI/2.0f, 1));
			
			// The terrain is created from three textures and two models; it joins the physics
			// simulation further down and is reset at every wave threshold.
			snowfield = new HeightMapEnvironment(graphicDevice, EntityFactory.Instance.GetModel("Snow"), EntityFactory.Instance.GetModel("IceSheet"),
												 XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\HeightMap.png"),
												 XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\modifier.png"),
												 XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\worldmodifier.png")
												);			
		
			// Three separate pools with capacities 5000, 2500 and 1000, drawn with blended,
			// additive and text techniques in RenderParticles.
			dynamicParticles = new DynamicParticles(graphicDevice, 5000, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\particles.png"), 4, 4);
			dynamicParticlesAdditive = new DynamicParticles(graphicDevice, 2500, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\particles.png"), 4, 4);
			dynamicTextParticles = new DynamicParticles(graphicDevice, 1000, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\font_256.png"), 16, 16);

			// The single light configured here; Draw takes its spot-light matrices for the shadow
			// map, and it is the only one flagged to cast shadows.
			lights[0] = new Light(new Vector4(new Vector3(0, 450, -150), 1), Vector4.Zero, new Vector4(.25f, .25f, .25f, 1), new Vector4(.85f, .85f, .85f, 1), new Vector4(.8f, .8f, .8f, 1), 1500.0f, MathHelper.TwoPi / 5.0f, 1);
			lights[0].castShadow = true;

			// These colour maps are set on models shared through EntityFactory, so every instance
			// of each model changes at once; SwapTextures replaces the same eight maps at each
			// wave threshold, and wave 101 reloads this first set.
			EntityFactory.Instance.GetModel("SpawnPoints").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\spawnpoint.png");
			EntityFactory.Instance.GetModel("LongWall").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\longwall.png");
			EntityFactory.Instance.GetModel("SkinnyWall").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\skinnywall.png");
			EntityFactory.Instance.GetModel("Grid").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\skinnywall.png");
			EntityFactory.Instance.GetModel("Enemy").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\baseEnemy.png");
			EntityFactory.Instance.GetModel("Spinner").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\spinning.png");
			EntityFactory.Instance.GetModel("Mortar").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\spinning.png");
			EntityFactory.Instance.GetModel("Flammer").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\flammer.png");

			// reset variables
			Vector3[] startPositions = new Vector3[4];
			// Start positions are the corners of a 200 by 200 square, 50 units up, chosen by
			// player slot.
			startPositions[0] = new Vector3(-100, 50, 100);
			startPositions[1] = new Vector3(100, 50, 100);
			startPositions[2] = new Vector3(-100, 50, -100);
			startPositions[3] = new Vector3(100, 50, -100);

			// add the player vehicles		

			for (int i = 0; i < 4; i++)
			{
				// Models are parsed again for each player so that each vehicle and laser can carry
				// its own texture, for example Player2_tank.png and laser2.png for slot 2.
				if (playersPlaying[i])
				{
					ArticulatedModel vehicleModel = FBXParser.Parse("Content\\models\\testVehicle.FBX", true);
					vehicleModel.Init(graphicDevice,
									  XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\Player" + i.ToString() + "_tank.png"),
									  XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\tank_normal.png"),
									  XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\graymetal.png"),
									  null);

					ArticulatedModel laserModel = FBXParser.Parse("Content\\models\\laser.FBX", true);
					laserModel.Init(graphicDevice,
									XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\laser" + i.ToString() +  ".png"),
									XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\snow_normal.png"),
									XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\graymetal.png"),
									null);

					// Converts slot 0..3 to PlayerIndex One..Four; the initial value is only there
					// because the switch has no default branch.
					PlayerIndex index = PlayerIndex.One;
					switch (i)
					{
						case 0: 
							index = PlayerIndex.One;
							break;
						case 1:
							index = PlayerIndex.Two;
							break;
						case 2:
							index = PlayerIndex.Three;
							break;
						case 3:
							index = PlayerIndex.Four;
							break;
					}
					// Falls back to a numbered name such as "Player 3" for slot 2, replaced by the
					// gamertag of a signed-in gamer on the same controller index.
					playersNames[i] = "Player " + (i + 1).ToString();
					foreach (SignedInGamer gamer in Gamer.SignedInGamers)
					{
						if (gamer.PlayerIndex == index)
						{
							playersNames[i] = gamer.Gamertag;
						}
					}

					// The vehicle reads input from the player object for the same controller
					// index.
					vehicles[i] = new Vehicle(vehicleModel,  players[index]);
					vehicles[i].LaserModel = laserModel;
					vehicles[i].Position = startPositions[i];

					// A vehicle goes into all five collections, which matches what Update removes
					// once it is dead.
					physicsSimulation.Add(vehicles[i]);
					renderList.Add(vehicles[i]);
					controlableList.Add(vehicles[i]);
					goodGuys.Add(vehicles[i]);
					entities.Add(vehicles[i]);
				}
			}

			// The core is a good guy that is simulated and drawn but takes no input; SwapTextures
			// builds a replacement if it has died by a wave threshold.
			core = EntityFactory.Instance.Get("Core", null) as Core;

			physicsSimulation.Add(core);
			goodGuys.Add(core);
			renderList.Add(core);
			entities.Add(core);	

			// The spawner shares the badGuys list itself rather than a copy, so it sees enemies as
			// they are added and removed; it sits in entities and physics but on neither side and
			// in no render list.
			enemySpawn = new EnemySpawn(null);
			enemySpawn.enemyList = badGuys;
			physicsSimulation.Add(enemySpawn);			
			entities.Add(enemySpawn);
			
			// add the terrain
			physicsSimulation.Add(snowfield);
			
			// add the Snow
			ParticleDescriptor fallingSnowDescriptor = new ParticleDescriptor();
			// Looping snow with only a small downward acceleration; RenderParticles draws it
			// raised 500 units so it falls onto the field.
			fallingSnowDescriptor.emiterShape = ZalteRo.ParticleEmitter.SPHERE;
			fallingSnowDescriptor.Delta_Time_Random = true;
			fallingSnowDescriptor.Spread_Speed = 1000.0f;
			fallingSnowDescriptor.Velocity = new Vector3(0, 0, 0);
			fallingSnowDescriptor.Accel_Velocity_Dependent = new Vector3(0, 0, 0);
			fallingSnowDescriptor.Size = 3.0f;
			fallingSnowDescriptor.Accel = new Vector3(0, -5, 0);
			fallingSnowDescriptor.Lifespan = 20;
			fallingSnowDescriptor.Rotation_Speed = 8.0f * (float)Math.PI;
			fallingSnowDescriptor.Scaling = 0.0f;
			fallingSnowDescriptor.Color_Random = false;
			fallingSnowDescriptor.Color = Vector3.One;
			fallingSnowDescriptor.Spread_Speed_Random = true;
			fallingSnowDescriptor.loop = true;
			fallingSnowDescriptor.Size_Random = false;
			fallingSnowDescriptor.additive = false;
			// 3000 flakes in a single system with its own texture.
			fallingSnow = new Particles(graphicDevice, 3000, fallingSnowDescriptor);
			fallingSnow.texture = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\snowflake.png");
			
			// FIRE
			ParticleDescriptor descriptor = new ParticleDescriptor();
			descriptor.emiterShape = ZalteRo.ParticleEmitter.SPHERE;
			descriptor.Delta_Time_Random = true;
			descriptor.Spread_Speed = 340.0f;
			descriptor.Velocity = new Vector3(0, 65, 0);
			descriptor.Accel_Velocity_Dependent = new Vector3(0, 0, 0);
			descriptor.Size = 40.0f;
			descriptor.Accel = new Vector3(0, 0.0f, 0);
			descriptor.Lifespan = 2.0f;
			descriptor.Rotation_Speed = 4.0f * (float)Math.PI;
			descriptor.Scaling = 0.0f;
			descriptor.Color_Random = false;
			descriptor.Color = Vector3.One * 0.75f;
			descriptor.Spread_Speed_Random = false;
			descriptor.loop = true;
			descriptor.Momentum_Loss = 40.0f;
			descriptor.Size_Random = false;
			descriptor.additive = false;
			// The fire and fire2 textures are replaced by SwapTextures at each threshold; smoke
			// keeps its texture.
			fire = new Particles(graphicDevice, 2000, descriptor);
			fire.texture = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\fire.png");
			descriptor.Spread_Speed_Random = true;

			descriptor.Velocity = new Vector3(0, 25, 0);
			fire2 = new Particles(graphicDevice, 1000, descriptor);
			fire2.texture = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\fire.png");
			descriptor.Spread_Speed_Random = false;

			descriptor.Spread_Speed = 75;
			descriptor.Size = 50;
			descriptor.Velocity = new Vector3(0, 45, 0);
			// smallFire is drawn only into the cube map in RefreshCubeMap, not in the main
			// particle pass.
			smallFire = new Particles(graphicDevice, 250, descriptor);
			smallFire.texture = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\fire.png");
			descriptor.Spread_Speed_Random = false;

			descriptor.Size = 75;
			descriptor.Spread_Speed = 340.0f;
			descriptor.Momentum_Loss = 20.0f;
			descriptor.Lifespan = 5.0f;
			descriptor.Color = Vector3.One * 0.25f;
			descriptor.Velocity = new Vector3(0, 30.0f, 0);
			smoke = new Particles(graphicDevice, 500, descriptor);
			smoke.texture = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\smoke.png");

			// One font texture is shared by all HUD, pause, wave and menu text.
			Texture2D fontMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\font_256.png");
			// Placeholder texts; Update rewrites each one with the player's name, lives and score
			// once they first differ from the cached values.
			playerHUD[0] = new SpriteText(graphicDevice, "Player 1\nScore: 0", new Vector2(0, 0), 32, .5f, false, false, fontMap);
			playerHUD[1] = new SpriteText(graphicDevice, "Player 2\nScore: 0", new Vector2(0, 0), 32, .5f, false, false, fontMap);
			playerHUD[2] = new SpriteText(graphicDevice, "Player 3\nScore: 0", new Vector2(0, 0), 32, .5f, false, false, fontMap);
			playerHUD[3] = new SpriteText(graphicDevice, "Player 4\nScore: 0", new Vector2(0, 0), 32, .5f, false, false, fontMap);
			// Positions are in the centred orthographic space set up in Draw, with y pointing up:
			// slots 1 and 2 top-left and top-right, slots 3 and 4 bottom-left and bottom-right.
			playerHUDPos[0] = new Vector2(-460, 220);
			playerHUDPos[1] = new Vector2(460, 220);
			playerHUDPos[2] = new Vector2(-460, -170);
			playerHUDPos[3] = new Vector2(460, -170);

			pauseText = new SpriteText(graphicDevice, "PAUSED", new Vector2(0, -260), 64, .5f, true, true, fontMap);
			// In trial mode the intermission text is empty and the purchase image is used as the
			// intermission background further down.
			if (!Guide.IsTrialMode)
			{
				intermissionText = new SpriteText(graphicDevice, "GOOD JOB!\nMOVING CLOSER TO SAVING YOUR SOUL!\nPRESS START TO CONTINUE", new Vector2(0, -160), 48, .5f, true, true, fontMap);
			}
			else
			{
				intermissionText = new SpriteText(graphicDevice, "", new Vector2(0, -160), 48, .5f, true, true, fontMap);
			}
			// The text is overwritten each Update from enemySpawn.waveText.
			waveText = new SpriteText(graphicDevice, "Wave: ", new Vector2(0, 260), 40, .5f, true, true, fontMap);

			HUDBack = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\HUDBack.png"));
			HUDTurret = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\HUDTurret.png"));
			HUDTurretHealth = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\HUDTurretHealth.png"));
			HUDTurretReady = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\HUDTurretReady.png"));
			HUDTurretWait = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\HUDTurretWait.png"));
			HUDWait = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\HUDWait.png"));
			HUDHealthMeter = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\HUDHealthMeter.png"));
			HUDHealth = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\HUDHealth.png"));
			HUDThreat = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\HUDThreat.png"));
			HUDDecoy = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\HUDDecoy.png"));

			// The music cue is kept so ChangeScreen can stop it when leaving.
			music = DravaDorAudio.Start("music");

			// Entry order matters: Update treats selection 0 as continue and 1 as quit.
			menu = new SelectionList(graphicDevice, fontMap, new Vector2(0, 0), null, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\selection.png"));
			menu.Add(new Message("CONTINUE", 48, null, true, true));
			menu.Add(new Message("QUIT GAME", 48, null, true, true));

			textureDebug = new Sprite(graphicDevice, null, new Vector2(512, 512));

			if (!Guide.IsTrialMode)
			{
				intermissionBackground = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\movingon.png"), screenSize);
			}
			else
			{
				intermissionBackground = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\purchase.png"), screenSize);
			}
			endingBackground = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\ending.png"), screenSize);
		}

		/// <summary>
		/// Called every Update with the spawner's wave number. At waves 26, 51, 76 and 101 it
		/// pauses into an intermission, swaps the shared model and fire textures to the next set,
		/// resets the terrain, revives or refills the core, and refills every vehicle, its turrets
		/// and turret timers and gives it one extra life.
		/// </summary>
		public void SwapTextures(int currentWave)
		{
			// In trial mode the first threshold also sets gameOver, which ends the session at wave
			// 26.
			if (currentWave == 26 && lastWaveSwap != 26)
			{
				paused = true;
				intermission = true;
				if (Guide.IsTrialMode)
				{
					gameOver = true;
				}
				// Raises the terrain modifier heights by 25 percent from this point on.
				currentPlateau = 1.25f;
				lastWaveSwap = currentWave;

				EntityFactory.Instance.GetModel("SpawnPoints").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\spawnpoint2.png");
				EntityFactory.Instance.GetModel("LongWall").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\longwall2.png");
				EntityFactory.Instance.GetModel("SkinnyWall").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\skinnywall2.png");
				EntityFactory.Instance.GetModel("Grid").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\skinnywall2.png");
				EntityFactory.Instance.GetModel("Enemy").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\baseEnemy2.png");
				EntityFactory.Instance.GetModel("Spinner").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\spinning2.png");
				EntityFactory.Instance.GetModel("Mortar").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\spinning2.png");
				EntityFactory.Instance.GetModel("Flammer").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\flammer2.png");
				fire.texture =  XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\fire2.png");
				fire2.texture = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\fire2.png");
				smallFire.texture = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\fire2.png");

				// Terrain modifiers accumulate every frame, so each threshold returns the field to
				// its starting shape.
				MainScreen.snowfield.Reset();

				// A dead core was already removed from every collection by Update, so a new one is
				// created and added to all four; a living core only gets its energy set back to
				// 100.
				if (core.IsDead)
				{
					core = EntityFactory.Instance.Get("Core", null) as Core;

					physicsSimulation.Add(core);
					goodGuys.Add(core);
					renderList.Add(core);
					entities.Add(core);
				}
				else
				{
					core.energy = 100;
				}

				// Unused player slots hold null and are skipped; clearing the wait timers empties
				// the HUD wait bars, which scale with the timer value.
				foreach (Vehicle vehicle in vehicles)
				{
					if (vehicle != null)
					{
						for (int i = 0; i < vehicle.turretWaitList.Count; i++)
						{
							vehicle.turretWaitList[i] = 0;
						}
						for (int i = 0; i < vehicle.turretList.Count; i++)
						{
							vehicle.turretList[i].energy = vehicle.turretList[i].maxEnergy;
						}
						vehicle.energy = vehicle.maxEnergy;
						vehicle.lives++;
					}
				}
			}
			// Second threshold, identical to the first apart from the texture set, a plateau of
			// 1.5, and no trial-mode check.
			if (currentWave == 51 && lastWaveSwap != 51)
			{
				paused = true;
				intermission = true;
				currentPlateau = 1.5f;
				lastWaveSwap = currentWave;

				EntityFactory.Instance.GetModel("SpawnPoints").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\spawnpoint3.png");
				EntityFactory.Instance.GetModel("LongWall").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\longwall3.png");
				EntityFactory.Instance.GetModel("SkinnyWall").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\skinnywall3.png");
				EntityFactory.Instance.GetModel("Grid").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\skinnywall3.png");
				EntityFactory.Instance.GetModel("Enemy").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\baseEnemy3.png");
				EntityFactory.Instance.GetModel("Spinner").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\spinning3.png");
				EntityFactory.Instance.GetModel("Mortar").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\spinning3.png");
				EntityFactory.Instance.GetModel("Flammer").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\flammer3.png");
				fire.texture = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\fire3.png");
				fire2.texture = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\fire3.png");
				smallFire.texture = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\fire3.png");

				MainScreen.snowfield.Reset();

				if (core.IsDead)
				{
					core = EntityFactory.Instance.Get("Core", null) as Core;

					physicsSimulation.Add(core);
					goodGuys.Add(core);
					renderList.Add(core);
					entities.Add(core);
				}
				else
				{
					core.energy = 100;
				}

				foreach (Vehicle vehicle in vehicles)
				{
					if (vehicle != null)
					{
						for (int i = 0; i < vehicle.turretWaitList.Count; i++)
						{
							vehicle.turretWaitList[i] = 0;
						}
						for (int i = 0; i < vehicle.turretList.Count; i++)
						{
							vehicle.turretList[i].energy = vehicle.turretList[i].maxEnergy;
						}
						vehicle.energy = vehicle.maxEnergy;
						vehicle.lives++;
					}
				}
			}
			// Third threshold, with the fourth texture set and a plateau of 2.0.
			if (currentWave == 76 && lastWaveSwap != 76)
			{
				paused = true;
				intermission = true;
				currentPlateau = 2.0f;
				lastWaveSwap = currentWave;

				EntityFactory.Instance.GetModel("SpawnPoints").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\spawnpoint4.png");
				EntityFactory.Instance.GetModel("LongWall").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\longwall4.png");
				EntityFactory.Instance.GetModel("SkinnyWall").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\skinnywall4.png");
				EntityFactory.Instance.GetModel("Grid").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\skinnywall4.png");
				EntityFactory.Instance.GetModel("Enemy").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\baseEnemy4.png");
				EntityFactory.Instance.GetModel("Spinner").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\spinning4.png");
				EntityFactory.Instance.GetModel("Mortar").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\spinning4.png");
				EntityFactory.Instance.GetModel("Flammer").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\flammer4.png");
				fire.texture = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\fire4.png");
				fire2.texture = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\fire4.png");
				smallFire.texture = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\fire4.png");

				MainScreen.snowfield.Reset();

				if (core.IsDead)
				{
					core = EntityFactory.Instance.Get("Core", null) as Core;

					physicsSimulation.Add(core);
					goodGuys.Add(core);
					renderList.Add(core);
					entities.Add(core);
				}
				else
				{
					core.energy = 100;
				}

				foreach (Vehicle vehicle in vehicles)
				{
					if (vehicle != null)
					{
						for (int i = 0; i < vehicle.turretWaitList.Count; i++)
						{
							vehicle.turretWaitList[i] = 0;
						}
						for (int i = 0; i < vehicle.turretList.Count; i++)
						{
							vehicle.turretList[i].energy = vehicle.turretList[i].maxEnergy;
						}
						vehicle.energy = vehicle.maxEnergy;
						vehicle.lives++;
					}
				}
			}
			// Final threshold: it restores the first texture set and leaves the plateau at 2.0;
			// from here the wave number is at least 99, so Draw shows the ending image instead of
			// the intermission art.
			if (currentWave == 101 && lastWaveSwap != 101)
			{
				paused = true;
				intermission = true;				
				lastWaveSwap = currentWave;

				MainScreen.snowfield.Reset();

				EntityFactory.Instance.GetModel("SpawnPoints").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\spawnpoint.png");
				EntityFactory.Instance.GetModel("LongWall").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\longwall.png");
				EntityFactory.Instance.GetModel("SkinnyWall").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\skinnywall.png");
				EntityFactory.Instance.GetModel("Grid").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\skinnywall.png");
				EntityFactory.Instance.GetModel("Enemy").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\baseEnemy.png");
				EntityFactory.Instance.GetModel("Spinner").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\spinning.png");
				EntityFactory.Instance.GetModel("Mortar").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\spinning.png");
				EntityFactory.Instance.GetModel("Flammer").ColorMap = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\flammer.png");
				fire.texture = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\fire.png");
				fire2.texture = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\fire.png");
				smallFire.texture = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\fire.png");

				if (core.IsDead)
				{
					core = EntityFactory.Instance.Get("Core", null) as Core;

					physicsSimulation.Add(core);
					goodGuys.Add(core);
					renderList.Add(core);
					entities.Add(core);
				}
				else
				{
					core.energy = 100;
				}

				foreach (Vehicle vehicle in vehicles)
				{
					if (vehicle != null)
					{
						for (int i = 0; i < vehicle.turretWaitList.Count; i++)
						{
							vehicle.turretWaitList[i] = 0;
						}
						for (int i = 0; i < vehicle.turretList.Count; i++)
						{
							vehicle.turretList[i].energy = vehicle.turretList[i].maxEnergy;
						}
						vehicle.energy = vehicle.maxEnergy;
						vehicle.lives++;
					}
				}
			}
		}

		/// <summary>
		/// One frame in this order: pause menu, terrain deformation, dynamic particles, then (only
		/// when unpaused) input, spawn and death bookkeeping, AI, physics, game-over check and HUD
		/// text, then camera choice, wave thresholds and wave text.
		/// </summary>
		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);

			float elapsedTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

			// Runs on every frame, not only paused ones, so the pause camera orbit continues
			// smoothly between pauses.
			totalPausedTime += elapsedTime;

			// The menu only runs for a player-chosen pause; game over and intermission pauses show
			// no menu, and any selection other than 0 or 1 leaves the state unchanged.
			if (paused && !gameOver && !intermission)
			{
				int selection = this.menu.Update(elapsedTime, players);

				this.pauseText.Text = "PAUSED";

				switch (selection)
				{
						// 0 -> Continue
					case 0:
						paused = false;
						break;
						// 1 -> Exit Request
					case 1:
						// Any value at or below zero makes ChangeScreen return to the main menu on
						// its next call.
						this.exitRequest = -999;
						break;
				}
			}

			// Zeroes the time step so nothing below advances while paused or after game over.
			if (paused || gameOver)
			{
				elapsedTime = 0;
			}

			// Each unpaused frame adds one random terrain modifier on a ring around the centre,
			// using a wider band when the core is dead. With rand2 = 0.5 and radius 50 it lands
			// 275 units out with a second argument of -0.05 and a third argument of currentPlateau
			// times a fresh random value times 25.
			if (false == paused && false == gameOver && !intermission)
			{
				float radius = 50;
				if (core.IsDead)
				{
					radius = 150;
				}

				float rand = XNAHelper.Random() * (2.0f * (float)Math.PI);
				float rand2 = XNAHelper.Random();
				Vector3 pos = new Vector3((300.0f - rand2 * radius) * (float)Math.Cos(rand), 0, (300.0f - rand2 * radius) * (float)Math.Sin(rand));
								
				snowfield.AddModifier(new HeightModifier(pos, -.1f * (1 - rand2), currentPlateau * XNAHelper.Random() * radius * (1 - rand2)));
			}

			// Dynamic particles are advanced by total time even while paused.
			dynamicParticles.Update(totalTime);
			dynamicParticlesAdditive.Update(totalTime);
			dynamicTextParticles.Update(totalTime);

			if (false == paused)
			{
				// This frame is unpaused, so an intermission that was showing ends here after the
				// player resumes.
				if (false == paused && intermission)
				{
					intermission = false;
				}

				// Input is read against the current camera's view matrix, so control directions
				// follow the camera.
				for (int index = 0; index < controlableList.Count; index++)
				{
					controlableList[index].ProcessInput(camera.View);
				}

				totalThreat = 0;
				// Walks backwards so that removing the current entity does not skip the next one,
				// and entities appended by Spawn land after index i and are not visited until the
				// next frame.
				for (int i = entities.Count - 1; i >= 0; i--)
				{
					IEntity entity = entities[i];
					totalThreat += entity.GetThreat(entity.Position);

					// Spawn returns null or a list of new entities; each one is added to entities,
					// to renderList when it is IRenderable, and to physics, since IEntity converts
					// to IRigidBody without a cast.
					List<IEntity> spawnList = entity.Spawn();
					if (spawnList != null)
					{
						for (int j = 0; j < spawnList.Count; j++)
						{
							IEntity newEntity = spawnList[j];
							entities.Add(newEntity);

							IRenderable renderable = newEntity as IRenderable;							
							IRigidBody physical = newEntity;
							if (renderable != null)
							{
								renderList.Add(renderable);
							}							
							if (physical != null)
							{
								physicsSimulation.Add(physical);
							}
							// A new non-Weapon entity with a parent joins its spawner's side:
							// goodGuys if the spawner is a good guy, otherwise badGuys. Weapons
							// and parentless spawns join neither side and take no part in AI.
							if (false == (newEntity is Weapon) && newEntity.Parent != null)
							{
								if (goodGuys.Contains(entity))
								{
									goodGuys.Add(newEntity);
								}
								else
								{
									badGuys.Add(newEntity);
								}
							}							
						}
					}

					// Clears the link to a dead parent so the entity no longer refers to an object
					// that is being removed.
					if (entity.Parent != null && entity.Parent.IsDead)
					{
						entity.Parent = null;
					}

					// A dead entity is dropped from every collection; the `as` casts give null for
					// entities that are not renderable or controllable, and removing null just
					// returns false.
					if (entity.IsDead)
					{
						goodGuys.Remove(entity);
						badGuys.Remove(entity);
						
						physicsSimulation.Remove(entity);
						renderList.Remove(entity as IRenderable);
						controlableList.Remove(entity as IControlable);

						entities.Remove(entity);
					}
				}

				// Each side's AI receives the other side's list, good guys first, so bad guys
				// react to a good-guy list that already includes this frame's spawns and removals.
				for (int i = 0; i < goodGuys.Count; i++)
				{
					goodGuys[i].AI(badGuys);
				}

				for (int i = 0; i < badGuys.Count; i++)
				{
					badGuys[i].AI(goodGuys);
				}

				physicsSimulation.Update(elapsedTime);

				// The session is over once no good guy is left, meaning every vehicle, the core
				// and any good-side spawns are dead.
				if (goodGuys.Count == 0) // Game Over Condition
				{
					paused = true;
					gameOver = true;

					// The final message reports the spawner's wave number, for example "LIVED
					// THROUGH 30 WAVES.".
					pauseText.Text = "GAME OVER\nLIVED THROUGH " + enemySpawn.waveNumber + " WAVES.";
				}

				if (gameOver)
				{
					if (players[PlayerIndex.One].IsStartPressed 
						|| players[PlayerIndex.Two].IsStartPressed
						|| players[PlayerIndex.Three].IsStartPressed
						|| players[PlayerIndex.Four].IsStartPressed)
					{
						// Any of the four controllers pressing Start sets exitRequest below zero,
						// so ChangeScreen returns to the main menu.
						exitRequest = -100;
					}
				}

				// The HUD text is rebuilt only when lives or the truncated score changed; the
				// displayed count is lives + 1, so 2 lives shows as "x3".
				for (int i = 0; i < 4; i++)
				{
					if (playersPlaying[i])
					{
						if (playersLives[i] != vehicles[i].lives || playersScores[i] != (int)vehicles[i].score)
						{
							playersLives[i] = vehicles[i].lives;
							playersScores[i] = (int)vehicles[i].score;

							string temp = playersNames[i] + " x" + (vehicles[i].lives + 1).ToString() + "\n";
							temp += "Score: " + ((int)vehicles[i].score).ToString() + "\n";
							playerHUD[i].Text = temp;
						}
					}
				}
			}	

			// While paused, the orbiting pause camera replaces the play camera.
			if (paused)
			{
				camera = pauseCamera;

				// Bumpers are edge-triggered through isBumperHeld, so one press moves the target
				// by one step; pressing both in the same frame cancels out.
				if (players[Microsoft.Xna.Framework.PlayerIndex.One].IsRBPressed || players[Microsoft.Xna.Framework.PlayerIndex.One].IsLBPressed)
				{
					if (!this.isBumperHeld)
					{
						if (players[Microsoft.Xna.Framework.PlayerIndex.One].IsRBPressed)
						{
							pauseTarget++;
						}
						if (players[Microsoft.Xna.Framework.PlayerIndex.One].IsLBPressed)
						{
							pauseTarget--;
						}

						// Wraps both ways: LB from -1 goes to the last entity, and RB past the
						// last entity returns to -1, the world origin.
						if (pauseTarget < -1)
						{
							pauseTarget = entities.Count - 1;
						}
						if (pauseTarget >= entities.Count)
						{
							pauseTarget = -1;
						}

						this.isBumperHeld = true;
					}
				}

				if (!players[Microsoft.Xna.Framework.PlayerIndex.One].IsRBPressed && !players[Microsoft.Xna.Framework.PlayerIndex.One].IsLBPressed)
				{
					this.isBumperHeld = false;
				}

				ILocatable target = Location.Zero;

				// Checked again because entities can shrink after pauseTarget was set, in which
				// case the camera falls back to the origin.
				if (pauseTarget >= 0 && pauseTarget < entities.Count)
				{
					target = entities[pauseTarget];
				}

				pauseCamera.Target = target;
								
				// Orbit radius swings between 100 and 200 and height between 90 and 210, and one
				// lap at 0.2 rad/s takes about 31.4 seconds; at time 0 the camera sits at (200,
				// 210, 0).
				float radius = 150.0f + 50.0f * (float)Math.Cos(this.totalPausedTime * .137f);
				float height = (float)Math.Cos(this.totalPausedTime * .137f);
				pauseCamera.Position = new Vector3(radius * (float)Math.Cos(this.totalPausedTime * .2f), 150 + 60 * height, radius * (float)Math.Sin(this.totalPausedTime * .2f));

				pauseCamera.Up = Vector3.Up;
			}
			else
			{
				camera = playCamera;
			}

			// Runs every frame, paused or not; the lastWaveSwap guard keeps each threshold from
			// firing more than once.
			SwapTextures(enemySpawn.waveNumber);
			waveText.Text = enemySpawn.waveText;

		}

		/// <summary>
		/// Number of entities currently on the enemy side.
		/// </summary>
		public int EnemyCount
		{
			get
			{
				return badGuys.Count;
			}
		}

		/// <summary>
		/// Renders the frame in dependency order: cube map, terrain buffers, lights, shadow map,
		/// camera parameters, then opaque world, additive lasers, particles and finally the
		/// orthographic HUD and overlays.
		/// </summary>
		public override void Draw(GameTime gameTime)
		{
			dynamicParticles.FlushAdditionPool();
			dynamicParticlesAdditive.FlushAdditionPool();

			normalMappingEffects.Parameters["Time"].SetValue(this.totalTime);

			// The cube map pass runs with depth testing off and no culling; depth testing is
			// turned back on before the shadow pass.
			graphicDevice.RenderState.DepthBufferEnable = false;
			graphicDevice.RenderState.CullMode = CullMode.None;
			RefreshCubeMap();
			// The cube map has to be rendered before it is bound, because its faces are render
			// targets that are rewritten every frame.
			normalMappingEffects.Parameters["CubeMap"].SetValue(fireCubeMap.GetTexture());

			// Terrain buffers are refreshed before the shadow pass so the shadow map and the main
			// pass draw the same terrain.
			snowfield.UpdateRenderBuffers(graphicDevice, normalMappingEffects);

			normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);

			// Set again every frame because RenderWorld clears this flag partway through its pass.
			lights[0].castShadow = true;
			Light.ApplytoShader(normalMappingEffects, lights);
			Light.ApplytoShader(particleEffects, lights);
			
			graphicDevice.RenderState.DepthBufferEnable = true;

			Matrix spotLightView;
			Matrix spotLightProjection;
			lights[0].GetSpotLightMatrices(out spotLightView, out spotLightProjection, out lightTex[0], Vector3.Up);

			normalMappingEffects.Parameters["matLightTex"].SetValue(lightTex);
			normalMappingEffects.Parameters["DepthMappingLightIndex"].SetValue(0);
			normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);
			// These parameters temporarily hold the light's view and projection for the shadow
			// pass; camera.SetCamera below replaces them with the player camera.
			normalMappingEffects.Parameters["matView"].SetValue(spotLightView);
			normalMappingEffects.Parameters["matViewProj"].SetValue(spotLightProjection);
			normalMappingEffects.CommitChanges();
			// Saves the device's depth buffer, binds the square shadow target with its matching
			// depth buffer, clears to white at depth 1, draws depth, then restores the back buffer
			// and the saved depth buffer.
			graphicDevice.SetRenderTarget(0, shadowMapBuffer);
			DepthStencilBuffer buffer = graphicDevice.DepthStencilBuffer;
				graphicDevice.DepthStencilBuffer = depthBuffer;
				graphicDevice.Clear(ClearOptions.DepthBuffer | ClearOptions.Target, new Vector4(1, 1, 1, 1), 1.0f, 0);
				RenderWorldShadows();
			graphicDevice.SetRenderTarget(0, null);
			graphicDevice.DepthStencilBuffer = buffer;
			// Both the world and particle effects sample the same shadow map.
			normalMappingEffects.Parameters["ShadowMap"].SetValue(shadowMapBuffer.GetTexture());
			particleEffects.Parameters["ShadowMap"].SetValue(shadowMapBuffer.GetTexture());

			camera.SetCamera(normalMappingEffects, "vecEye", "matWorld", "matView", "matViewProj");
			camera.SetCamera(particleEffects, "vecEye", "matWorld", "matView", "matViewProj");

			// Clears the back buffer before the opaque world, then draws additive lasers and
			// particles on top so they blend over it.
			graphicDevice.Clear(ClearOptions.DepthBuffer | ClearOptions.Target, Color.TransparentBlack, 1.0f, 0);
			RenderWorld();
			RenderWorldTransparent();
			RenderParticles();

			graphicDevice.RenderState.DepthBufferEnable = false;
			graphicDevice.RenderState.CullMode = CullMode.None;

			// Centred orthographic projection in screen pixels with y pointing up, matching the
			// HUD positions set in Init.
			Matrix matOrtho = Matrix.CreateOrthographic(screenSize.X, screenSize.Y, -1, 1);

			graphicDevice.RenderState.DepthBufferEnable = false;

			normalMappingEffects.Parameters["matViewProj"].SetValue(matOrtho);			
				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);

				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);
				for (int i = 0; i < 4; i++)
				{
					if (playersPlaying[i])
					{
						RenderHUD(i, new Vector3(playerHUDPos[i], 0));
					}
				}

				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);
				// Pause text is shown for every kind of pause, but the menu is hidden after game
				// over because it no longer accepts a choice.
				if (paused)
				{
					XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
						pauseText.Render(graphicDevice, normalMappingEffects);
					XNAHelper.EndTechnique(normalMappingEffects);

					if (!gameOver)
					{					
						XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
							menu.Render(graphicDevice, normalMappingEffects);
						XNAHelper.EndTechnique(normalMappingEffects);
					}
				}

				XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
					waveText.Render(graphicDevice, normalMappingEffects);
				XNAHelper.EndTechnique(normalMappingEffects);


				// Drawn last so the full-screen intermission art covers the HUD; waves 26, 51 and
				// 76 show the intermission or purchase art, and after wave 101 the wave number is
				// at least 99 so the ending image is shown.
				if (paused && intermission)
				{
					normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);
					if (enemySpawn.waveNumber < 99)
					{
						XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
						intermissionBackground.Render(graphicDevice, normalMappingEffects);
						XNAHelper.EndTechnique(normalMappingEffects);

						XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
						intermissionText.Render(graphicDevice, normalMappingEffects);
						XNAHelper.EndTechnique(normalMappingEffects);
					}
					else
					{
						XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
						endingBackground.Render(graphicDevice, normalMappingEffects);
						XNAHelper.EndTechnique(normalMappingEffects);
					}
				}
		}

		/// <summary>
		/// Draws every renderable entity into the shadow map with the depth technique; the terrain
		/// and static wall models are not drawn here, so they cast no shadows.
		/// </summary>
		private void RenderWorldShadows()
		{
			XNAHelper.ClearBoneMatrix(normalMappingEffects);

			normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);

			XNAHelper.SetTechnique(normalMappingEffects, "TSkinDepthMapped");
			for (int i = 0; i < renderList.Count; i++)
			{
				IRenderable rend = renderList[i];
				rend.Render(graphicDevice, normalMappingEffects, null);
				// Bone matrices are cleared after each model so one skinned model's pose does not
				// carry over to the next.
				XNAHelper.ClearBoneMatrix(normalMappingEffects);
			}
			XNAHelper.EndTechnique(normalMappingEffects);
		}

		/// <summary>
		/// Draws the ice and displaced snow with the spotlight's shadows enabled, then the entities
		/// with that flag off, then the static arena models with a rim-light technique.
		/// </summary>
		private void RenderWorld()
		{
			XNAHelper.ClearBoneMatrix(normalMappingEffects);
				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);

				lights[0].castShadow = true;		
				Light.ApplytoShader(normalMappingEffects, lights);			
				XNAHelper.SetTechnique(normalMappingEffects, "TIce");
					snowfield.RenderIce(graphicDevice, normalMappingEffects, null);
				XNAHelper.EndTechnique(normalMappingEffects);
				
				XNAHelper.SetTechnique(normalMappingEffects, "TDisplace");
					snowfield.Render(graphicDevice, normalMappingEffects, null);
				XNAHelper.EndTechnique(normalMappingEffects);

				lights[0].castShadow = false;		
				Light.ApplytoShader(normalMappingEffects, lights);

				XNAHelper.SetTechnique(normalMappingEffects, "TSkinNormalMapped");
				for (int i = 0; i < renderList.Count; i++)
				{
					IRenderable rend = renderList[i];
					// Rim power drops as Flash rises: Flash 0 gives 5 and Flash 1 gives 1.
					normalMappingEffects.Parameters["RimLightPower"].SetValue(5 - 4.0f * rend.Flash);
					rend.Render(graphicDevice, normalMappingEffects, null);
					XNAHelper.ClearBoneMatrix(normalMappingEffects);
				}
				XNAHelper.EndTechnique(normalMappingEffects);
				
				XNAHelper.SetTechnique(normalMappingEffects, "TSimpleRimLight");
				normalMappingEffects.Parameters["RimLightPower"].SetValue(5);

				// The static wall, grid and spawn-point models are all drawn rotated 45 degrees
				// about Y.
				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateRotationY(MathHelper.Pi / 4.0f));
				EntityFactory.Instance.GetModel("Grid").Render(graphicDevice, normalMappingEffects, null);
				EntityFactory.Instance.GetModel("LongWall").Render(graphicDevice, normalMappingEffects, null);
				EntityFactory.Instance.GetModel("SkinnyWall").Render(graphicDevice, normalMappingEffects, null);								
				EntityFactory.Instance.GetModel("SpawnPoints").Render(graphicDevice, normalMappingEffects, null);
				XNAHelper.EndTechnique(normalMappingEffects);
		}

		/// <summary>
		/// Additive laser pass; only vehicles and turrets in renderList draw lasers, and each entry
		/// is tested against both types.
		/// </summary>
		private void RenderWorldTransparent()
		{
			XNAHelper.ClearBoneMatrix(normalMappingEffects);
				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);

				XNAHelper.SetTechnique(normalMappingEffects, "TSimpleAdditive");
				for (int i = 0; i < renderList.Count; i++)
				{
					Vehicle vehicle = renderList[i] as Vehicle;
					if (vehicle != null)
					{
						vehicle.RenderLaser(graphicDevice, normalMappingEffects, null);
					}					
					
					Turret turret = renderList[i] as Turret;
					if (turret != null)
					{
						turret.RenderLaser(graphicDevice, normalMappingEffects, null);
					}
				}
				XNAHelper.EndTechnique(normalMappingEffects);
		}
	
		/// <summary>
		/// Draws each particle system with its own technique and world offset: snow raised 500, the
		/// dynamic pools and text at the origin, smoke at the origin, fire lowered 40 and fire2
		/// lowered 100.
		/// </summary>
		private void RenderParticles()
		{
			particleEffects.Parameters["Loop"].SetValue(true);
			particleEffects.Parameters["Time"].SetValue(this.totalTime);
			particleEffects.Parameters["matWorld"].SetValue(Matrix.CreateTranslation(0, 500, 0));
			XNAHelper.SetTechnique(particleEffects, "TParticleShader_Blend");
				fallingSnow.SetTextures(particleEffects);
				fallingSnow.Render(graphicDevice, particleEffects);
			XNAHelper.EndTechnique(particleEffects);

			particleEffects.Parameters["matWorld"].SetValue(Matrix.Identity);			
			XNAHelper.SetTechnique(particleEffects, "TParticleShader_DynamicBlend");
				dynamicParticles.Render(graphicDevice, particleEffects);
			XNAHelper.EndTechnique(particleEffects);

			particleEffects.Parameters["matWorld"].SetValue(Matrix.Identity);			
			XNAHelper.SetTechnique(particleEffects, "TParticleShader_DynamicAdd");
				dynamicParticlesAdditive.Render(graphicDevice, particleEffects);
			XNAHelper.EndTechnique(particleEffects);

			particleEffects.Parameters["matWorld"].SetValue(Matrix.CreateTranslation(0, 0, 0));
			XNAHelper.SetTechnique(particleEffects, "TParticleShader_Additive");
			smoke.SetTextures(particleEffects);
			smoke.Render(graphicDevice, particleEffects);
			XNAHelper.EndTechnique(particleEffects);

			particleEffects.Parameters["matWorld"].SetValue(Matrix.CreateTranslation(0, -40, 0));
			XNAHelper.SetTechnique(particleEffects, "TParticleShader_Additive");
			fire.SetTextures(particleEffects);
			fire.Render(graphicDevice, particleEffects);
			XNAHelper.EndTechnique(particleEffects);

			particleEffects.Parameters["matWorld"].SetValue(Matrix.CreateTranslation(0, -100, 0));
			XNAHelper.SetTechnique(particleEffects, "TParticleShader_Additive");
			fire2.SetTextures(particleEffects);
			fire2.Render(graphicDevice, particleEffects);
			XNAHelper.EndTechnique(particleEffects);

			// Text particles come last so they draw over the fire and smoke.
			particleEffects.Parameters["matWorld"].SetValue(Matrix.Identity);			
			XNAHelper.SetTechnique(particleEffects, "TParticleShader_DynamicTextBlend");
				dynamicTextParticles.Render(graphicDevice, particleEffects);
			XNAHelper.EndTechnique(particleEffects);
		}

		/// <summary>
		/// Draws one player's panel around position: background, health bar, a row of turret slots
		/// at y - 48, a row with one decoy slot at y - 96, then the name and score text.
		/// </summary>
		private void RenderHUD(int playerIndex, Vector3 position)
		{
			normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateTranslation(position));
			XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
				HUDBack.Render(graphicDevice, normalMappingEffects);
			XNAHelper.EndTechnique(normalMappingEffects);

			normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateTranslation(position));
			XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
				HUDHealthMeter.Render(graphicDevice, normalMappingEffects);
			XNAHelper.EndTechnique(normalMappingEffects);

			// The health bar is scaled in X and shifted left by half the width it lost, which
			// keeps its left edge fixed for a centred sprite: with a 200-wide meter at 0.75 health
			// the bar spans -100 to 50.
			float healthFraction = vehicles[playerIndex].energy / vehicles[playerIndex].maxEnergy;
			if (healthFraction <= 0)
			{
				healthFraction = 0;
			}
			normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateScale(healthFraction, 1, 1) * Matrix.CreateTranslation(position - new Vector3(HUDHealthMeter.Size.X * (1 - healthFraction) * .5f, 0, 0)));
			XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
				HUDHealth.Render(graphicDevice, normalMappingEffects);
			XNAHelper.EndTechnique(normalMappingEffects);

			Vector3 turretPosition = new Vector3(-HUDTurret.Size.X * 1.25f, -48, 0);
			// Slots shown in the turret row; each live turret and each waiting turret uses one,
			// and the remainder is drawn as ready icons.
			int turretHudCapacity = (int)vehicles[playerIndex].turretCount;
			for (int i = 0; i < vehicles[playerIndex].turretList.Count; i++)
			{
				Turret currentTurret = vehicles[playerIndex].turretList[i];

				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateTranslation(position + turretPosition));
				XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
				HUDTurret.Render(graphicDevice, normalMappingEffects);
				XNAHelper.EndTechnique(normalMappingEffects);

				float percent = currentTurret.energy / currentTurret.maxEnergy;
				if (percent <= 0)
				{
					percent = 0;
				}
				// Turret health shrinks vertically with the bottom edge held fixed, in the same
				// way as the health bar.
				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateScale(1, percent, 1) * Matrix.CreateTranslation(position + turretPosition - new Vector3(0, HUDTurretHealth.Size.Y * (1 - percent) * .5f, 0)));
				XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
				HUDTurretHealth.Render(graphicDevice, normalMappingEffects);
				XNAHelper.EndTechnique(normalMappingEffects);

				turretHudCapacity--;
				turretPosition.X += HUDTurret.Size.X * 1.25f;
			}

			for (int i = 0; i < vehicles[playerIndex].turretWaitList.Count; i++)
			{
				float waitTime = vehicles[playerIndex].turretWaitList[i];

				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateTranslation(position + turretPosition));
				XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
				HUDWait.Render(graphicDevice, normalMappingEffects);
				XNAHelper.EndTechnique(normalMappingEffects);

				// Wait bars are divided by 60 for turrets, so a wait value of 30 draws half
				// height.
				float percent = waitTime / 60f;
				if (percent <= 0)
				{
					percent = 0;
				}
				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateScale(1, percent, 1) * Matrix.CreateTranslation(position + turretPosition - new Vector3(0, HUDTurretHealth.Size.Y * (1 - percent) * .5f, 0)));
				XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
				HUDTurretWait.Render(graphicDevice, normalMappingEffects);
				XNAHelper.EndTechnique(normalMappingEffects);

				turretHudCapacity--;
				turretPosition.X += HUDTurret.Size.X * 1.25f;
			}

			// If turrets plus waits use up all the slots or more, the count is zero or negative
			// and no ready icons are drawn.
			for (int i = turretHudCapacity; i > 0; i--)
			{
				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateTranslation(position + turretPosition));
				XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
				HUDTurretReady.Render(graphicDevice, normalMappingEffects);
				XNAHelper.EndTechnique(normalMappingEffects);
				turretPosition.X += HUDTurret.Size.X * 1.25f;
			}

			// Decoy
			turretPosition = new Vector3(-HUDTurret.Size.X * 1.25f, -96, 0);
			// The decoy row always offers a single slot.
			turretHudCapacity = 1;

			for (int i = 0; i < vehicles[playerIndex].baitList.Count; i++)
			{
				Decoy currentDecoy = vehicles[playerIndex].baitList[i];

				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateTranslation(position + turretPosition));
				XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
				HUDDecoy.Render(graphicDevice, normalMappingEffects);
				XNAHelper.EndTechnique(normalMappingEffects);

				float percent = currentDecoy.energy / currentDecoy.maxEnergy;
				if (percent <= 0)
				{
					percent = 0;
				}
				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateScale(1, percent, 1) * Matrix.CreateTranslation(position + turretPosition - new Vector3(0, HUDTurretHealth.Size.Y * (1 - percent) * .5f, 0)));
				XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
				HUDTurretHealth.Render(graphicDevice, normalMappingEffects);
				XNAHelper.EndTechnique(normalMappingEffects);

				turretHudCapacity--;
				turretPosition.X += HUDTurret.Size.X * 1.25f;
			}

			for (int i = 0; i < vehicles[playerIndex].baitWaitList.Count; i++)
			{
				float waitTime = vehicles[playerIndex].baitWaitList[i];

				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateTranslation(position + turretPosition));
				XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
				HUDWait.Render(graphicDevice, normalMappingEffects);
				XNAHelper.EndTechnique(normalMappingEffects);

				// Decoy wait bars are divided by 180 instead of 60; a value of 90 draws half
				// height.
				float percent = waitTime / 180f;
				if (percent <= 0)
				{
					percent = 0;
				}
				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateScale(1, percent, 1) * Matrix.CreateTranslation(position + turretPosition - new Vector3(0, HUDTurretHealth.Size.Y * (1 - percent) * .5f, 0)));
				XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
				HUDTurretWait.Render(graphicDevice, normalMappingEffects);
				XNAHelper.EndTechnique(normalMappingEffects);

				turretHudCapacity--;
				turretPosition.X += HUDTurret.Size.X * 1.25f;
			}

			for (int i = turretHudCapacity; i > 0; i--)
			{
				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateTranslation(position + turretPosition));
				XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
				HUDTurretReady.Render(graphicDevice, normalMappingEffects);
				XNAHelper.EndTechnique(normalMappingEffects);
				turretPosition.X += HUDTurret.Size.X * 1.25f;
			}

			// The name and score text is anchored at the panel's left edge and 35 percent of its
			// height above the panel centre.
			normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateTranslation(position + new Vector3(-HUDBack.Size.X * .5f, HUDBack.Size.Y * .35f, 0)));
			XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
				playerHUD[playerIndex].Render(graphicDevice, normalMappingEffects);
			XNAHelper.EndTechnique(normalMappingEffects);
		}
		
		/// <summary>
		/// Renders the scene seen from the cube camera into all six faces of the 64-pixel cube map:
		/// two scaled "Light" models above and below the origin, plus the small fire particles.
		/// Draw then binds the result as CubeMap.
		/// </summary>
		private void RefreshCubeMap()
		{
			DepthStencilBuffer buffer = graphicDevice.DepthStencilBuffer;
			graphicDevice.DepthStencilBuffer = cubeMapDepthBuffer;

			for (int i = 0; i < 6; i++)
			{
				// The loop values 0 to 5 cast to the six CubeMapFace values.
				CubeMapFace face = (CubeMapFace)i;

				graphicDevice.SetRenderTarget(0, fireCubeMap, face);
				graphicDevice.Clear(ClearOptions.DepthBuffer | ClearOptions.Target, Color.TransparentBlack, 1.0f, 0);

				cubeMapCamera.SetSkyBoxCamera(face, normalMappingEffects, "vecEye", "matWorld", "matView", "matViewProj");

				// Each face redraws the same geometry: a 300-scale "Light" model 300 units up and
				// a flattened 500 by 500 copy 50 units down.
				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateScale(300) * Matrix.CreateTranslation(0, 300, 0));
				XNAHelper.SetTechnique(normalMappingEffects, "TSimple");
					EntityFactory.Instance.GetModel("Light").Render(graphicDevice, normalMappingEffects, null);
				XNAHelper.EndTechnique(normalMappingEffects);

				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateScale(500, 1, 500) * Matrix.CreateTranslation(0, -50, 0));
				XNAHelper.SetTechnique(normalMappingEffects, "TSimple");
					EntityFactory.Instance.GetModel("Light").Render(graphicDevice, normalMappingEffects, null);
				XNAHelper.EndTechnique(normalMappingEffects);

				cubeMapCamera.SetSkyBoxCamera(face, particleEffects, "vecEye", "matWorld", "matView", "matViewProj");

				particleEffects.Parameters["Loop"].SetValue(true);
				particleEffects.Parameters["Time"].SetValue(this.totalTime);
				// The small fire is spread 2x in X and Z and lowered 40 units.
				particleEffects.Parameters["matWorld"].SetValue(Matrix.CreateScale(2, 1, 2) * Matrix.CreateTranslation(0, -40, 0));
				XNAHelper.SetTechnique(particleEffects, "TParticleShader_Additive");
				smallFire.SetTextures(particleEffects);
				smallFire.Render(graphicDevice, particleEffects);
				XNAHelper.EndTechnique(particleEffects);
			}

			// Restores the back buffer and the saved depth buffer; Draw's later passes depend on
			// both being restored.
			graphicDevice.SetRenderTarget(0, null);
			graphicDevice.DepthStencilBuffer = buffer;
		}

		/// <summary>
		/// Stops the music and asks for the main menu once exitRequest has been set to zero or
		/// below by quit or game over; otherwise the screen stays on MAIN.
		/// </summary>
		public override GameScreenState ChangeScreen()
		{
			if (exitRequest <= 0)
			{
				DravaDorAudio.Stop(this.music);
				return GameScreenState.MAIN_MENU;
			}

			return GameScreenState.MAIN;
		}
	}
}
