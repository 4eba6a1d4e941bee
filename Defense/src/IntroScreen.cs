/*
 * Shows a single full-screen background image that fades in and out on a fixed timeline, then
 * hands over to the main menu. Update advances a seconds counter and derives an alpha value from
 * it. Draw renders the sprite with that alpha through a sprite technique on an orthographic
 * projection. ChangeScreen switches screens once ten seconds have passed.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Defense;
using ZalteRo;

namespace Defense
{
    public class IntroScreen : DravaDorScreen
    {
        private Effect normalMappingEffects;
        Sprite background;

        public GameData gameData;

        private int frameCounter = 0;
        private float displayTimer = 0;
        private float fadeInTimer = 0;
        
        public IntroScreen(GraphicsDevice device, ContentManager content, GameData gameData) : base(device, content)
        {
            this.gameData = gameData;
            isPausable = false;
        }

        public override void Init(DravaDorPlayers players)
        {
            base.Init(players);

            normalMappingEffects = contentManager.Load<Effect>("Shaders\\normalmapping");
            Texture2D font = XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\font_256.png");
            background = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, "Content\\textures\\GUI\\SyriVo.png"), screenSize);
        }
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            float elapsedTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Timeline: black for the first second, fade in from 1 to 2 s, fully shown from 2 to 8
            // s, fade out from 8 to 9 s, then black until the switch at 10 s.
            displayTimer += elapsedTime;

            if(displayTimer>=1 && displayTimer<=2)
            {
                // Alpha grows by the elapsed time, so over one second it reaches about 1; the next
                // branch then snaps it to exactly 1.
                fadeInTimer+=elapsedTime;
            }
            else if (displayTimer > 2 && displayTimer <= 8)
            {
                fadeInTimer = 1;
            }
            else if (displayTimer >= 8 && displayTimer < 9)
            {
                // Counts down from 1; from 9 s on it is forced to 0, so step size cannot leave it
                // slightly above or below zero.
                fadeInTimer-=elapsedTime;
            }
            else if (displayTimer >= 9)
            {
                fadeInTimer = 0;
            }

        }

        public override void Draw(GameTime gameTime)
        {
            normalMappingEffects.Parameters["Time"].SetValue(totalTime);
            graphicDevice.RenderState.DepthBufferEnable = false;
            graphicDevice.RenderState.CullMode = CullMode.None;
            graphicDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1.0f, 0);
            
            // An orthographic projection sized to the screen draws the sprite in screen units with
            // no perspective.
            Matrix projectionMatrix = Matrix.CreateOrthographic(screenSize.X, screenSize.Y, -1, 1.0f);
            graphicDevice.RenderState.DepthBufferEnable = false;
            normalMappingEffects.Parameters["matViewProj"].SetValue(projectionMatrix);
            normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);
            normalMappingEffects.Parameters["Alpha"].SetValue(fadeInTimer);
            XNAHelper.SetTechnique(normalMappingEffects, "TSpriteIntro");
            background.Render(graphicDevice, normalMappingEffects);
            XNAHelper.EndTechnique(normalMappingEffects);
            // Restore Alpha to 1 so the effect is not left at the fade value for later draws.
            normalMappingEffects.Parameters["Alpha"].SetValue(1f);
            
            graphicDevice.RenderState.DepthBufferEnable = true;
        }

        public override void DrawLoadingStatus()
        {
        }

        public override GameScreenState ChangeScreen()
        {
            if (displayTimer >= 10)
            {
                return GameScreenState.MainMenu;
            }
            return GameScreenState.NoChange;
        }
    }
}
