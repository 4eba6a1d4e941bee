/*
 * Runs the title menu. Init loads the shader, the background and overlay sprites, and two
 * selection lists: a full one, and a trial one with BUY placed before EXIT. Update polls whichever
 * list matches Guide.IsTrialMode while no overlay and no Guide is showing, and turns the chosen
 * index into flags or overlays. ChangeScreen then reads and clears those flags to move on to the
 * difficulty screen or to quit. Draw paints the background, then either an open overlay or the
 * active menu. Purchase opens the marketplace for a permitted gamer, or else shows a sign-in
 * prompt.
 */
using System;  
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using ZalteRo;

namespace Defense
{
	public class MainMenuScreen : DravaDorScreen
	{
		#region Variables

		protected bool IsPlay;
		protected bool IsExitPressed;
		private Effect normalMappingEffects;
		private Sprite background;
		private Sprite instructions;
		private Sprite controls;
		
		private SpriteText loadingText;

		private SpriteText buyText;

		public GameData gameData;

		private bool showInstructions;
		private bool showControls;
		/// <summary>
		/// Starts true so that a button still held from the previous screen can't act here. It
		/// clears only on a frame where A, B, Start and Back are all up.
		/// </summary>
		private bool buttonHeld = true;

		private SelectionList menu;
		private SelectionList menuTrial;

		/// <summary>
		/// Counts Draw calls, so the intro sound starts only on the first frame drawn.
		/// </summary>
		int frameCounter;

		#endregion 

		public MainMenuScreen(GraphicsDevice device, ContentManager content, GameData gameData)
			: base(device, content)
		{
			this.gameData = gameData;
			isPausable = false;
		}

		public override void Init(DravaDorPlayers players)
		{
			base.Init(players);

			normalMappingEffects = contentManager.Load<Effect>("Shaders\\normalmapping");

			Texture font = XNAHelper.LoadTexture(graphicDevice, contentManager, @"Content\textures\GUI\font_256.png");

			background = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, @"Content\textures\GUI\background.png"), screenSize);

			instructions = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, @"Content\textures\GUI\Instructions.png"), screenSize);
			controls = new Sprite(graphicDevice, XNAHelper.LoadTexture(graphicDevice, contentManager, @"Content\textures\GUI\loading.png"), screenSize);
			menu = new SelectionList(graphicDevice, font, new Vector2(0, -75), null, XNAHelper.LoadTexture(graphicDevice, contentManager, @"Content\textures\GUI\selection.png"));
			menuTrial = new SelectionList(graphicDevice, font, new Vector2(0, -75), null, XNAHelper.LoadTexture(graphicDevice, contentManager, @"Content\textures\GUI\selection.png"));

			menu.Add(new Message("PLAY", 42, null, true, true));
			menu.Add(new Message("HOW TO PLAY", 42, null, true, true));
			menu.Add(new Message("CONTROLS", 42, null, true, true));
			menu.Add(new Message("EXIT", 42, null, true, true));

			// The trial list uses size 36 instead of 42, since it holds five entries rather than
			// four.
			menuTrial.Add(new Message("PLAY", 36, null, true, true));
			menuTrial.Add(new Message("HOW TO PLAY", 36, null, true, true));
			menuTrial.Add(new Message("CONTROLS", 36, null, true, true));
			menuTrial.Add(new Message("BUY", 36, null, true, true));
			menuTrial.Add(new Message("EXIT", 36, null, true, true));

			loadingText = new SpriteText(graphicDevice, ".", new Vector2(475.0f, -275.0f), 32, 0.5f, true, true, font);
			buyText = new SpriteText(graphicDevice, "PUCHASE THE FULL GAME\nAND PLAY MORE THAN 25 WAVES", new Vector2(0, 200), 36, 0.5f, true, true, font);
		}

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);

			float elapsedTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

			// Stays -1 when the list isn't polled, and no case below handles -1.
			int result = -1;
			PlayerIndex player = PlayerIndex.One;
			//check for selctions
			if (!Guide.IsVisible && !showControls && !showInstructions)
			{
				if (!Guide.IsTrialMode)
				{
					result = menu.Update(elapsedTime, players);
					player = menu.Who;
				}
				else
				{
					result = menuTrial.Update(elapsedTime, players);
					player = menuTrial.Who;
				}
				
				// Indexes follow the order of the Add calls. In full mode 3 is EXIT, while in
				// trial mode 3 is BUY and 4 is EXIT, so case 3 has to branch on trial mode.
				switch (result)
				{
					case 0: //play
					{
						IsPlay = true;
						break;
					}
					case 1: //show instruction
					{
						showInstructions = true;
						buttonHeld = true;
						break;
					}
					case 2: //show controls
					{
						showControls = true;
						buttonHeld = true;
						break;
					}
					case 3: //exit (purchase)
					{
						if (!Guide.IsTrialMode) IsExitPressed = true;
						else Purchase(player);
						break;
					}
					case 4: //exit (in trial)
					{
						IsExitPressed = true;
						break;
					}
				}

			}

			if (!buttonHeld)
			{
				if (showInstructions || showControls)
				{
					if (players.IsAPressed || players.IsBPressed || players.IsStartPressed || players.IsBackPressed)
					{
						buttonHeld = true;
						showInstructions = false;
						showControls = false;
						// Returning leaves buttonHeld true. A new press can only close an overlay
						// after all four buttons have first been released.
						return;

					}
				}
			}

			if (!(players.IsAPressed || players.IsBPressed || players.IsStartPressed || players.IsBackPressed))
			{
				buttonHeld = false;
			}
		}

		public override void Draw(GameTime gameTime)
		{
			++frameCounter;
			if (frameCounter == 1)
			{
				DravaDorAudio.Play("Intro");
			}

			// totalTime comes from the base screen and drives the shader's Time parameter.
			normalMappingEffects.Parameters["Time"].SetValue( totalTime );
			graphicDevice.RenderState.DepthBufferEnable = false;
			graphicDevice.RenderState.CullMode = CullMode.None;
			graphicDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.CornflowerBlue, 1.0f, 0);

			// The orthographic projection is centred on the origin and sized to the screen, with
			// an identity world matrix. Positions such as (0, -75) or (475, -275) are therefore
			// offsets from the screen centre.
			Matrix viewProj = Matrix.CreateOrthographic(screenSize.X, screenSize.Y, -1.0f,1.0f);
			graphicDevice.RenderState.DepthBufferEnable = false;

			normalMappingEffects.Parameters["matViewProj"].SetValue(viewProj);
			normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);
			XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
			background.Render(graphicDevice, normalMappingEffects);
			XNAHelper.EndTechnique(normalMappingEffects);

			if (showInstructions)
			{
				XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
				instructions.Render(graphicDevice, normalMappingEffects);
				XNAHelper.EndTechnique(normalMappingEffects);
			}

			if (showControls)
			{
				XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
				controls.Render(graphicDevice, normalMappingEffects);
				XNAHelper.EndTechnique(normalMappingEffects);
			}

			if (!showControls && !showInstructions)
			{
				#region Trial Mode

				if ( !Guide.IsTrialMode )
				{
					normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);
					XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
					menu.Render(graphicDevice, normalMappingEffects);
					XNAHelper.EndTechnique(normalMappingEffects);

				}
				else
				{
					normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);
					XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
					menuTrial.Render(graphicDevice, normalMappingEffects);
					XNAHelper.EndTechnique(normalMappingEffects);

					// The purchase pitch shows only while the trial list highlights index 3, which
					// is BUY.
					if (menuTrial.currentSelection == 3)
					{
						normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);
						XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
						buyText.Render(graphicDevice, normalMappingEffects);
						XNAHelper.EndTechnique(normalMappingEffects);
					}

				}
				#endregion
			}
		
			// Depth testing was turned off for the flat sprites, so it is turned back on for
			// whatever draws next.
			graphicDevice.RenderState.DepthBufferEnable = true;
		}

		public override void DrawLoadingStatus()
		{
			// Blinks on half-second steps. For example, totalTime 0.3 gives (int)0.6 = 0, so the
			// text is drawn; 0.7 gives (int)1.4 = 1, so it is hidden.
			if ((int)(totalTime * 2) % 2 == 0)
			{
				normalMappingEffects.Parameters["matWorld"].SetValue(Matrix.Identity);
				XNAHelper.SetTechnique(normalMappingEffects, "TSprite");
				loadingText.Render(graphicDevice, normalMappingEffects);
				XNAHelper.EndTechnique(normalMappingEffects);
			}
		}

		/// <summary>
		/// Each flag is cleared as it is read, so coming back to this menu later doesn't trigger
		/// the same switch again. If both flags are set, play wins.
		/// </summary>
		public override GameScreenState ChangeScreen()
		{
			if (IsPlay)
			{
				IsPlay = false;
				return GameScreenState.Difficulty;
			}

			if (IsExitPressed)
			{
				IsExitPressed = false;
				return GameScreenState.Quiting;
			}
			return GameScreenState.NoChange;

		}


		#region Mess With Trial

		/// <summary>
		/// Runs when the message box closes. retVal 0 is the "Ok" button, the only one offered.
		/// After a one-second pause, if the Guide has closed, it opens the sign-in pane for one
		/// player, limited to online profiles.
		/// </summary>
		private void MessageBoxCallBack(IAsyncResult result)
		{
			if (Guide.IsVisible)
			{
				int? retVal = Guide.EndShowMessageBox(result);
				Thread.Sleep(1000);
				if (retVal == 0 && !Guide.IsVisible)
				{
					Guide.ShowSignIn(1, true);
				}
			}
		}
		private void Purchase(PlayerIndex who)
		{
			// Purchase is allowed only when the Guide is closed and the gamer on that controller
			// is signed in with purchase rights. A null entry means no profile is signed in there,
			// and that case falls to the message box instead.
			if (!Guide.IsVisible && Gamer.SignedInGamers[who] != null &&
				Gamer.SignedInGamers[who].Privileges.AllowPurchaseContent)
			{
				
				try
				{
					// Any exception from opening the marketplace is swallowed, so the menu simply
					// stays where it is.
					Guide.ShowMarketplace(who);
				}
				catch
				{
					//this didn't work d'oh
				}
			}
			else if (!Guide.IsVisible)
			{
				//gamer is not signed in, or is not signed in with profile that allows
				//purchases
				Guide.BeginShowMessageBox(
				who,
				"Please Sing-In",
				"You must be signed-in with a profile that allows you to make purchases.",
				new string[] { "Ok" },
				0,
				MessageBoxIcon.Warning,
				MessageBoxCallBack,
				null);
			}
		}
		
		#endregion
	}
}
