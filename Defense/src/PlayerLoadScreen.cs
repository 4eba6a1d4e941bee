/*
 * Runs the player-join and loading screen. Each controller presses A to join, each joined player's
 * tank spins in its own 256×256 render target, and those images are drawn as sprites over a
 * background together with gamertags and a rotating tip. Update tracks buttons with
 * release-then-press latches, Draw renders the offscreen vehicles before the 2D pass, and
 * ChangeScreen reads the latches to pick the next screen. Start copies the joined set into
 * playerPlaying and goes to loading, and B returns to the main menu. Neither happens until Draw
 * has shown the loading overlay at least once.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ZalteRo;

namespace Defense
{
    public class PlayerLoadScreen : DravaDorScreen
    {
        /// <summary>
        /// Start and B state, copied from the players each frame only after the matching Released
        /// flag has been set.
        /// </summary>
        protected bool IsStartPressed;
        protected bool IsBPressed;
        /// <summary>
        /// Set the first frame the button is seen up, so a press held over from the previous screen
        /// does not count.
        /// </summary>
        protected bool IsStartReleased;
        protected bool IsBReleased;
        private Effect normalMappingEffects;
        private Sprite background;
        private Sprite vehicleSprites;
        private Sprite loading;
        private Sprite loadingTitle;
        public GameData gameData;
        /// <summary>
        /// Counts frames in which the loading overlay was drawn; ChangeScreen waits while it is 0.
        /// </summary>
        private int drawCalled = 0;

        private Texture[] playerTexture = new Texture[4];
        private Texture[] playerBackIcons = new Texture[4];
        /// <summary>
        /// Per-slot join flags. Unlike Start and B, once set they stay set until ClearKeys.
        /// </summary>
        private bool[] playerAccepted = new bool[4];
        private ArticulatedModel vehicle;
        private SpriteText[] playerHUD = new SpriteText[4];
        /// <summary>
        /// Join result read after the screen exits with Load; ChangeScreen copies it from
        /// playerAccepted.
        /// </summary>
        public bool[] playerPlaying = new bool[4];
        /// <summary>
        /// Per-slot A-button release latches.
        /// </summary>
        private bool[] playerReleased = new bool[4];
        private Vector3[] playerVehiclePosition = new Vector3[4];
        private RenderTarget2D[] buffer = new RenderTarget2D[4];
        private string[] playersNames = new string[4];
        private SpriteText quickTipText;
        /// <summary>
        /// Seconds until the next tip. Starting at 0 makes the first Update show a tip at once.
        /// </summary>
        private float tipTimer = 0.0f;
        /// <summary>
        /// Ever-increasing tip counter; GetNextTip uses it modulo 8.
        /// </summary>
        private int currentTip = 0;
        private Light[] lights = new Light[4];

        private TrackingCamera camera;
        private SpriteText loadingText;
        
        public PlayerLoadScreen(GraphicsDevice device, ContentManager content, GameData gameData)
            : base(device, content)
        {
            this.gameData = gameData;
            isPausable = false;
          }

        public override void Init(DravaDorPlayers players)
        {
            base.Init(players);

            // Random starting tip, folded into the eight tips by GetNextTip's modulo.
            currentTip = XNAHelper.Random(0, 16);

            //Fetch the normal mapping effect.  This will be used to cacluate ligtting and bone animations
            //while drawing the vehicle portion of the character selection screen
            normalMappingEffects = contentManager.Load<Effect>(@"Shaders\normalmapping");

            //Load the font sprite sheet
            Texture font = XNAHelper.LoadTexture(graphicDevice, contentManager, @"Content\textures\GUI\font_256.png");

            background = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, @"Content\textures\GUI\selectionBackground.png"), screenSize);
            loading = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, @"Content\textures\GUI\loading.png"), screenSize);
            loadingTitle = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, @"Content\textures\GUI\loadingTitle.png"), screenSize);

            //A regular vehicle is loaded
            vehicle = FBXParser.Parse(@"Content\models\testVehicle.FBX", true);
            vehicle.Init(graphicDevice, null, XNAHelper.LoadTexture(graphicDevice, contentManager, @"Content\textures\tank_normal.png"), null, null);

            playerTexture[0] = XNAHelper.LoadTexture(graphicDevice, contentManager, @"Content\textures\player0_tank.png");
            playerTexture[1] = XNAHelper.LoadTexture(graphicDevice, contentManager, @"Content\textures\player1_tank.png");
            playerTexture[2] = XNAHelper.LoadTexture(graphicDevice, contentManager, @"Content\textures\player2_tank.png");
            playerTexture[3] = XNAHelper.LoadTexture(graphicDevice,contentManager, @"Content\textures\player3_tank.png");

            //Screen positions of each player's vehicle sprite
            playerVehiclePosition[0] = new Vector3(-415, 230, 0);
            // Slot 0 sits at (-415, 230) and slot 1 mirrors it at +395. Draw's orthographic
            // projection centers the origin, so these two form the top row and slots 2 and 3 at
            // -160 form the bottom row.
            playerVehiclePosition[1] = new Vector3(+395, 230, 0);
            playerVehiclePosition[2] = new Vector3(-415, -160, 0);
            playerVehiclePosition[3] = new Vector3(+395, -160, 0);

            // Name labels sit just left of and near each vehicle slot, showing Guest until Update
            // finds a gamertag.
            playerHUD[0] = new SpriteText(graphicDevice, @"Guest", new Vector2(-460, +220), 24, 0.5f, false, false, font);
            playerHUD[1] = new SpriteText(graphicDevice, @"Guest", new Vector2(+410, +220), 24, 0.5f, false, false, font);
            playerHUD[2] = new SpriteText(graphicDevice, @"Guest", new Vector2(-460, -150), 24, 0.5f, false, false, font);
            playerHUD[3] = new SpriteText(graphicDevice, @"Guest", new Vector2(+410, -150), 24, 0.5f, false, false, font);

            //The character selection screen need render targets that it can use to render
            //character's vehicles to.  These are then drawn as sprites on the selection screen
            buffer[0] = new RenderTarget2D(graphicDevice, 256, 256, 1, SurfaceFormat.Color);
            buffer[1] = new RenderTarget2D(graphicDevice, 256, 256, 1, SurfaceFormat.Color);
            buffer[2] = new RenderTarget2D(graphicDevice, 256, 256, 1, SurfaceFormat.Color);
            buffer[3] = new RenderTarget2D(graphicDevice, 256, 256, 1, SurfaceFormat.Color);

            // Shared sprite quad; Draw points its texture at each player's render target in turn.
            vehicleSprites = new Sprite(graphicDevice, null, new Vector2(256, 256));

            // Empty until the first Update fills it with a tip.
            quickTipText = new SpriteText(graphicDevice, "", new Vector2(0, -120), 32, 0.5f, true, true, font);

            // Resets the latches so buttons held when the screen opens must be released first.
            ClearKeys();

            // Preview camera placed at (0, 15, -45) and tracking a location at (0, 10, 0);
            // RenderVehicle applies it to the effect.
            camera = new TrackingCamera(new Vector3(0, 15, -45), new Location(new Vector3(0, 10, 0)), true, new CameraSettings(1.0f, 500.0f, MathHelper.PiOver4, 1));

            // Light used by the offscreen vehicle pass, with shadows turned off below.
            lights[0] = new Light(new Vector4(new Vector3(0, 500, 150), 1.0f), Vector4.Zero, new Vector4(0.25f, 0.25f, 0.25f, 1.0f), new Vector4(0.8f, 0.8f, 0.8f, 1.0f), new Vector4(0.8f, 0.8f, 0.8f, 1.0f), 2000.0f, 1.2566371f, 1);

            lights[0].castShadow = false;

            // Dot that DrawLoadingStatus blinks.
            loadingText = new SpriteText(graphicDevice, @".", new Vector2(475, -275), 32, 0.5f, true, true, font);
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            float elapsedTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

            tipTimer -= elapsedTime;
            if (tipTimer <= 0)
            {
                tipTimer = 8;
                quickTipText.Text = GetNextTip();
            }

            // The Released checks run before the flags are set below, so a button first seen up
            // this frame can only register a press from the next frame. Once armed, the field
            // follows the live state and drops back to false when the button is released.
            if (IsBReleased)
            {
                this.IsBPressed = players.IsBPressed;
            }
            if (IsStartReleased)
            {
                this.IsStartPressed = players.IsStartPressed;
            }
            if (players.IsBPressed == false)
            {
                this.IsBReleased = true;
            }
            if (players.IsStartPressed == false)
            {
                this.IsStartReleased = true;
            }

            // A joins a slot only after that slot's A has been seen up. If A was held from the
            // menu, joining waits for a release and a fresh press.
            if (playerReleased[0] == true)
            {
                if (players[PlayerIndex.One].IsAPressed)
                {
                    playerAccepted[0] = true;
                }
            }
            if (players[PlayerIndex.One].IsAPressed == false)
            {
                playerReleased[0] = true;
            }

            if (playerReleased[1] == true)
            {
                if (players[PlayerIndex.Two].IsAPressed)
                {
                    playerAccepted[1] = true;
                }
            }
            if (players[PlayerIndex.Two].IsAPressed == false)
            {
                playerReleased[1] = true;
            }

            if (playerReleased[2] == true)
            {
                if (players[PlayerIndex.Three].IsAPressed)
                {
                    playerAccepted[2] = true;
                }
            }
            if (players[PlayerIndex.Three].IsAPressed == false)
            {
                playerReleased[2] = true;
            }

            if (playerReleased[3] == true)
            {
                if (players[PlayerIndex.Four].IsAPressed)
                {
                    playerAccepted[3] = true;
                }
            }
            if (players[PlayerIndex.Four].IsAPressed == false)
            {
                playerReleased[3] = true;
            }

            // For each joined slot, swaps Guest for the gamertag of a gamer signed in on that
            // controller; with nobody signed in there, the label keeps its text.
            for (int i = 0; i < 4; i++)
            {
                if (playerAccepted[i] == true)
                {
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

                    for (int j = 0; j < Gamer.SignedInGamers.Count; j++)
                    {
                        SignedInGamer gamer = Gamer.SignedInGamers[j];
                        if (gamer.PlayerIndex == index)
                        {
                            playerHUD[i].Text = gamer.Gamertag;
                        }
                    }
                }
            }
        }

        public override void Draw(GameTime gameTime)
        {
            normalMappingEffects.Parameters["Time"].SetValue(totalTime);

            // Offscreen passes come first, each switching to a player's render target and back,
            // before the back buffer is cleared and drawn.
            for (int player = 0; player < 4; player++)
            {
                if (playerAccepted[player] == true)
                {
                    RenderVehicle(player);
                }
            }

            // Depth test is off for the 2D pass, so sprites layer in call order: background,
            // vehicles and names, tip, then overlay.
            graphicDevice.RenderState.DepthBufferEnable = false;
            graphicDevice.RenderState.CullMode = CullMode.CullClockwiseFace;

            graphicDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.CornflowerBlue, 1, 0);

            // Screen-sized orthographic projection centered on the screen, so sprite positions are
            // pixel offsets from the center.
            Matrix projectionMatrix = Matrix.CreateOrthographic(screenSize.X, screenSize.Y, -1, 1);

            graphicDevice.RenderState.DepthBufferEnable = false;

            normalMappingEffects.Parameters["matViewProj"].SetValue(projectionMatrix);
            normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);

            XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
            background.Render(graphicDevice, normalMappingEffects);
            XNAHelper.EndTechnique(normalMappingEffects);

            for (int i = 0; i < 4; i++)
            {
                if (playerAccepted[i] == true)
                {
                    // Texture of the render target that RenderVehicle filled this frame.
                    vehicleSprites.texture = buffer[i].GetTexture();
                    normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateTranslation(playerVehiclePosition[i]));

                    XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
                    vehicleSprites.Render(graphicDevice, normalMappingEffects);
                    XNAHelper.EndTechnique(normalMappingEffects);

                    // Resets the world matrix so the name is placed by its own coordinates rather
                    // than the vehicle offset.
                    normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);

                    XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
                    playerHUD[i].Render(graphicDevice, normalMappingEffects );
                    XNAHelper.EndTechnique(normalMappingEffects);

                }
            }

            normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);

            XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
            quickTipText.Render(graphicDevice, normalMappingEffects);
            XNAHelper.EndTechnique(normalMappingEffects);

            // The overlay shows while Start or B is armed and held, and counting it lets
            // ChangeScreen proceed.
            if (IsStartPressed || IsBPressed)
            {
                normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);

                XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
                loading.Render(graphicDevice, normalMappingEffects);
                XNAHelper.EndTechnique(normalMappingEffects);

                XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
                loadingTitle.Render(graphicDevice, normalMappingEffects);
                XNAHelper.EndTechnique(normalMappingEffects);

                drawCalled++;
            }
        }

        /// <summary>
        /// Reskins the one shared vehicle model with the player's texture as both color and mask
        /// map and draws it into that player's target, rotated about Y by totalTime radians. The
        /// target is cleared to transparent black so only the tank shows when drawn as a sprite,
        /// and rendering is switched back to the back buffer at the end.
        /// </summary>
        private void RenderVehicle(int player)
        {
            Light.ApplytoShader(normalMappingEffects, lights);
            camera.SetCamera(normalMappingEffects, "vecEye", "matWorld", "matView", "matViewProj");

            graphicDevice.RenderState.DepthBufferEnable = true;
            graphicDevice.RenderState.CullMode = CullMode.CullClockwiseFace;

            graphicDevice.SetRenderTarget(0, buffer[player]);
            graphicDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.TransparentBlack, 1, 0);

            XNAHelper.ClearBoneMatrix(normalMappingEffects);
            normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.CreateRotationY(totalTime));
            vehicle.ColorMap = playerTexture[player];
            vehicle.MaskMap = playerTexture[player];

            XNAHelper.SetTechnique(normalMappingEffects, "TSkinNormalMapped");
            vehicle.Render(graphicDevice, normalMappingEffects, null);
            XNAHelper.EndTechnique(normalMappingEffects);

            graphicDevice.SetRenderTarget(0, null);
        }

        /// <summary>
        /// Start is checked before B, so pressing both at once goes to Load.
        /// </summary>
        public override GameScreenState ChangeScreen()
        {
            if (this.drawCalled == 0)
            {
                return GameScreenState.None;
            }

            if (IsStartPressed)
            {
                for (int player = 0; player < 4; player++)
                {
                    // Joined slots become the playing set for the game.
                    playerPlaying[player] = playerAccepted[player];
                }
                ClearKeys();
                return GameScreenState.Load;
            }
            if (IsBPressed)
            {
                ClearKeys();
                return GameScreenState.MainMenu;
            }
            return GameScreenState.None;
        }

        /// <summary>
        /// Blinks the dot: (int)(totalTime × 2) is even for the first half of each unit. For
        /// example, 0.3 gives 0 and shows the dot, while 0.7 gives 1 and hides it.
        /// </summary>
        public override void DrawLoadingStatus()
        {
            if ((int)(totalTime * 2.0f) % 2 == 0)
            {
                normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);

                XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
                loadingText.Render(graphicDevice, normalMappingEffects);
                XNAHelper.EndTechnique(normalMappingEffects);
            }
        }
        /// <summary>
        /// Also zeroes drawCalled, so the overlay must be drawn again before another screen change.
        /// Join flags are cleared, but the HUD names keep their last text.
        /// </summary>
        private void ClearKeys()
        {
            drawCalled = 0;
            IsStartPressed = false;
            IsBPressed = false;
            IsStartReleased = false;
            IsBReleased = false;
            playerAccepted[0] = false;
            playerAccepted[1] = false;
            playerAccepted[2] = false;
            playerAccepted[3] = false;
            playerReleased[0] = false;
            playerReleased[1] = false;
            playerReleased[2] = false;
            playerReleased[3] = false;
        }

        /// <summary>
        /// Returns the tip for the counter modulo 8 and advances it, so Update cycles through the
        /// tips in order, one every eight seconds, from the random start.
        /// </summary>
        private string GetNextTip()
        {
            string tip = String.Empty;

            switch (currentTip % 8)
            {
                case 0:
                    tip = "TIP: THE CORE IN THE CENTER IS WHAT\nKEEPS MOST OF THE ICE FROM MELTING\nPROTECT IT";
                    break;
                case 1:
                    tip = "TIP: ENEMIES SOMETIMES LEAVE COLORED BONUSES\nDRIVE OVER THEM TO BECOME STRONGER";
                    break;
                case 2:
                    tip = "TIP: HEALING THE CORE WHEN IT'S AT\nMAXIMUM ENERGY WILL RESTORE THE ICE SHEET";
                    break;
                case 3:
                    tip = "TIP: TOUCHING THE CORE WILL HEAL YOUR PLOW";
                    break;
                case 4:
                    tip = "TIP: FALLING IN FIRE IS DEADLY";
                    break;
                case 5:
                    tip = "TIP: WHEN INVINCIBLE\nYOU CAN DRIVE OVER HOLES IN THE ICE";
                    break;
                case 6:
                    tip = "TIP: DISTRACT ENEMIES WITH A DECOY\nIT'S VERY EFFECTIVE ON BOSSES";
                    break;
                case 7:
                    tip = "TIP: YOUR ONLY PLOWING THROUGH HELL\nBECAUSE YOU'VE BEEN A BAD BOY";
                    break;
                default:
                    tip = "TIP: THE CORE IN THE CENTER IS WHAT KEEPS MOST OF THE ICE FROM MELTING. PROTECT IT.";
                    break;
            }
            currentTip++;
            return tip;
        }
    }
}
