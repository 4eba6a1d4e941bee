/*
 * Runs the game: it sets up a windowed 1280x720 device at a fixed step of about 30 updates a
 * second and builds the intro, main menu and player-load screens over one shared GameData and
 * DravaDorPlayers. It then starts two threads, and each one parses FBX models, attaches textures
 * and registers every model under a name in EntityFactory.Instance. Each frame, Update drives
 * players, the active screen and audio, and then MonitorScreenChange reads the screen's
 * ChangeScreen result and swaps screens. Entering the main game builds a MainScreen and sets frame
 * rate and turret limit from the number of joined players. It joins both loaders before starting
 * that screen, so a load failure is thrown instead of starting play.
 */
#region Using Statements
using System;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using ZalteRo;
#endregion

namespace Defense
{
    /// <summary>
    /// Game subclass that owns the screen switch: only activeScreen is updated and drawn. The other
    /// screen fields keep their instances so switching back reuses them, except mainScreen, which
    /// is rebuilt each time the main game is entered.
    /// </summary>
    public class DefenseGame : Microsoft.Xna.Framework.Game
    {
        protected GraphicsDeviceManager graphics;
        /// <summary>
        /// Screen that receives Update and Draw each frame; while it is null, Update skips players
        /// and screen, Draw draws nothing and MonitorScreenChange returns at once.
        /// </summary>
        protected DravaDorScreen activeScreen;
        /// <summary>
        /// Created at field initialisation so it exists before LoadContent hands it to the screens.
        /// </summary>
        protected DravaDorPlayers players = new DravaDorPlayers();

        protected PlayerLoadScreen playerLoadScreen;
        protected MainMenuScreen mainMenuScreen;
        protected IntroScreen introScreen;
        /// <summary>
        /// Built anew in MonitorScreenChange each time the Main state is chosen, and cleared when
        /// going back to the main menu.
        /// </summary>
        protected MainScreen mainScreen;

        /// <summary>
        /// Single GameData built in LoadContent and passed to every screen, including each new
        /// MainScreen.
        /// </summary>
        protected GameData gameData;

        // Loading thread
        protected Thread loadThread;
        /// <summary>
        /// Second loader thread; both threads are started in LoadContent, polled by Draw through
        /// IsAlive, joined before the main game starts and aborted in UnloadContent.
        /// </summary>
        protected Thread loadThread2;
        // A loader's failure, thrown on once both loaders are joined.
        protected Exception loadError;


        /// <summary>
        /// The GraphicsDeviceManager must exist by the end of the constructor so the framework can
        /// create the device before Initialize. The gamer services component is what makes Guide
        /// usable, and Update reads Guide.IsVisible.
        /// </summary>
        public DefenseGame(){
            graphics = new GraphicsDeviceManager(this);

            // Root
            Content.RootDirectory = "Content";

            // Gamer services
            Components.Add(new GamerServicesComponent(this));
        }

        protected override void Initialize(){
            // TimeSpan ticks are 100 ns, so 333334 ticks is about 33.3 ms, giving about 30 fixed
            // updates a second; MonitorScreenChange sets the same value again for games with fewer
            // than three players.
            TargetElapsedTime = TimeSpan.FromTicks(333334);
            IsFixedTimeStep = true;

            graphics.PreferredBackBufferFormat = SurfaceFormat.Color;
            graphics.PreferredBackBufferHeight = 720;
            graphics.PreferredBackBufferWidth = 1280;
            graphics.IsFullScreen = false;
            // With vertical sync off, frame pacing comes only from the fixed time step set above.
            graphics.SynchronizeWithVerticalRetrace = false;
            graphics.PreferMultiSampling = false;
            // ApplyChanges pushes these settings to the device before base.Initialize, which goes
            // on to call LoadContent.
            graphics.ApplyChanges();

            Window.Title = "Plows in Hell";

            base.Initialize();
        }

        /// <summary>
        /// Runs on the game thread: screens and audio are set up synchronously, and the model
        /// loaders start last, so the intro screen can run while models are still being loaded.
        /// </summary>
        protected override void LoadContent(){
            //  Setup game data
            gameData = new GameData();

            // Screens
            introScreen = new IntroScreen(GraphicsDevice, Content, gameData);
            mainMenuScreen = new MainMenuScreen(GraphicsDevice, Content, gameData);
            // The playerPlaying flags of this screen are read later by MonitorScreenChange, both
            // to build MainScreen and to count players.
            playerLoadScreen = new PlayerLoadScreen(GraphicsDevice, Content, gameData);

            // Set starting active screen
            activeScreen = introScreen;

            ////// Initialize audio
            DravaDorAudio.Initialize(@"Content\Audio\Audio.xgs", @"Content\Audio\Waves.xwb", @"Content\Audio\Sounds.xsb");

            // Players
            introScreen.Init(players);
            // All screens share the same DravaDorPlayers instance. Join and input state carry across
            // screen changes, and MainScreen gets the same instance later.
            mainMenuScreen.Init(players);
            // Screens get the players object before any loader starts, so input works on the intro
            // screen from the first frame.
            playerLoadScreen.Init(players);

            // Create a new thread.
            loadThread = new Thread(LoadModels);
            // Both loaders use GraphicsDevice and Content from their own threads while the game
            // thread keeps updating and drawing.
            loadThread.Start();

            // Create a new thread.
            loadThread2 = new Thread(LoadModelsPart2);
            // The two loaders register different names; a type added to either list is only sure
            // to be registered once MonitorScreenChange has joined both threads.
            loadThread2.Start();
        }

        /// <summary>
        /// First loader: scenery, grid, light and most enemy and projectile types. Each step parses
        /// an FBX file and calls Init with the device, three textures loaded through XNAHelper and
        /// null. It then registers the model under a name, with either a creation function or null
        /// in its place.
        /// </summary>
        private void LoadModels(){
            // Any exception here ends loading. Every type from the failed step onward is left
            // unregistered, so MonitorScreenChange throws it on after the Join.
            try
            {
                int id1 = Thread.CurrentThread.ManagedThreadId;
                // Pins this thread to hardware thread 3, while LoadModelsPart2 uses 5, so the two
                // loaders run on separate hardware threads.
                Thread.CurrentThread.SetProcessorAffinity(new int[] { 3 });
                int id2 = Thread.CurrentThread.ManagedThreadId;

                // Ground Snow

                ArticulatedModel amGroundSnow = FBXParser.Parse(@"Content\models\snowfield.FBX", true);
                // Snow, like the other scenery types in this method, is registered with null where
                // the enemy types pass a creation function.
                amGroundSnow.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\snow.png"),
                      XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\snow_normal.png"),
                                                            XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\snow_mask.png"), null);

                // Add snow
                EntityFactory.Instance.AddType("Snow", null, amGroundSnow);

                // Ground Ice
                ArticulatedModel amGroundIce = FBXParser.Parse(@"Content\models\icesheet.FBX", true);
                amGroundIce.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\ice.png"),
                      XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\snow_normal.png"),
                    XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\snow_mask.png"), null);

                EntityFactory.Instance.AddType("IceSheet", null, amGroundIce);

                //Spawn Points
                ArticulatedModel amGridPoint = FBXParser.Parse(@"Content\models\spawnpoints.FBX", true);
                amGridPoint.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\spawnpoint.png"),
                     XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\spawnpoint_normal.png"),
                     XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\spawnpoint_mask.png"), null);
                // Add Spawn Points
                EntityFactory.Instance.AddType("SpawnPoints", null, amGridPoint);

                // long Wall
                ArticulatedModel amGridLongWall = FBXParser.Parse(@"Content\models\longWall.FBX", true);
                amGridLongWall.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\longwall.png"),
                      XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\longwall_normal.png"),
                      XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\longwall_mask.png"), null);

                // Add long Wall
                EntityFactory.Instance.AddType("LongWall", null, amGridLongWall);

                // skinny Wall
                ArticulatedModel amGridSkinnyWall = FBXParser.Parse(@"Content\models\skinnyWalls.FBX", true);
                amGridSkinnyWall.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\skinnywall.png"),
                      XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\skinnywall_normal.png"),
                      XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\skinnywall_mask.png"), null);

                // Add skinny Wall
                EntityFactory.Instance.AddType("SkinnyWall", null, amGridSkinnyWall);

                // Grid
                ArticulatedModel amGridGrid = FBXParser.Parse(@"Content\models\grid.FBX", true);
                // The grid reuses the three skinny wall textures; only its FBX file differs.
                amGridGrid.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\skinnywall.png"),
                      XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\skinnywall_normal.png"),
                      XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\skinnywall_mask.png"), null);

                // Add Grid
                EntityFactory.Instance.AddType("Grid", null, amGridGrid);

                // Light
                ArticulatedModel amGridLight = FBXParser.Parse(@"Content\models\light.FBX", true);
                // The light has its own first texture but borrows the skinny wall's other two.
                amGridLight.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\light.png"),
                      XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\skinnywall_normal.png"),
                      XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\skinnywall_mask.png"), null);

                // Add Light
                EntityFactory.Instance.AddType("Light", null, amGridLight);

                // Enemy 1

                ArticulatedModel amEnemy = FBXParser.Parse(@"Content\models\testenemy.FBX", true);
                // From this step on, types are registered with a creation function such as
                // Enemy.Create alongside the model.
                amEnemy.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\baseEnemy.png"),
                             XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\baseEnemy_normal.png"),
                                                   XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\graymetal.png"),
                                                                                                               null);

                // Add Enemy
                EntityFactory.Instance.AddType("Enemy", Enemy.Create, amEnemy);

                // Boss 1

                ArticulatedModel amEnemyBoss = FBXParser.Parse(@"Content\models\boss1.FBX", true);
                amEnemyBoss.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\baseEnemy.png"),
                             XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\baseEnemy_normal.png"),
                                                 XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\graymetal.png"),
                                                                                                            null);

                // Add Boss 1
                EntityFactory.Instance.AddType("Boss1", EnemyBoss1.Create, amEnemyBoss);

                // Spinner

                ArticulatedModel amEnemySpinner = FBXParser.Parse(@"Content\models\spinny.FBX", true);
                // The spinner model is parsed once and registered twice: Boss2 below shares this
                // same ArticulatedModel instance but uses EnemyBoss2.Create.
                amEnemySpinner.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\spinning.png"),
                                                    XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\spinning_normal.png"),
                                                    XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\graymetal.png"),
                                                                                                                null);

                // Add Spinner
                EntityFactory.Instance.AddType("Spinner", EnemySpinner.Create, amEnemySpinner);

                // Boss 2
                EntityFactory.Instance.AddType("Boss2", EnemyBoss2.Create, amEnemySpinner);

                // Mortar Shot

                ArticulatedModel amMortarShot = FBXParser.Parse(@"Content\models\bullet.FBX", true);
                // MortarShot parses bullet.FBX into its own instance; LoadModelsPart2 parses the
                // same file again for Weapon, so the two types hold separate models with the same
                // textures.
                amMortarShot.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\graymetal.png"),
                              XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\snow_normal.png"),
                                                    XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\graymetal.png"),
                                                                                                                null);

                // Add Mortar Shot
                EntityFactory.Instance.AddType("MortarShot", Mortar.Create, amMortarShot);


                // Mortar

                ArticulatedModel amEnemyMortar = FBXParser.Parse(@"Content\models\mortar.FBX", true);
                amEnemyMortar.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\spinning.png"),
                                          XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\spinning_normal.png"),
                                          XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\graymetal.png"),
                                                                                                                null);

                // Add Mortar
                EntityFactory.Instance.AddType("Mortar", EnemyMortar.Create, amEnemyMortar);


                // Skull

                ArticulatedModel amEnemySkull = FBXParser.Parse(@"Content\models\skull.FBX", true);
                // The skull textures are used again by FinalBoss in LoadModelsPart2, but on a
                // different FBX model.
                amEnemySkull.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\skullUVMap.png"),
                                                  XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\snow_normal.png"),
                                                  XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\graymetal.png"),
                                                                                                                null);

                // Add Skull
                EntityFactory.Instance.AddType("Skull", EnemySkull.Create, amEnemySkull);
            }
            catch (Exception ex) { loadError = ex; }
        }

        /// <summary>
        /// Second loader, pinned to hardware thread 5: flammer and boss types, turret, weapon
        /// shots, core, decoy and a Drop type with no model. It stops at its first exception, just
        /// like LoadModels, while the other loader carries on. If both loaders fail, loadError
        /// keeps whichever exception was stored last.
        /// </summary>
        private void LoadModelsPart2(){
            try
            {
            int id1 = Thread.CurrentThread.ManagedThreadId;
            Thread.CurrentThread.SetProcessorAffinity(new int[] { 5 });
            int id2 = Thread.CurrentThread.ManagedThreadId;


            // Enemy Flammer

            ArticulatedModel amEnemyFlammer = FBXParser.Parse(@"Content\models\flammer.FBX", true);
            amEnemyFlammer.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\flammer.png"),
                                      XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\flammer_normal.png"),
                                      XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\graymetal.png"),
                                                                                                null);

            // Add Enemy
            EntityFactory.Instance.AddType("Flammer", EnemyFlammer.Create, amEnemyFlammer);


            // Boss 3

            ArticulatedModel amEnemyBoss3 = FBXParser.Parse(@"Content\models\boss3.FBX", true);
            // Boss3 shares the flammer normal texture and graymetal but has its own first texture.
            amEnemyBoss3.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\flammer3.png"),
                                      XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\flammer_normal.png"),
                                      XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\graymetal.png"),
                                                                                                null);
            // Add Enemy
            EntityFactory.Instance.AddType("Boss3", EnemyBoss3.Create, amEnemyBoss3);

            // Final Boss

            ArticulatedModel amEnemyFinalBoss = FBXParser.Parse(@"Content\models\finalboss.FBX", true);
            amEnemyFinalBoss.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\skullUVMap.png"),
                                              XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\snow_normal.png"),
                                              XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\graymetal.png"),
                                                                                                            null);

            // Add Enemy
            EntityFactory.Instance.AddType("FinalBoss", EnemyFinalBoss.Create, amEnemyFinalBoss);

            // Turret

            ArticulatedModel amTurret = FBXParser.Parse(@"Content\models\testturret.FBX", true);
            // Turret is registered here on the second thread, so it is not guaranteed to exist
            // before the Join in MonitorScreenChange.
            amTurret.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\turret.png"),
                         XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\turret_normal.png"),
                         XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\graymetal.png"),
                                                                                        null);

            // Add Turret type
            EntityFactory.Instance.AddType("Turret", Turret.Create, amTurret);

            // Weapon Model 

            ArticulatedModel amWeapon = FBXParser.Parse(@"Content\models\bullet.FBX", true);
            // Weapon and HealShot are both registered with Weapon.Create and differ only in name,
            // model and textures.
            amWeapon.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\graymetal.png"),
                          XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\snow_normal.png"),
                                                XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\graymetal.png"),
                                                                                                            null);

            // Add Weapon
            EntityFactory.Instance.AddType("Weapon", Weapon.Create, amWeapon);

            // Laser Model 

            ArticulatedModel amLaser = FBXParser.Parse(@"Content\models\laser.FBX", true);
            // Laser is registered with null in place of a creation function, like the scenery
            // types.
            amLaser.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\laser.png"),
                                                         XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\snow_normal.png"),
                                                         XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\graymetal.png"),
                                                                                                                         null);

            // Add Laser
            EntityFactory.Instance.AddType("Laser", null, amLaser);

            // Heal Shot Model 

            ArticulatedModel amHealshot = FBXParser.Parse(@"Content\models\healshot.FBX", true);
            amHealshot.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\healshot.png"),
                         XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\snow_normal.png"),
                         XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\graymetal.png"),
                                                                null);

            // Add Heal Shot
            EntityFactory.Instance.AddType("HealShot", Weapon.Create, amHealshot);

            // Core Model 

            ArticulatedModel amCore = FBXParser.Parse(@"Content\models\core.FBX", true);
            amCore.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\core.png"),
                         XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\core_normal.png"),
                         XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\light.png"),
                                                        null);

            // Add Core
            EntityFactory.Instance.AddType("Core", Core.Create, amCore);

            // Decoy Model 

            ArticulatedModel amDecoy = FBXParser.Parse(@"Content\models\core.FBX", true);
            // Decoy parses core.FBX into a second instance and gives it the ice texture and
            // graymetal, leaving Core's textures unchanged.
            amDecoy.Init(GraphicsDevice, XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\ice.png"),
                         XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\core_normal.png"),
                         XNAHelper.LoadTexture(GraphicsDevice, Content, @"Content\textures\graymetal.png"),
                                                                                        null);

            // Add Decoy
            EntityFactory.Instance.AddType("Decoy", Decoy.Create, amDecoy);

            // Drop Model 

            EntityFactory.Instance.AddType("Drop", Drop.Create, null);

            }
            catch (Exception ex) { loadError = ex; }
        }
        /// <summary>
        /// Runs when the game shuts down, which can happen while models are still loading if Exit
        /// is reached before the Join. Audio is shut down first, then each loader thread is
        /// aborted.
        /// </summary>
        protected override void UnloadContent(){
            // Unload audio
            DravaDorAudio.Shutdown();

            if (loadThread != null)
            {
                loadThread.Abort();
            }

            if (loadThread2 != null)
            {
                loadThread2.Abort();
            }
        }

        // Update game
        protected override void Update(GameTime gameTime){
            // While the active screen is recording, neither players nor the screen are updated,
            // but audio and screen-change checks still run every frame.
            if (activeScreen != null && !activeScreen.recording)
            {
                // While the system Guide overlay is showing, player input is not polled, yet the
                // screen itself keeps updating.
                if (!Guide.IsVisible)
                {
                    // Update Players
                    players.Update();
                }

                // Update screen
                activeScreen.Update(gameTime);
            }

            // Update audio
            DravaDorAudio.Update();

            // Monitor active screen for changes
            MonitorScreenChange();

            // base.Update updates the registered components, including the gamer services
            // component added in the constructor.
            base.Update(gameTime);
        }

        // Draw game
        protected override void Draw(GameTime gameTime){
            // Draw screen
            if (activeScreen != null)
            {
                // Both loader fields are read below without a null check; LoadContent sets them
                // before the first Draw, since base.Initialize calls LoadContent.
                activeScreen.Draw(gameTime);

                // The screen blinks its loading dot while a loader thread is still running.
                if (loadThread.IsAlive || loadThread2.IsAlive)
                {
                    activeScreen.DrawLoadingStatus();
                }
            }

            base.Draw(gameTime);
        }

        // Find the screen state that has been marked as complete, get
        // the screen to move to, and change to that screen
        protected void MonitorScreenChange(){
            if (activeScreen == null)
            {
                return;
            }

            // ChangeScreen is asked once per frame, after the screen's own Update; any result not
            // handled below keeps the current screen.
            switch (activeScreen.ChangeScreen())
            {
                case GameScreenState.Exit:
                    // Exit asks the game to stop; UnloadContent then aborts any loader that has
                    // not yet ended.
                    Exit();
                    return;
                case GameScreenState.Main:
                    // The MainScreen constructor runs before the loaders are joined, so it may run
                    // while models are still loading; only Init below waits for them.
                    mainScreen = new MainScreen(GraphicsDevice, Content, gameData, playerLoadScreen.playerPlaying);

                    // 3 player timing

                    int p = (from player in playerLoadScreen.playerPlaying where player == true select player).Count();

                    // Counts the true flags in playerPlaying. With three of them, for example, the
                    // step becomes 500001 ticks, about 50 ms or 20 updates a second, and the
                    // static turret limit drops to 2 for every player.
                    if (p >= 3)
                    {
                        TargetElapsedTime = TimeSpan.FromTicks(500001);
                        MainScreen.maxTurretPerPlayer = 2;
                    }
                    else
                    {
                        // Resetting the step here matters because an earlier game with three or
                        // more players will have left it at 500001 ticks; one or two players get
                        // about 30 updates a second and 3 turrets each.
                        TargetElapsedTime = TimeSpan.FromTicks(333334);
                        MainScreen.maxTurretPerPlayer = 3;
                    }

                    // Wait for load to finish
                    if (loadThread != null)
                    {
                        // Join blocks the game thread, so Update and Draw stall until loading
                        // ends; on later entries to the main game both threads have already ended
                        // and Join returns at once.
                        loadThread.Join();
                    }

                    if (loadThread2 != null)
                    {
                        loadThread2.Join();
                    }

                    // Checked only after both joins, when neither loader can still write
                    // loadError; the loader's exception is kept as InnerException.
                    if (loadError != null)
                    {
                        throw new InvalidOperationException("Loading the models failed", loadError);
                    }

                    // Init gets the shared players only once every type has been registered.
                    mainScreen.Init(players);
                    activeScreen = mainScreen;
                    return;
                case GameScreenState.MainMenu:
                    // Dropping the reference lets the finished game go; the next Main state builds
                    // a fresh MainScreen.
                    mainScreen = null;
                    activeScreen = mainMenuScreen;
                    return;
                case GameScreenState.PlayerLoad:
                    // The same PlayerLoadScreen instance is reused, and nothing here resets it
                    // before it becomes active again.
                    activeScreen = playerLoadScreen;
                    return;
            }
        }
    }
}
