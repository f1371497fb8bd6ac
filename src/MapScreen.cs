/*
 * Runs a popup map screen in which the player steers a cursor over the level map, highlights
 * nearby entities, sets or clears waypoints and zooms the camera. HandleInput moves
 * TargetRealCursorPos. Update eases RealCursorPos toward that target and the camera toward
 * DisplayCursorPos. FindEntityToHighlight stores the nearest named entity in
 * ScreenManager.MapHighlightedEnt, and the display cursor can snap onto it. PreDraw renders a glow
 * pass into the interface glow target and Draw renders the normal pass, using the same helpers
 * with an isGlow flag. Until the "AllowMapInput" trigger is set, tutorial triggers take over the
 * cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Medusa
{
	/// <summary>
	/// Highlight names and descriptions are cached on ScreenManager, keyed by entity, and rebuilt
	/// only when missing or when the entity marks them dirty.
	/// </summary>
	public class MapScreen : GameScreen
	{
		/// <summary>
		/// Set in LoadContent; UnloadContent clears it only while it still points at this screen,
		/// so unloading an older map screen leaves a newer one's reference intact.
		/// </summary>
		public static MapScreen instance;

		/// <summary>
		/// Drawn cursor position in map units and the point the camera follows; equals
		/// RealCursorPos unless snapped onto a highlighted system.
		/// </summary>
		public Vector2 DisplayCursorPos;
		/// <summary>
		/// Smoothed cursor position; Update moves it a quarter of the remaining gap toward
		/// TargetRealCursorPos each frame, and waypoints are started from it.
		/// </summary>
		public Vector2 RealCursorPos;
		/// <summary>
		/// Position written directly by input, tutorial steering and "goto player"; highlight
		/// searches measure from it.
		/// </summary>
		public Vector2 TargetRealCursorPos;

		public Camera2D Camera;

		/// <summary>
		/// These read through to ScreenManager on every access, so any change to the UI palette or
		/// screen scale shows up on the next draw.
		/// </summary>
		private Color red { get => ScreenManager.UiRed; }
		private Color green { get => ScreenManager.UiGreen; }
		private Color blue { get => ScreenManager.UiBlue; }

		private float screenScale { get => ScreenManager.ScreenScale; }
		/// <summary>
		/// Width in pixels of the highlight box and of the description wrap area, e.g. 825 at a
		/// screen scale of 1.5.
		/// </summary>
		private float highlightBoxWidth { get => 550 * ScreenManager.ScreenScale; }

		SpriteBatch spriteBatch;
		SpriteFont timeFont;
		float timeTextScale = 0.8f;
		SpriteFont hlNameFont;
		SpriteFont hlInfoFont;
		float hlNameTextScale = 0.8f;
		float hlInfoTextScale = 0.6f;
		SpriteFont keysFont;
		float keysTextScale = 0.8f;
		Engine engine;
		Texture2D pixel;

		/// <summary>
		/// Opaque red used to fill the indicator block and tint the arrow in the normal pass.
		/// </summary>
		Color coreIndicatorBgColor = new Color(1f, 0f, 0f, 1f);
		Texture2D coreArrow;
		/// <summary>
		/// Default indicator message; DrawCoreIndicator switches to the second string when the
		/// current ship option is a finale.
		/// </summary>
		string coreIndicatorText = "摧毁核心";
		string finalepodIndicatorText = "占领神器";
		SpriteFont coreIndicatorFont;
		float coreIndicatorTextScale = 0.8f;
		/// <summary>
		/// Rotation origin, in texture pixels, for the arrow sprite.
		/// </summary>
		Vector2 coreArrowOrigin = new Vector2(15, 15);

		/// <summary>
		/// Reference zoom for cursor speed: cameraSpeedMod = idealZoom / current zoom, so with
		/// scale 1 and zoom 0.1 the cursor moves ten times faster per frame, keeping on-screen
		/// speed similar at every zoom.
		/// </summary>
		float idealZoom;
		float cameraSpeedMod = 1;

		/// <summary>
		/// Display cursor converted to screen pixels through the camera transform in Update;
		/// DrawCursor places the crosshair with it.
		/// </summary>
		Vector2 screenCursorPos;

		/// <summary>
		/// True only when the highlighted entity is a system object; checked before the display
		/// cursor is snapped.
		/// </summary>
		bool isValidSnapObject;

		/// <summary>
		/// Stops the enemy ship sidebar from reacting to the thumbstick, which drives the map
		/// cursor here, and hides the HUD and minimap; Close undoes all three.
		/// </summary>
		public MapScreen()
		{
			if (ScreenManager.instance.LastEnemyOption != null && ScreenManager.instance.LastEnemyOption.ShipSidebar != null)
				ScreenManager.instance.LastEnemyOption.ShipSidebar.NoThumbstickInput = true;
			
			Hud.instance.Disable();
			Minimap.instance.Disable();
		}

		public override void LoadContent()
		{
			// Published before anything else so code run during loading can already reach this
			// screen.
			instance = this;

			// reinit the systems sidebar for the enemy
			if(ScreenManager.LastEnemyOption != null && ScreenManager.LastEnemyOption.ShipSidebar == null)
				ScreenManager.CreateShipSidebar(ScreenManager.LastEnemyOption);
			// Whether it was just created or already existed, the sidebar is reset: tech advances
			// are removed and systems reinitialized before the map draws it.
			if (ScreenManager.LastEnemyOption != null && ScreenManager.LastEnemyOption.ShipSidebar != null)
			{
				ScreenManager.LastEnemyOption.ShipSidebar.RemoveTechAdvances();
				ScreenManager.LastEnemyOption.ShipSidebar.ReinitializeSystems();

				// The ship class dialog trigger is queued only in campaign mode and only when it
				// names something.
				if (!ScreenManager.CurrentCampaign.ArcadeMode && !String.IsNullOrEmpty(ScreenManager.LastEnemyOption.ShipClass.DialogTrigger))
					ScreenManager.CurrentCampaign.AddTrigger(ScreenManager.LastEnemyOption.ShipClass.DialogTrigger);
			}

			base.LoadContent();

			engine = Engine.instance;
			spriteBatch = ScreenManager.SpriteBatch;
			Camera = new Camera2D(ScreenManager.GraphicsDevice, ScreenManager.ScreenSize);
			// The camera starts at a tenth of the screen scale, e.g. 0.1 at scale 1, inside the
			// 0.02 to 0.6 range HandleInput clamps to.
			Camera.Zoom = ScreenManager.ScreenScale / 10;
			idealZoom = ScreenManager.ScreenScale;

			// Cursor and camera both start on the player, so opening the map shows the player
			// centred with no easing.
			Camera._currentPosition = Engine.instance.Player.Position;
			RealCursorPos = Camera._currentPosition;
			TargetRealCursorPos = RealCursorPos;

			// A 1x1 white texture, tinted at draw time, for the crosshair lines and indicator
			// block; disposed in UnloadContent.
			pixel = new Texture2D(ScreenManager.GraphicsDevice, 1, 1, false, SurfaceFormat.Color);
			pixel.SetData(new Color[] { Color.White });

			coreArrow = ScreenManager.Content.Load<Texture2D>("UI\\Ingame\\map-core-arrow");

			timeFont = ScreenManager.Fonts.VCR_28;
			keysFont = ScreenManager.Fonts.VCR_28;
			hlNameFont = ScreenManager.Fonts.VCR_28;
			hlInfoFont = ScreenManager.Fonts.VCR_28;
			coreIndicatorFont = ScreenManager.Fonts.VCR_28;

			IsPopup = true;

			TransitionOffTime = TimeSpan.FromSeconds(0.5);
			TransitionOnTime = TimeSpan.FromSeconds(0.5);

			if(!ScreenManager.CurrentCampaign.ArcadeMode)
			{
				// The else-if chain adds at most one map hint per load: the first whose condition
				// holds and whose trigger is not yet set, e.g. a level with flak and jammers gets
				// "map_flak" first and "map_jammer" on a later visit.
				if(Nemesis.instance.Cores.Count > 1 && !ScreenManager.CurrentCampaign.IsTriggered("map_twocores"))
					ScreenManager.CurrentCampaign.AddTrigger("map_twocores");
				else if(Nemesis.instance.FlakCannonSystems.Count > 0 && !ScreenManager.CurrentCampaign.IsTriggered("map_flak"))
					ScreenManager.CurrentCampaign.AddTrigger("map_flak");
				else if(Nemesis.instance.FailsafeSystems.Count > 0 && !ScreenManager.CurrentCampaign.IsTriggered("map_failsafe"))
					ScreenManager.CurrentCampaign.AddTrigger("map_failsafe");
				else if(Nemesis.instance.Jammers.Count > 0 && !ScreenManager.CurrentCampaign.IsTriggered("map_jammer"))
					ScreenManager.CurrentCampaign.AddTrigger("map_jammer");
				else if(Nemesis.instance.RepairSystems.Count > 0 && !ScreenManager.CurrentCampaign.IsTriggered("map_repair"))
					ScreenManager.CurrentCampaign.AddTrigger("map_repair");
				else if(Nemesis.instance.DroneHealthSystems.Count > 0 && !ScreenManager.CurrentCampaign.IsTriggered("map_armor"))
					ScreenManager.CurrentCampaign.AddTrigger("map_armor");
			}

			// Both cues exist from load onward, so HandleInput and ExitScreen can query their
			// state without null checks; stopped cues are replaced later by fresh ones.
			CursorCue = ScreenManager.SoundBank.GetCue("UI_ST_Menu_Cursor");
			ZoomCue = ScreenManager.SoundBank.GetCue("UI_ST_Menu_Zoom_Loop");
		}

		public override void UnloadContent()
		{
			// Tutorial campaigns are told the map closed so the tutorial script can continue.
			if (ScreenManager.CurrentCampaign.GiveTutorial)
				ScreenManager.CurrentCampaign.AddTrigger("MapExit");

			pixel.Dispose();

			if (instance == this)
				instance = null;

			base.UnloadContent();
		}

		void Close()
		{
			// Captured before ExitScreen so the same sidebar is restored even if the screen's
			// state changes during exit.
			var enemyOption = ScreenManager.LastEnemyOption;
			ScreenManager.PlayUISound("UI_ST_Menu_Back");
			// ExitScreen stops both audio loops before the base transition starts.
			ExitScreen();
			InputHelper.instance.GamepadCursorControl = GamePadCursorControl.None;

			// Undoes the constructor's thumbstick block and resets the sidebar scroll and input,
			// so it reopens in its default state.
			if (enemyOption != null && enemyOption.ShipSidebar != null)
			{
				enemyOption.ShipSidebar.ScrollY = 0;
				enemyOption.ShipSidebar.DisableInput();
				enemyOption.ShipSidebar.NoThumbstickInput = false;
			}

			// Opened from a menu, the map only unhides that menu; opened from gameplay, it
			// restores the HUD and minimap.
			if (ParentMenu == null)
			{
				Minimap.instance.Enable();
				Hud.instance.Enable();
			}
			else
				ParentMenu.Hidden = false;
		}

		/// <summary>
		/// When set, closing unhides this menu instead of re-enabling the HUD.
		/// </summary>
		public MenuScreen ParentMenu;

		public Cue CursorCue;
		public Cue ZoomCue;
		/// <summary>
		/// Absolute game time in seconds until which the zoom loop keeps playing; each zoom step
		/// sets it 0.1 s ahead, so the loop continues while zoom is held and ends shortly after.
		/// </summary>
		public double ZoomCueTime;

		/// <summary>
		/// Owner.GamepadPlayer of -1 means the input helper's default pad state is used; other
		/// values index the per-player state arrays.
		/// </summary>
		public CharPlayer Owner;
		/// <summary>
		/// Runs once per frame: tutorial steering or exit checks, then cursor movement, zoom,
		/// waypoint commands, highlight search, snapping, goto-player and finally the audio cues;
		/// the early returns skip everything after them.
		/// </summary>
		public override void HandleInput(InputHelper input, GameTime gameTime)
		{
			var enemyOption = ScreenManager.LastEnemyOption;
			bool zoomed = false;
			bool cameraMoved = false;

			GamePadState prevGPState, gpState;
			if (Owner.GamepadPlayer == -1)
			{
				prevGPState = input.PreviousGamePadState;
				gpState = input.GamePadState;
			}
			else
			{
				prevGPState = input.LastGamePadStates[Owner.GamepadPlayer];
				gpState = input.CurrentGamePadStates[Owner.GamepadPlayer];
			}

			//detect that we're in tutorial mode and not allowing input yet
			if (ScreenManager.instance.CurrentCampaign.GiveTutorial && !ScreenManager.instance.CurrentCampaign.IsTriggered("AllowMapInput"))
			{
				// Tutorial mode: the player cannot move the cursor, and it is steered to whichever
				// entity the latest highlight trigger names, checked in the order sentry, shield,
				// core.
				DisplayCursorPos = TargetRealCursorPos;
				Vector2 targetLocation = Engine.instance.Player.Position;

				if (ScreenManager.CurrentCampaign.IsTriggered("HighlightSentry"))
					targetLocation = Nemesis.instance.SentrySystems[0].GetMapOffset();
				else if (ScreenManager.CurrentCampaign.IsTriggered("HighlightShield"))
					targetLocation = Nemesis.instance.Shields[0].GetMapOffset();
				else if (ScreenManager.CurrentCampaign.IsTriggered("HighlightCore"))
					targetLocation = Nemesis.instance.Cores[0].GetMapOffset();

				// "BackToPlayer" overrides any highlight target; once the cursor is within 5 units
				// of the player, "AllowMapInput" is set and normal input begins on the next call.
				if (ScreenManager.CurrentCampaign.IsTriggered("BackToPlayer"))
				{
					targetLocation = Engine.instance.Player.Position;
					if (Vector2.Distance(TargetRealCursorPos, targetLocation) < 5)
						ScreenManager.CurrentCampaign.AddTrigger("AllowMapInput");
				}

				// Moves a fixed 2.5 units per call toward the target while more than 1 unit away,
				// so travel time grows with distance.
				if (Vector2.Distance(TargetRealCursorPos, targetLocation) > 1)
					TargetRealCursorPos = TargetRealCursorPos + (Vector2.Normalize(targetLocation - TargetRealCursorPos) * 2.5f);

				// Still searched so the steered-to entity gets its highlight box; in this mode the
				// search admits only the first shield, core and sentry.
				FindEntityToHighlight();

				return;
			}

			//check for exiting the screen
			if (input.IsMenuCancel() || input.IsMenuStart())
			{
				Close();
				return;
			}

			// The keyboard map key closes the screen only once the transition is complete
			// (TransitionAlpha of 1), so a press during the fade-in is ignored.
			if (TransitionAlpha == 1 && PlayerFunc.IsDownNew(input, ScreenManager.KeysBinds["本地地图"]))
			{
				Close();
				return;
			}

			// The gamepad map button and B close on a new press only, compared against the
			// previous pad state.
			if (gpState.IsButtonDown(ScreenManager.KeysBinds["本地地图"].Button) && prevGPState.IsButtonUp(ScreenManager.KeysBinds["本地地图"].Button))
			{
				Close();
				return;
			}

			if (gpState.IsButtonDown(Buttons.B) && prevGPState.IsButtonUp(Buttons.B))
			{
				Close();
				return;
			}

			//enable sidebar input when up or down is pressed while it's disabled
			if (enemyOption != null && enemyOption.ShipSidebar != null && !enemyOption.ShipSidebar.InputEnabled)
			{
				// A fresh up or down press hands input to the sidebar, via the D-pad in gamepad
				// mode and the arrow keys otherwise.
				if (input.GamepadMode)
				{
					if ((gpState.DPad.Down == ButtonState.Pressed && prevGPState.DPad.Down == ButtonState.Released) ||
						(gpState.DPad.Up == ButtonState.Pressed && prevGPState.DPad.Up == ButtonState.Released))
						enemyOption.ShipSidebar.EnableInput();
				}
				else
				{
					if ((input.KeyboardState.IsKeyDown(Keys.Down) && input.PreviousKeyboardState.IsKeyUp(Keys.Down)) ||
						(input.KeyboardState.IsKeyDown(Keys.Up) && input.PreviousKeyboardState.IsKeyUp(Keys.Up)))
						enemyOption.ShipSidebar.EnableInput();
				}
			}

			//camera movement
			var cameraMovement = Vector2.Zero;

			// Stick Y is negated because stick up is positive while map Y grows downward; keyboard
			// gives 0.3 per axis, so a diagonal is about 0.42, both scaled by cameraSpeedMod.
			if (input.GamepadMode)
				cameraMovement += new Vector2(gpState.ThumbSticks.Left.X, -gpState.ThumbSticks.Left.Y) * 0.9f * cameraSpeedMod;
			else
			{
				var kb = ScreenManager.instance.KeysBinds;
				if (PlayerFunc.IsDown(input, kb["左"]))
					cameraMovement.X -= 0.3f * cameraSpeedMod;
				if (PlayerFunc.IsDown(input, kb["右"]))
					cameraMovement.X += 0.3f * cameraSpeedMod;
				if (PlayerFunc.IsDown(input, kb["Up"]))
					cameraMovement.Y -= 0.3f * cameraSpeedMod;
				if (PlayerFunc.IsDown(input, kb["下"]))
					cameraMovement.Y += 0.3f * cameraSpeedMod;
			}

			TargetRealCursorPos += cameraMovement;

			if (cameraMovement.Length() > 0.01f)
				cameraMoved = true;

			// scroll wheel zooming
			if (input.MouseState.ScrollWheelValue > input.PreviousMouseState.ScrollWheelValue)
			{
				// Each frame adds 1.75 * dt * Zoom, about 2.9% at 60 fps, so zoom changes by a
				// proportion of its value; a wheel tick counts as one frame's step, however far
				// the wheel moved.
				Camera.Zoom += 35 * (float)gameTime.ElapsedGameTime.TotalSeconds * Camera.Zoom / 20;
				ZoomCueTime = gameTime.TotalGameTime.TotalSeconds + 0.1f;
				zoomed = true;
			}
			else if (input.MouseState.ScrollWheelValue < input.PreviousMouseState.ScrollWheelValue)
			{
				Camera.Zoom -= 35 * (float)gameTime.ElapsedGameTime.TotalSeconds * Camera.Zoom / 20;
				ZoomCueTime = gameTime.TotalGameTime.TotalSeconds + 0.1f;
				zoomed = true;
			}

			// trigger zooming
			if (gpState.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.RightTrigger))
			{
				Camera.Zoom += 35 * (float)gameTime.ElapsedGameTime.TotalSeconds * Camera.Zoom / 20;
				ZoomCueTime = gameTime.TotalGameTime.TotalSeconds + 0.1f;
				zoomed = true;
			}
			if (gpState.IsButtonDown(Microsoft.Xna.Framework.Input.Buttons.LeftTrigger))
			{
				Camera.Zoom -= 35 * (float)gameTime.ElapsedGameTime.TotalSeconds * Camera.Zoom / 20;
				ZoomCueTime = gameTime.TotalGameTime.TotalSeconds + 0.1f;
				zoomed = true;
			}

			// Clamped after every source is applied, so the wheel and triggers together cannot
			// push past 0.02 or 0.6.
			Camera.Zoom = Math.Min(Math.Max(Camera.Zoom, 0.02f), 0.6f);

			// if the player zoomed and didn't move the camera, clear the target to be the current position
			if (zoomed && !cameraMoved)
				TargetRealCursorPos = DisplayCursorPos;


			if (input.GamepadMode)
			{
				//waypoint start/stop
				if (gpState.Buttons.A == ButtonState.Pressed && prevGPState.Buttons.A == ButtonState.Released)
				{
					// Jammers change only the sound; StartWaypointTask is still called with the
					// smoothed cursor position.
					if (Nemesis.instance.Jammers.Count > 0)
						ScreenManager.PlayUISound("unavailable");
					else
						ScreenManager.PlayUISound("UI_ST_Menu_SelectB");

					CryptarkGame.instance_crypt.StartWaypointTask(RealCursorPos);
				}

				if (gpState.Buttons.Y == ButtonState.Pressed && prevGPState.Buttons.Y == ButtonState.Released)
				{
					ScreenManager.PlayUISound("UI_ST_Menu_SelectB");

					CryptarkGame.instance_crypt.ClearWaypoint();
				}
			}
			else
			{
				//waypoint start/stop
				if (input.MouseState.LeftButton == ButtonState.Pressed && input.PreviousMouseState.LeftButton == ButtonState.Released)
				{
					if (Nemesis.instance.Jammers.Count > 0)
						ScreenManager.PlayUISound("unavailable");
					else
						ScreenManager.PlayUISound("UI_ST_Menu_SelectB");

					CryptarkGame.instance_crypt.StartWaypointTask(RealCursorPos);
				}

				if (input.MouseState.RightButton == ButtonState.Pressed && input.PreviousMouseState.RightButton == ButtonState.Released)
				{
					ScreenManager.PlayUISound("UI_ST_Menu_SelectB");

					CryptarkGame.instance_crypt.ClearWaypoint();
				}
			}

			//search for an entity under the cursor to highlight it
			FindEntityToHighlight();

			// With MapSystemSnap on and a system highlighted, the drawn cursor jumps onto that
			// system; otherwise it mirrors RealCursorPos.
			if (ScreenManager.GameConfig.MapSystemSnap)
			{
				if (ScreenManager.MapHighlightedEnt != null && isValidSnapObject)
				{
					DisplayCursorPos = ScreenManager.MapHighlightedEnt.GetMapOffset();

					// if the camera is stationary, force its position - otherwise it gets jittery when the cursor snaps
					if (!cameraMoved)
					{
						RealCursorPos = DisplayCursorPos;
						TargetRealCursorPos = RealCursorPos;
					}
				}
				else
					DisplayCursorPos = RealCursorPos;
			}
			else
				DisplayCursorPos = RealCursorPos;


			if (input.GamepadMode)
			{
				//goto player
				if (gpState.Buttons.X == ButtonState.Pressed && prevGPState.Buttons.X == ButtonState.Released)
				{
					ScreenManager.PlayUISound("UI_ST_Menu_SelectB");

					// Only the target is set, so the cursor eases to the player over several
					// frames; the highlight is cleared until the next search.
					TargetRealCursorPos = Engine.instance.Player.Position;

					ScreenManager.MapHighlightedEnt = null;
				}
			}
			else
			{
				if (input.KeyboardState.IsKeyDown(Keys.Space) && input.PreviousKeyboardState.IsKeyUp(Keys.Space))
				{
					ScreenManager.PlayUISound("UI_ST_Menu_SelectB");

					TargetRealCursorPos = Engine.instance.Player.Position;

					ScreenManager.MapHighlightedEnt = null;
				}
			}

			//clamp movement
			if (cameraMovement.Length() > 0.3f)
				cameraMovement = Vector2.Normalize(cameraMovement) * 0.3f;

			//cue handling
			if (!IsExiting)
			{
				if (cameraMovement.Length() > 0.01f)
				{
					// A stopped cue cannot be replayed, so a new one is fetched from the sound
					// bank; a cue that is neither playing nor stopping is simply started.
					if (CursorCue.IsStopped)
					{
						CursorCue = ScreenManager.SoundBank.GetCue("UI_ST_Menu_Cursor");
						CursorCue.Play();
					}
					else if (!CursorCue.IsPlaying && !CursorCue.IsStopping)
						CursorCue.Play();
				}
				else
				{
					// When movement stops, the loop ends as authored and a one-shot tail sound
					// plays, once per stop because IsStopping is then true.
					if (CursorCue.IsPlaying && !CursorCue.IsStopping)
					{
						CursorCue.Stop(AudioStopOptions.AsAuthored);

						ScreenManager.PlayUISound("UI_ST_Menu_Cursor_Tail");
					}
				}

				// The zoom loop stops immediately, not as authored, once ZoomCueTime has passed.
				if (ZoomCueTime > gameTime.TotalGameTime.TotalSeconds)
				{
					if (ZoomCue.IsStopped)
					{
						ZoomCue = ScreenManager.SoundBank.GetCue("UI_ST_Menu_Zoom_Loop");
						ZoomCue.Play();
					}
					else if (!ZoomCue.IsPlaying && !ZoomCue.IsStopping)
						ZoomCue.Play();
				}
				else
				if (ZoomCue.IsPlaying)
				{
					ZoomCue.Stop(AudioStopOptions.Immediate);

					ScreenManager.PlayUISound("UI_ST_Menu_Zoom_Tail");
				}
			}
			else
			{
				// During the exit transition both loops are silenced and never restarted.
				if (ZoomCue.IsPlaying)
					ZoomCue.Stop(AudioStopOptions.Immediate);
				if (CursorCue.IsPlaying)
					CursorCue.Stop(AudioStopOptions.Immediate);
			}
		}

		/// <summary>
		/// Clears the highlight, then scans all update entities for the closest one within a pickup
		/// radius of TargetRealCursorPos. The radius is 25, or 40 for systems and stations,
		/// converted to map units and divided by zoom, so it covers roughly the same screen area at
		/// any zoom; at zoom 0.1 it is ten times the converted value. Only characters with a
		/// display name, and non-shield objects with a display name, can win. Deactivated enemies
		/// are skipped.
		/// </summary>
		private void FindEntityToHighlight()
		{
			float bestDistance = float.MaxValue;
			Entity prevHighlight = ScreenManager.MapHighlightedEnt;

			var nemesis = Nemesis.instance;
			ScreenManager.MapHighlightedEnt = null;

			foreach (Entity ent in Engine.instance.AllUpdateEntities)
			{
				if (ent.EnemyDeactivated)
					continue;

				// In the tutorial before "AllowMapInput", with an enemy option and at least one
				// shield, core and sentry, only the first of each can be highlighted.
				if(ScreenManager.instance.CurrentCampaign.GiveTutorial && !ScreenManager.instance.CurrentCampaign.IsTriggered("AllowMapInput") && ScreenManager.instance.LastEnemyOption != null &&
					nemesis.Shields != null && nemesis.Shields.Count > 0 &&
					nemesis.Cores != null && nemesis.Cores.Count > 0 &&
					nemesis.SentrySystems != null && nemesis.SentrySystems.Count > 0 &&
					ent != nemesis.Shields[0] && ent != nemesis.Cores[0] && ent != nemesis.SentrySystems[0])
					continue;

				float distance = Vector2.Distance(TargetRealCursorPos, ent.GetMapOffset());

				float maxDistance = 25f;
				if (ent.Type == EntityType.OBJECT && (ent.GameObject.Class.System || ent.GameObject.Class.Type == GameObjectType.STATION))
					maxDistance = 40f;
				maxDistance = ConvertUnits.ToSimUnits(maxDistance) / Camera.Zoom;

				// The strict less-than keeps the first entity found among equal distances.
				if (distance < maxDistance && distance < bestDistance)
				{
					if (ent.Type == EntityType.CHARACTER)
					{
						if (!String.IsNullOrEmpty(ent.Character.Class.DisplayName))
						{
							ScreenManager.MapHighlightedEnt = ent;
							bestDistance = distance;
						}
					}
					else if (ent.Type == EntityType.OBJECT &&
							!String.IsNullOrEmpty(ent.GameObject.Class.Displayname) &&
							ent.GameObject.Class.Type != GameObjectType.SHIELD)
					{
						ScreenManager.MapHighlightedEnt = ent;
						bestDistance = distance;
					}
				}
			}

			isValidSnapObject = ScreenManager.MapHighlightedEnt != null && ScreenManager.MapHighlightedEnt.Type == EntityType.OBJECT && ScreenManager.MapHighlightedEnt.GameObject.Class.System;

			// The hover sound plays only when a different system object becomes highlighted;
			// characters, stations and the same system give no sound.
			if (ScreenManager.MapHighlightedEnt != null && prevHighlight != ScreenManager.MapHighlightedEnt &&
				ScreenManager.MapHighlightedEnt.Type == EntityType.OBJECT && ScreenManager.MapHighlightedEnt.GameObject.Class.System)
				ScreenManager.PlayUISound("UI_ST_Menu_HoverLevel");
		}

		/// <summary>
		/// Stops both loops before the base transition, so they do not play on through the
		/// fade-out.
		/// </summary>
		public override void ExitScreen()
		{
			if (CursorCue.IsPlaying)
				CursorCue.Stop(AudioStopOptions.Immediate);
			if (ZoomCue.IsPlaying)
				ZoomCue.Stop(AudioStopOptions.Immediate);

			base.ExitScreen();
		}

		/// <summary>
		/// Gamepad-only trigger hints at the top right, hidden in the tutorial until map input is
		/// allowed. Icons are centred 80 px from the right edge and text is right-aligned 130 px
		/// from it; both shift left by the sidebar width when an enemy option exists.
		/// </summary>
		void DrawZoomHelp(bool isGlow)
		{
			if (ScreenManager.CurrentCampaign.GiveTutorial && !ScreenManager.CurrentCampaign.IsTriggered("AllowMapInput"))
				return;
			if (!ScreenManager._input.GamepadMode)
				return;
			
			var spritesheet = ScreenManager.UIDict.Texture;
			var font = ScreenManager.Fonts.VCR_28;

			Vector2 posIn = new Vector2(ScreenManager.ScreenSize.X - 80 * screenScale, 60 * screenScale);
			Vector2 posOut = new Vector2(ScreenManager.ScreenSize.X - 80 * screenScale, 120 * screenScale);

			string text = "ZOOM IN";
			string text2 = "ZOOM OUT";

			var inTextSize = font.MeasureString(text);
			var outTextSize = font.MeasureString(text2);

			Vector2 textPosIn = new Vector2(ScreenManager.ScreenSize.X - 130 * screenScale, 60 * screenScale);
			Vector2 textPosOut = new Vector2(ScreenManager.ScreenSize.X - 130 * screenScale, 120 * screenScale);

			var color = (isGlow ? green : Color.White) * TransitionAlpha;
			var outColor = (isGlow ? red : Color.White) * TransitionAlpha;

			var rtResetView = ScreenManager.ButtonTextures[Buttons.RightTrigger];
			var rtTrigger = ScreenManager.ButtonTextures[Buttons.LeftTrigger];

			if (ScreenManager.LastEnemyOption != null)
			{
				posIn.X -= ScreenManager.ShipSidebarWidth;
				posOut.X -= ScreenManager.ShipSidebarWidth;
				textPosIn.X -= ScreenManager.ShipSidebarWidth;
				textPosOut.X -= ScreenManager.ShipSidebarWidth;
			}

			spriteBatch.Draw(spritesheet, posIn, rtResetView.Location, (isGlow ? green : Color.White) * TransitionAlpha, 0, new Vector2(rtResetView.Width, rtResetView.Height) * 0.5f, 1 * screenScale, SpriteEffects.None, 0);
			spriteBatch.Draw(spritesheet, posOut, rtTrigger.Location, (isGlow ? green : Color.White) * TransitionAlpha, 0, new Vector2(rtTrigger.Width, rtTrigger.Height) * 0.5f, 1 * screenScale, SpriteEffects.None, 0);

			// An origin of (text width, half height) right-aligns the label at its position and
			// centres it vertically on the icon row.
			spriteBatch.DrawString(font, text, textPosIn, color, 0, new Vector2(inTextSize.X, inTextSize.Y * 0.5f), 0.7f * screenScale, SpriteEffects.None, 0);
			spriteBatch.DrawString(font, text2, textPosOut, outColor, 0, new Vector2(outTextSize.X, outTextSize.Y * 0.5f), 0.7f * screenScale, SpriteEffects.None, 0);
		}

		/// <summary>
		/// Gamepad-only hints for goto player (X), set waypoint (A) and clear waypoint (Y) at the
		/// bottom right, using the same icon and text column layout as DrawZoomHelp.
		/// </summary>
		void DrawButtonHelp(bool isGlow)
		{
			if (ScreenManager.CurrentCampaign.GiveTutorial && !ScreenManager.CurrentCampaign.IsTriggered("AllowMapInput"))
				return;
			if (!InputHelper.instance.GamepadMode)
				return;
			
			var spritesheet = ScreenManager.UIDict.Texture;
			var font = ScreenManager.Fonts.VCR_28;

			Vector2 posGoto = new Vector2(ScreenManager.ScreenSize.X - 80 * screenScale, ScreenManager.ScreenSize.Y - 200 * screenScale);
			Vector2 posSetwp = new Vector2(ScreenManager.ScreenSize.X - 80 * screenScale, ScreenManager.ScreenSize.Y - 140 * screenScale);
			Vector2 posClearwp = new Vector2(ScreenManager.ScreenSize.X - 80 * screenScale, ScreenManager.ScreenSize.Y - 80 * screenScale);

			string gotoText = "GOTO PLAYER";
			string setwpText = "SET WAYPOINT";
			string clearwpText = "CLEAR WAYPOINT";

			var gotoTextSize = font.MeasureString(gotoText);
			var setwpTextSize = font.MeasureString(setwpText);
			var clearwpTextSize = font.MeasureString(clearwpText);

			Vector2 textPosGoto = new Vector2(ScreenManager.ScreenSize.X - 130 * screenScale, ScreenManager.ScreenSize.Y - 200 * screenScale);
			Vector2 textPosSetwp = new Vector2(ScreenManager.ScreenSize.X - 130 * screenScale, ScreenManager.ScreenSize.Y - 140 * screenScale);
			Vector2 textPosClearwp = new Vector2(ScreenManager.ScreenSize.X - 130 * screenScale, ScreenManager.ScreenSize.Y - 80 * screenScale);

			var gotoColor = (isGlow ? green : Color.White) * TransitionAlpha;
			var setwpColor = (isGlow ? green : Color.White) * TransitionAlpha;
			var clearwpColor = (isGlow ? red : Color.White) * TransitionAlpha;

			var rtX = ScreenManager.ButtonTextures[Buttons.X];
			var rtA = ScreenManager.ButtonTextures[Buttons.A];
			var rtY = ScreenManager.ButtonTextures[Buttons.Y];

			if (ScreenManager.LastEnemyOption != null)
			{
				posGoto.X -= ScreenManager.ShipSidebarWidth;
				posSetwp.X -= ScreenManager.ShipSidebarWidth;
				posClearwp.X -= ScreenManager.ShipSidebarWidth;
				textPosSetwp.X -= ScreenManager.ShipSidebarWidth;
				textPosClearwp.X -= ScreenManager.ShipSidebarWidth;
				textPosGoto.X -= ScreenManager.ShipSidebarWidth;
			}

			spriteBatch.Draw(spritesheet, posGoto, rtX.Location, (isGlow ? blue : Color.White) * TransitionAlpha, 0, new Vector2(rtX.Width, rtX.Height) * 0.5f, 1 * screenScale, SpriteEffects.None, 0);
			spriteBatch.Draw(spritesheet, posSetwp, rtA.Location, (isGlow ? green : Color.White) * TransitionAlpha, 0, new Vector2(rtA.Width, rtA.Height) * 0.5f, 1 * screenScale, SpriteEffects.None, 0);
			spriteBatch.Draw(spritesheet, posClearwp, rtY.Location, (isGlow ? ScreenManager.UiYellow : Color.White) * TransitionAlpha, 0, new Vector2(rtY.Width, rtY.Height) * 0.5f, 1 * screenScale, SpriteEffects.None, 0);

			spriteBatch.DrawString(font, gotoText, textPosGoto, gotoColor, 0, new Vector2(gotoTextSize.X, gotoTextSize.Y * 0.5f), 0.7f * screenScale, SpriteEffects.None, 0);
			spriteBatch.DrawString(font, setwpText, textPosSetwp, setwpColor, 0, new Vector2(setwpTextSize.X, setwpTextSize.Y * 0.5f), 0.7f * screenScale, SpriteEffects.None, 0);
			spriteBatch.DrawString(font, clearwpText, textPosClearwp, clearwpColor, 0, new Vector2(clearwpTextSize.X, clearwpTextSize.Y * 0.5f), 0.7f * screenScale, SpriteEffects.None, 0);
		}

		/// <summary>
		/// Eases the real cursor by a quarter of its gap per frame, e.g. a gap of 8 closes by 2,
		/// then 1.5, and so on. The camera moves by a fiftieth of its gap toward the display cursor
		/// plus half the sidebar width in map units, which places the cursor in the middle of the
		/// visible area left of the sidebar. screenCursorPos and cameraSpeedMod are refreshed for
		/// drawing and the next input pass.
		/// </summary>
		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

			if (ScreenManager.LastEnemyOption != null && ScreenManager.LastEnemyOption.ShipSidebar != null)
				ScreenManager.LastEnemyOption.ShipSidebar.Update(gameTime);

			RealCursorPos += (TargetRealCursorPos - RealCursorPos) / 4f;

			Camera._currentPosition += (DisplayCursorPos + new Vector2(ConvertUnits.ToSimUnits(ScreenManager.ShipSidebarWidth * ScreenManager.ScreenScale * 0.5f), 0) - Camera._currentPosition) / 50f;

			screenCursorPos = Vector2.Transform(ConvertUnits.ToDisplayUnits(DisplayCursorPos), Camera.transform);

			// scale camera movement speeds to "normalize" regardless of zoom level
			cameraSpeedMod = idealZoom / Camera._currentZoom;
		}

		/// <summary>
		/// Glow pass: with the current render targets pushed, draws the map and the same overlays
		/// with isGlow set into the interface glow source, then pops to restore the previous
		/// targets. DrawMap runs before Begin, as in Draw.
		/// </summary>
		public override void PreDraw(GameTime gameTime)
		{
			if (Engine.instance == null)
				return;

			GraphicsDeviceHelpers.PushRenderTargets(ScreenManager.GraphicsDevice);
			ScreenManager.GraphicsDevice.SetRenderTarget(ScreenManager.ScreenEffects.InterfaceGlow.GlowSource);

			ScreenManager.DrawMap(Camera, TransitionAlpha, null, true, false);

			spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.LinearWrap, null, null);

			ScreenManager.DrawMapSystemIcons(Camera, TransitionAlpha, false, true);
			ScreenManager.DrawMapPlayerIcons(Camera, true, TransitionAlpha);

			DrawCoreIndicator(true);

			if (!ScreenManager.NoHud)
			{
				DrawTime(true);
				DrawKeys(true);
				DrawCursor(true);
				DrawHighlightBox(true);
				DrawButtonHelp(true);
				DrawZoomHelp(true);
				ScreenManager.DrawShipSidebar(ScreenManager.LastEnemyOption, true, TransitionAlpha);
			}

			spriteBatch.End();

			GraphicsDeviceHelpers.PopRenderTargets(ScreenManager.GraphicsDevice);
		}

		/// <summary>
		/// Normal pass: a full-screen black fill faded by TransitionAlpha, with one extra pixel
		/// each way, then the map, scanlines left of the sidebar, waypoint path, system links,
		/// icons and the HUD overlays.
		/// </summary>
		public override void Draw(GameTime gameTime)
		{
			if (Engine.instance == null)
				return;

			base.Draw(gameTime);
			var enemyOption = ScreenManager.LastEnemyOption;

			spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.LinearClamp, null, null);
			spriteBatch.Draw(ScreenManager.UIDict.Texture, new Rectangle(0, 0, (int)ScreenManager.ScreenSize.X + 1, (int)ScreenManager.ScreenSize.Y + 1), ScreenManager.Pixel.Location, Color.Black * TransitionAlpha);

			spriteBatch.End();

			ScreenManager.DrawMap(Camera, TransitionAlpha, null, false, false);

			spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.LinearWrap, null, null);

			if (enemyOption != null && enemyOption.ShipSidebar != null)
				ScreenManager.DrawScanlines(0, 0, ScreenManager.ScreenSize.X - enemyOption.ShipSidebar.Width, ScreenManager.ScreenSize.Y, 0.05f, TransitionAlpha);

			ScreenManager.DrawMapWaypointPath(Camera, false);

			if (ScreenManager.SingleplayerSettings.DebugMapWaypoints)
				DrawDebugWaypoints();

			ScreenManager.DrawSystemLinks(Camera, TransitionAlpha, false);
			ScreenManager.DrawMapSystemIcons(Camera, TransitionAlpha, false, false);
			ScreenManager.DrawMapPlayerIcons(Camera, false, TransitionAlpha);

			DrawCoreIndicator(false);

			if (!ScreenManager.NoHud)
			{
				DrawTime(false);
				DrawKeys(false);
				DrawCursor(false);
				DrawHighlightBox(false);
				DrawButtonHelp(false);
				DrawZoomHelp(false);
				ScreenManager.DrawShipSidebar(enemyOption, false, TransitionAlpha);
			}

			spriteBatch.End();
		}

		/// <summary>
		/// Marks every engine waypoint with a faint light-blue helper sprite at its screen
		/// position; drawn only when the debug setting is on.
		/// </summary>
		private void DrawDebugWaypoints()
		{
			var spritesheet = ScreenManager.UIDict.Texture;
			var rt = ScreenManager.UIDict["Ingame\\map-helper"];

			foreach (GameObject waypoint in Engine.instance.WaypointList)
			{
				var wpPos = Camera.ConvertWorldToScreen(waypoint.Position);
				spriteBatch.Draw(spritesheet, wpPos, rt.Location, Color.LightBlue * TransitionAlpha * 0.6f, 0, new Vector2(rt.Width, rt.Height) * 0.5f, 0.15f, SpriteEffects.None, 0);
			}
		}

		/// <summary>
		/// Shows the time left as GoalTime minus LoadoutConfirmedTime, formatted from its absolute
		/// value. In the glow pass it turns red once negative, e.g. a goal of 300 with 320 elapsed
		/// shows 20 seconds in red. Hidden in arcade mode, with no enemy option, or on tutorial
		/// ships.
		/// </summary>
		private void DrawTime(bool isGlow)
		{
			//countdown timer
			if (ScreenManager.instance.LastEnemyOption == null)
				return;
			if (ScreenManager.instance.CurrentCampaign.ArcadeMode)
				return;

			double remainingTime = ScreenManager.instance.LastEnemyOption.GoalTime - Engine.instance.LoadoutConfirmedTime;
			string timeText = ScreenManager.instance.ConvertTimeToMinutesSeconds(2, Math.Abs(remainingTime), 2);

			Color color = isGlow ? (remainingTime < 0 ? ScreenManager.instance.UiRed : ScreenManager.instance.UiGreen) : Color.White;
			
			if(ScreenManager.LastEnemyOption != null && !ScreenManager.LastEnemyOption.ShipOption.Tutorial)
				spriteBatch.DrawString(timeFont, timeText, Vector2.One * ScreenManager.UiMarginSides, color, 0, Vector2.Zero, timeTextScale * ScreenManager.ScreenScale, SpriteEffects.None, 0);
		}

		/// <summary>
		/// Places the key count one time-text line below the top margin plus 10 scaled pixels,
		/// whether or not the timer was drawn; in the glow pass it is green with keys and red with
		/// none.
		/// </summary>
		private void DrawKeys(bool isGlow)
		{
			if (!Engine.instance.Player.Inventory.Items.ContainsKey(InventorySlot.KEYS))
				return;

			var keys = Engine.instance.Player.Inventory.Items[InventorySlot.KEYS].ItemQuantity;
			float margin = ScreenManager.UiMarginSides;
			float scale = ScreenManager.ScreenScale;

			Vector2 pos = new Vector2(margin, margin + timeFont.MeasureString(" ").Y * timeTextScale * scale + 10 * scale);
			Color color;

			if (isGlow)
				color = (keys > 0 ? green : red) * TransitionAlpha;
			else
				color = Color.White * TransitionAlpha;

			spriteBatch.DrawString(keysFont, "KEYS: " + keys, pos, color, 0, Vector2.Zero, keysTextScale * scale, SpriteEffects.None, 0);
		}

		/// <summary>
		/// Draws four 5 px crosshair lines through screenCursorPos with a 40 px gap around it; the
		/// right-hand line ends 2 px past the sidebar edge.
		/// </summary>
		private void DrawCursor(bool isGlow)
		{
			if (ScreenManager.CurrentCampaign.GiveTutorial && !ScreenManager.CurrentCampaign.IsTriggered("AllowMapInput"))
				return;
			
			var screenSize = ScreenManager.ScreenSize;
			float sidebarWidth = ScreenManager.ShipSidebarWidth;

			int thick = 5;

			int sidebarW = (int)sidebarWidth;

			Color lineColor = (isGlow ? green : Color.White) * TransitionAlpha;
			spriteBatch.Draw(pixel, new Rectangle(0, (int)screenCursorPos.Y, (int)screenCursorPos.X - 40, thick), lineColor);
			spriteBatch.Draw(pixel, new Rectangle((int)screenCursorPos.X + 40, (int)screenCursorPos.Y, (int)(screenSize.X - sidebarW - (screenCursorPos.X + 40) + 2), thick), lineColor);
			spriteBatch.Draw(pixel, new Rectangle((int)screenCursorPos.X, 0, thick, (int)screenCursorPos.Y - 40), lineColor);
			spriteBatch.Draw(pixel, new Rectangle((int)screenCursorPos.X, (int)screenCursorPos.Y + 40, thick, (int)(screenSize.Y - screenCursorPos.Y + 40)), lineColor);

		}

		/// <summary>
		/// Builds "name: health%" text for characters and systems, prefixing failsafes and adding
		/// "(1/N)" when several systems share a codename, e.g. " (1/3)" for three. The text comes
		/// from MapHighlightedEnt while the cache key is ent, so it must be called with the
		/// highlighted entity, as DrawHighlightBox does.
		/// </summary>
		void BuildHighlightName(Entity ent)
		{
			string contents = null;

			if (ScreenManager.MapHighlightedEnt.Type == EntityType.CHARACTER)
			{
				Character ch = ScreenManager.MapHighlightedEnt.Character;
				contents = ch.Class.DisplayName;

				contents += ": " + MiscFunc.ConvertToPercentageText(ch.Health, ch.MaxHealth);
			}
			else if(ScreenManager.MapHighlightedEnt.Type == EntityType.OBJECT)
			{
				GameObject go = ScreenManager.MapHighlightedEnt.GameObject;
				contents = go.Class.Displayname;

				if (go.IsFailsafe)
					contents = "(Failsafe) " + contents;

				if (go.Class.System)
				{
					contents += ": " + SystemsFunc.GetSystemHealthPercent(go);

					if (Nemesis.instance != null && Nemesis.instance.SystemsByCodename.ContainsKey(go.Class.Codename) && Nemesis.instance.SystemsByCodename[go.Class.Codename].Count > 1)
						contents += " (1/" + Nemesis.instance.SystemsByCodename[go.Class.Codename].Count + ")";
				}
			}

			if (ScreenManager.MapHighlightNames.ContainsKey(ent))
				ScreenManager.MapHighlightNames[ent] = contents;
			else
				ScreenManager.MapHighlightNames.Add(ent, contents);
			
			ent.HighlightNameDirty = false;
		}

		/// <summary>
		/// Builds the description: AI state for characters other than the player and seeker
		/// launchers, or the minimap description, falling back to item info, for objects. Factory
		/// spawn lists, repair target, next-spawn countdown, alarm and shield links are gathered as
		/// extra lines. These are appended after wrapping, so they are not wrapped, and only when a
		/// main description exists.
		/// </summary>
		void BuildHighlightDescription(Entity ent)
		{
			string contents = null;
			string extraDetails = "";
			float margin = ScreenManager.UiMarginSides;

			if (ScreenManager.MapHighlightedEnt.Type == EntityType.CHARACTER)
			{
				Character ch = ScreenManager.MapHighlightedEnt.Character;
				if (ch.Class.Type != CharacterType.Player && ch.Class.Type != CharacterType.SeekerLauncher)
					contents = "AI State: " + ch.AIState;
			}
			else if(ScreenManager.MapHighlightedEnt.Type == EntityType.OBJECT)
			{
				GameObject go = ScreenManager.MapHighlightedEnt.GameObject;

				if (!String.IsNullOrEmpty(go.Class.MinimapDescription))
					contents = go.Class.MinimapDescription;
				else if (!String.IsNullOrEmpty(go.Class.ItemInfo))
					contents = go.Class.ItemInfo;

				if (go.Class.Type == GameObjectType.SYSTEM_FACTORY && go.FactorySpawnOptions != null)
				{
					// Deduplicates spawn names in first-seen order, e.g. spawns A, A, B give "\n-
					// A\n- B".
					List<String> addedStuff = new List<string>();

					foreach (SpawnType spawn in go.FactorySpawnOptions)
					{
						string toAdd = "\n- " + Classes.CharacterClasses[spawn.Classfile].DisplayName;
						if (!addedStuff.Contains(toAdd))
							addedStuff.Add(toAdd);
					}

					foreach (string str in addedStuff)
						extraDetails += str;
				}
				if (go.Class.Type == GameObjectType.SYSTEM_REPAIR && go.LastRepairing != null)
					extraDetails += "\nRepairing: " + go.LastRepairing.Class.Displayname + "\n";

				// The int cast truncates toward zero, so 4.7 seconds left shows as "4s".
				if (go.Class.Type == GameObjectType.SYSTEM_FACTORY || go.Class.Type == GameObjectType.SYSTEM_FACTORY_ADVANCED)
					extraDetails += "\nNext Enemy: " + ((int)(go.NextSystemAbility - Engine.instance.Time)) + "s\n";
				if (go.AlarmBy != null)
					extraDetails += "\nAlarm Set by " + go.AlarmBy.Class.Displayname + "\n";

				if (go.ShieldedBy != null)
				{
					if (go.Class.Type == GameObjectType.ALIEN_POD)
						extraDetails += "\nShielded by Black Suits";
					else
						extraDetails += "\nShielded by " + go.ShieldedBy.Class.Displayname + "\n";
				}
				
				// Reverse links come from scanning every system for ones this object shields or
				// alarms.
				foreach (GameObject sys in Nemesis.instance.Systems)
				{
					if (sys.ShieldedBy == go)
						extraDetails += "\nShielding " + sys.Class.Displayname + "\n";
					if (sys.AlarmBy == go)
						extraDetails += "\nAlarming " + sys.Class.Displayname + "\n";
				}
			}

			if (!String.IsNullOrEmpty(contents))
			{
				// Literal backslash-n pairs in the class text become spaces before wrapping to the
				// box width minus both margins.
				contents = contents.Replace("\\n", " ");
				contents = MiscFunc.textWrap(hlInfoFont, contents, highlightBoxWidth - margin * 2, hlInfoTextScale * screenScale);
				if (extraDetails != null)
					contents += extraDetails;
			}

			if (ScreenManager.MapHighlightDescriptions.ContainsKey(ent))
				ScreenManager.MapHighlightDescriptions[ent] = contents;
			else
				ScreenManager.MapHighlightDescriptions.Add(ent, contents);
			
			ent.HighlightDescDirty = false;
		}

		/// <summary>
		/// Refreshes cached name and description when missing or dirty, then sizes a box from the
		/// name line plus the description height and anchors it at the bottom left. The thumbnail
		/// is a character's sidebar texture, or an object's minimap texture if it is a system, else
		/// its sidebar texture.
		/// </summary>
		private void DrawHighlightBox(bool isGlow)
		{
			//description box
			if (ScreenManager.MapHighlightedEnt != null)
			{
				var spritesheet = ScreenManager.UIDict.Texture;
				var screenSize = ScreenManager.ScreenSize;

				float scale = ScreenManager.ScreenScale;
				float margin = ScreenManager.UiMarginSides;

				Vector2 pos;
				TexturePackingRuntime.TextureBounds thumbRT = null;

				Color color = (isGlow ? green : Color.White) * TransitionAlpha;

				if (!ScreenManager.MapHighlightDescriptions.ContainsKey(ScreenManager.MapHighlightedEnt) || ScreenManager.MapHighlightedEnt.HighlightDescDirty)
					BuildHighlightDescription(ScreenManager.MapHighlightedEnt);

				if (!ScreenManager.MapHighlightNames.ContainsKey(ScreenManager.MapHighlightedEnt) || ScreenManager.MapHighlightedEnt.HighlightNameDirty)
					BuildHighlightName(ScreenManager.MapHighlightedEnt);

				string name = ScreenManager.MapHighlightNames[ScreenManager.MapHighlightedEnt];

				string description = ScreenManager.MapHighlightDescriptions[ScreenManager.MapHighlightedEnt];

				//grab thumb from character's sidebar texture as default, then override that if it's a system
				if (ScreenManager.MapHighlightedEnt.Type == EntityType.CHARACTER)
				{
					Character ch = ScreenManager.MapHighlightedEnt.Character;
					if (ch.Class.SidebarTexture != null)
						thumbRT = ch.Class.SidebarTexture;
				}
				else if (ScreenManager.MapHighlightedEnt.Type == EntityType.OBJECT)
				{
					GameObject go = ScreenManager.MapHighlightedEnt.GameObject;
					// In arcade mode tech pickups get a category-based name; this replaces only
					// the local copy and is recomputed every draw, so the cache keeps the class
					// name.
					if (ScreenManager.instance.CurrentCampaign.ArcadeMode)
					{
						if (go.Class.Type == GameObjectType.TECH_PICKUP)
						{
							var pickupclass = Classes.GameObjectClasses[go.TechPickup];
							if (pickupclass.PassiveItem)
								name = "Suit Upgrade - " + pickupclass.Displayname;
							else if (pickupclass.LoadoutCategory == LoadoutCategory.Item)
								name = "Item Pod - " + pickupclass.Displayname;
							else
								name = "Weapon Pod - " + MiscFunc.GetLoadoutCategoryDisplayName(pickupclass.LoadoutCategory);
						}
					}

					if (go.Class.System && go.Class.MinimapTexture != null)
					{
						thumbRT = go.Class.MinimapTexture;
					}
					else if (go.Class.SidebarTexture != null)
					{
						thumbRT = go.Class.SidebarTexture;
					}
				}

				// For example, margin 20, scale 1, a 30 px name line (24 after 0.8) and a 90 px
				// description (54 after 0.6) give a box 118 px tall.
				float boxHeight = margin * 2 + (hlNameFont.MeasureString(name).Y * hlNameTextScale * scale) + (String.IsNullOrEmpty(description) ? 0 : hlInfoFont.MeasureString(description).Y * hlInfoTextScale * scale);
				pos = new Vector2(margin, screenSize.Y - boxHeight - margin);

				ScreenManager.DrawBorderedBox(pos.X, pos.Y, highlightBoxWidth, boxHeight, color, 5, true);

				spriteBatch.DrawString(hlNameFont, name, pos + Vector2.One * margin, color, 0, Vector2.Zero, hlNameTextScale * scale, SpriteEffects.None, 0);

				if(!String.IsNullOrEmpty(description))
					spriteBatch.DrawString(hlInfoFont, description, pos + new Vector2(margin, margin + 50f * scale), color, 0, Vector2.Zero, hlInfoTextScale * scale, SpriteEffects.None, 0);

				if (thumbRT != null)
					spriteBatch.Draw(spritesheet, pos + new Vector2((float)Math.Floor(highlightBoxWidth - thumbRT.Width * scale), 0), thumbRT.Location, color, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
			}
		}

		/// <summary>
		/// Points at the finale artifact pod or else the first core, doing nothing if neither
		/// exists. The label block sits 60 px below the target, clamped inside the screen margins
		/// and left of the scaled sidebar, so it stays visible when the target is off screen.
		/// </summary>
		private void DrawCoreIndicator(bool isGlow)
		{
			GameObject target;
			string message = coreIndicatorText;

			if (ScreenManager.LastEnemyOption != null && ScreenManager.LastEnemyOption.ShipOption.Finale)
			{
				target = CryptarkGame.instance_crypt.AlienPod;
				if (target == null)
					return;
				message = finalepodIndicatorText;
			}
			else
			{
				if (Nemesis.instance.Cores.Count == 0)
					return;
				target = Nemesis.instance.Cores[0];
			}

			// constants
			float scale = ScreenManager.ScreenScale;
			float margin = ScreenManager.UiMarginSides;
			float border = 4;
			float sidebarWidth = ScreenManager.ShipSidebarWidth;

			// get the position of the core
			Vector2 targetScreenPos = Camera.ConvertWorldToScreen(target.GetMapOffset());

			// trim the screen to ignore the sidebar and get the actual screen bounds
			Vector2 screenSize = ScreenManager.ScreenSize - new Vector2(sidebarWidth * scale, 0);

			// measure the core text size and apply scale-related effects
			Vector2 textSize = coreIndicatorFont.MeasureString(message);
			// The block adds a 4 px border on each side of the scaled text.
			Vector2 scaledSize = textSize * coreIndicatorTextScale * scale;

			// build the block size from the core text size
			Vector2 blockSize = scaledSize + (Vector2.One * border * 2);

			// set the y position slightly lower than the core's y pos
			Vector2 blockPos = targetScreenPos + new Vector2(0, 60);

			// bound the block so it sits fully on the screen
			blockPos = Vector2.Max(blockPos, blockSize * 0.5f + new Vector2(margin, margin));
			// For example, a target far off the left edge gives blockPos.X = half the block width
			// plus the margin, pinning the block to the left side.
			blockPos = Vector2.Min(blockPos, screenSize - new Vector2(margin, margin) - blockSize * 0.5f);

			// The arrow's anchor is the target position clamped to the block's horizontal span,
			// inset 14 px from each end at the block's centre height, and its angle is the Atan2
			// of the vector from that anchor to the target.
			Rectangle blockRect = new Rectangle((int)(blockPos.X - blockSize.X * 0.5f), (int)(blockPos.Y - blockSize.Y * 0.5f), (int)blockSize.X, (int)blockSize.Y);

			//		ANGLE CALCULATION

			// pinch the arrow so it's always behind the box
			Vector2 arrowPinch = Vector2.Min(Vector2.Max(blockPos - new Vector2(blockSize.X * 0.5f - 14, 0), targetScreenPos), blockPos + new Vector2(blockSize.X * 0.5f - 14, 0));

			// get the slope
			Vector2 diff = targetScreenPos - arrowPinch;

			// atan2 gets the angle in radians
			// find a vector: cos(a) = x, sin(a) = y, tan(a) = y/x
			// then solve that for a (a = atan2(y, x))
			float angle = (float)Math.Atan2((double)diff.Y, (double)diff.X);

			//		END ANGLE CALCULATION

			// draw for glow
			if (isGlow)
			{
				// The glow pass ends the caller's batch, draws the block with opaque blending in
				// transparent black to clear that area of the glow target, then restarts with
				// default Begin settings, which later glow draws in PreDraw then use.
				spriteBatch.End();
				spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque);
				spriteBatch.Draw(ScreenManager.UIDict.Texture, blockRect, ScreenManager.Pixel.Location, Color.Transparent);
				spriteBatch.End();
				spriteBatch.Begin();
			}
			else
			{
				// Normal pass order: arrow first, so the block covers its base, then the block,
				// then the label centred on blockPos with an origin of half the unscaled text
				// size.
				spriteBatch.Draw(coreArrow, arrowPinch, null, coreIndicatorBgColor, angle, coreArrowOrigin, 1, SpriteEffects.None, 0);
				spriteBatch.Draw(pixel, blockRect, coreIndicatorBgColor);
				spriteBatch.DrawString(coreIndicatorFont, message, blockPos, Color.White, 0, textSize * 0.5f, coreIndicatorTextScale * scale, SpriteEffects.None, 0);
			}
		}
	}
}
