/*
 * Base screen that holds a graphics device, a content manager and a full-screen quad, keeps a
 * running play time, and toggles pause on the players' Start button. Init must supply the players;
 * until then Update skips the button handling. RenderPostProcess draws the quad through a named
 * technique of the SpecialEffects shader, reading a color map and up to two optional effect maps.
 * Subclasses override Update, Draw, ChangeScreen and ExecuteCommand.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using System.Xml;

namespace ZalteRo
{
    public class DravaDorScreen
    {
        #region Fields

        protected GraphicsDevice graphicDevice;

        protected ContentManager contentManager;

        protected float totalTime;

        protected Vector2 screenSize;

        protected FullScreenSquare fullScreenSquare;

        protected Effect specialEffects;

        protected DravaDorPlayers players;

        public bool recording;
        public int savedFrameCounter;

        protected bool paused;
        protected bool isPausable;

        /// <summary>
        /// Starts true, so a Start press that is already held when the screen is created does not
        /// toggle pause until it has been released once.
        /// </summary>
        bool isStartHeld=true;
        #endregion
        #region Constructor
        public DravaDorScreen(GraphicsDevice device, ContentManager content)
        {
            this.graphicDevice = device;
            this.contentManager = content;

            this.screenSize = new Vector2(this.graphicDevice.Viewport.Width, this.graphicDevice.Viewport.Height);
            // The quad spans x from -1 to 1 and y from -aspectRatio to aspectRatio. At 1280x720
            // the ratio is 0.5625, so y runs from -0.5625 to 0.5625.
            float aspectRatio = this.screenSize.Y / this.screenSize.X;
            this.fullScreenSquare = new FullScreenSquare(this.graphicDevice, null, new Vector3(-1, -aspectRatio, 0), new Vector2(2, 2 * aspectRatio));

            this.specialEffects = contentManager.Load<Effect>(@"Shaders\SpecialEffects");  
        }
        #endregion

        public virtual void Init(DravaDorPlayers players)
        {
            this.players = players;
        }

        public virtual void DeInit()
        {
        }

        #region Updates
        public virtual void Update(GameTime gameTime)
        {
            // The guide overlay forces a pause but never lifts it; only a Start press unpauses.
            if (Guide.IsVisible && this.isPausable)
            {
                this.paused = true;
            }

            if (!paused)
            {
                // totalTime stops advancing while the screen is paused.
                totalTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
            }

            if (players != null)
            {
                if (players.IsStartPressed)
                {
                    // Edge detection makes the toggle fire once per press, on the first update
                    // that sees Start down after it was up.
                    if (!isStartHeld)
                    {
                        if (isPausable)
                        {
                            paused = !paused;
                        }
                        isStartHeld = true;
                    }
                }
                if (!players.IsStartPressed)
                {
                    isStartHeld = false;
                }
            }
        }
        #endregion

        #region Draw Functions
        public virtual void Draw(GameTime gameTime)
        {
            this.graphicDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Red, 1.0f, 0);

        }

        public virtual GameScreenState ChangeScreen()
        {
            return GameScreenState.None;
        }
        #endregion

        #region Post Processing
        protected void RenderPostProcess(string technique, RenderTarget2D Dest, RenderTarget2D ColorMap, RenderTarget2D EffectMap1, RenderTarget2D EffectMap2)
        {
            // Without a color map nothing is drawn and the render target is left as it was.
            if (ColorMap == null)
            {
                return;
            }
            // A null Dest draws into whatever target is currently set.
            if (Dest != null)
            {
                this.graphicDevice.SetRenderTarget(0, Dest);
            }

            // The orthographic box matches the quad for the color map's aspect. A 320x180 map
            // gives a height of 2·180/320 = 1.125.
            Matrix projMatrix = Matrix.CreateOrthographic(2, 2f * ColorMap.Height / ColorMap.Width, -1, 1);
            this.graphicDevice.RenderState.DepthBufferEnable = false;

            this.specialEffects.Parameters["matViewProj"].SetValue(projMatrix);
            this.specialEffects.Parameters["PixelOffset"].SetValue(new Vector2(1.0f / ColorMap.Width, 1.0f / ColorMap.Height));

            this.specialEffects.Parameters["ColorMap"].SetValue(ColorMap.GetTexture());
            if (EffectMap1 != null)
            {
                this.specialEffects.Parameters["SurfaceAdjust"].SetValue(new Vector2(-2.0f / EffectMap1.Width, -1.0f / EffectMap1.Height));
                this.specialEffects.Parameters["EffectSample1PixelOffset"].SetValue(new Vector2(1.0f / EffectMap1.Width, 1.0f / EffectMap1.Height));
                this.specialEffects.Parameters["EffectMap1"].SetValue(EffectMap1.GetTexture());
            }
            else
            {
                // Absent maps are bound as null so that a texture from an earlier call does not
                // stay bound.
                this.specialEffects.Parameters["EffectMap1"].SetValue((Texture)null);
            }
            if (EffectMap2 != null)
            {
                this.specialEffects.Parameters["EffectMap2"].SetValue(EffectMap2.GetTexture());
            }
            else
            {
                this.specialEffects.Parameters["EffectMap2"].SetValue((Texture)null);
            }
            // Parameter values are committed before the technique begins drawing.
            this.specialEffects.CommitChanges();
            XNAHelper.SetTechnique(specialEffects, technique, SaveStateMode.SaveState);
            fullScreenSquare.Render(this.graphicDevice, null);
            XNAHelper.EndTechnique(specialEffects);


            if (Dest != null)
            {
                this.graphicDevice.SetRenderTarget(0, null);
            }
        }
        #endregion

        public virtual void ExecuteCommand(XmlNode command)
        {
            if (command == null)
            {
                return;
            }

            switch (command.Name)
            {
                 default:
                        break;
            }
        }

        #region Functions Used for Inter-screen Communications
        public virtual void DrawLoadingStatus()
        {
        }
        #endregion
    }
}
