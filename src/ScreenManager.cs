using System;
using System.Collections.Generic;
using System.IO;
using Medusa.Physics.Common;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectMercury;
using ProjectMercury.Renderers;
using Spine;
using TexturePackingRuntime;

namespace Medusa
{
	/// <summary>
	/// The game's screen stack and its shared state: loaded content, fonts, UI textures and
	/// colours, sounds, settings, the current campaign and the helpers that draw common UI parts.
	/// </summary>
	public partial class ScreenManager : DrawableGameComponent
	{
		/// <summary>
		/// The fonts the screens draw with.
		/// </summary>
		public class FontSet
		{
			public SpriteFont VCR_16;
			public SpriteFont VCR_22;
			public SpriteFont VCR_28;
			public SpriteFont VCR_34;
			public SpriteFont TimesNewRoman;
			public SpriteFont TimesNewRoman10;
			public SpriteFont IngameFont;
		}

		public static ScreenManager instance;

		public static string SelectButtonText = "A";

		/// <summary>
		/// The config and the profile live beside the binary.
		/// </summary>
		public static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "GameConfig.xml");
		public static readonly string ProfilePath = Path.Combine(AppContext.BaseDirectory, "Profile.xml");

		/// <summary>
		/// The keybinds a new config starts with: every name the game reads, each on a keyboard key
		/// or mouse button and on a pad button.
		/// </summary>
		public static readonly List<Keybind> DefaultKeyBinds = new List<Keybind>
		{
			new Keybind("Up", KeySection.Movement, Buttons.LeftThumbstickUp, Keys.W),
			new Keybind("下", KeySection.Movement, Buttons.LeftThumbstickDown, Keys.S),
			new Keybind("左", KeySection.Movement, Buttons.LeftThumbstickLeft, Keys.A),
			new Keybind("右", KeySection.Movement, Buttons.LeftThumbstickRight, Keys.D),
			new Keybind("攻击1", KeySection.Weapons, Buttons.RightTrigger, MouseButtons.LeftButton),
			new Keybind("攻击2", KeySection.Weapons, Buttons.LeftTrigger, MouseButtons.RightButton),
			new Keybind("攻击3", KeySection.Weapons, Buttons.RightShoulder, Keys.Q),
			new Keybind("攻击4", KeySection.Weapons, Buttons.LeftShoulder, Keys.R),
			new Keybind("能力", KeySection.Weapons, Buttons.Y, Keys.F),
			new Keybind("道具1", KeySection.Items, Buttons.DPadUp, Keys.D1),
			new Keybind("道具2", KeySection.Items, Buttons.DPadRight, Keys.D2),
			new Keybind("道具3", KeySection.Items, Buttons.DPadDown, Keys.D3),
			new Keybind("道具4", KeySection.Items, Buttons.DPadLeft, Keys.D4),
			new Keybind("道具5", KeySection.Items, Buttons.B, Keys.D5),
			new Keybind("道具6", KeySection.Items, Buttons.LeftStick, Keys.D6),
			new Keybind("互动", KeySection.Other, Buttons.X, Keys.E),
			new Keybind("本地地图", KeySection.Other, Buttons.Back, Keys.Tab),
			new Keybind("查看四周", KeySection.Other, Buttons.RightStick, Keys.LeftShift),
		};

		/// <summary>
		/// The pad buttons that have a picture in UIDict ("Buttons\A"...).
		/// </summary>
		private static readonly Buttons[] PadButtons =
		{
			Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.LeftShoulder, Buttons.RightShoulder,
			Buttons.LeftTrigger, Buttons.RightTrigger, Buttons.LeftStick, Buttons.RightStick, Buttons.Back,
			Buttons.Start, Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight,
		};

		public AudioEngine AudEngine;
		public string AudioVarInWater;
		public string AudioVarPitch;
		/// <summary>
		/// The trails behind the main menu and its submenus (MenuScreen updates and draws it).
		/// </summary>
		public BackgroundEffect BackgroundEffect;
		public Texture2D Black;
		public TextureBounds BlackPixel;
		public Texture2D BlankNormal;
		public Dictionary<string, Color> BrushColors = new Dictionary<string, Color>();
		public Dictionary<Buttons, TextureBounds> ButtonTextures = new Dictionary<Buttons, TextureBounds>();
		public List<Campaign> Campaigns = new List<Campaign>();
		public Texture2D Circle64;
		public ContentManager Content;
		public Campaign CurrentCampaign;
		public TextureBounds Cursor;
		public List<Color> CursorColors = new List<Color>();
		public List<TextureBounds> Cursors = new List<TextureBounds>();
		public TextureDictionary DecalsDict;
		public List<DialogEvent> DelayedDialogEvents = new List<DialogEvent>();
		public List<DialogEvent> DialogEvents = new List<DialogEvent>();
		public Texture2D DialogPortrait;
		public bool DialogTestMode;
		public string[] ExecArgs = new string[0];
		public RenderTarget2D FinalScreen;
		public int FogTextureScale;
		public FontSet Fonts = new FontSet();
		public List<Vector2> FoundPositions = new List<Vector2>();
		public GameConfig GameConfig;
		public bool GameContentLoaded;
		public Dictionary<string, Texture2D> GeneratedNormalMaps = new Dictionary<string, Texture2D>();
		public TextureDictionary GibsDict;
		public bool GodMode;
		public GraphicsDeviceManager GraphicsManager;
		public TextureBounds InteractCodeDown;
		public TextureBounds InteractCodeLeft;
		public TextureBounds InteractCodeRight;
		public TextureBounds InteractCodeUp;
		public TextureBounds ItemBox;
		public bool KeepViewDistance;
		public Dictionary<string, Keybind> KeysBinds = new Dictionary<string, Keybind>();
		public EnemyOption LastEnemyOption;
		public ContentManager LevelContentManager;
		public ContentManager LevelContentManager_Old;
		public List<string> LevelTips;
		public List<string> Levels = new List<string>();
		public Classes LoadClasses;
		public Dictionary<LoadoutCategory, TextureBounds> LoadoutCategoryIcons = new Dictionary<LoadoutCategory, TextureBounds>();
		public TextureBounds LockedGraphic;
		public TextureBounds MainMenuButtonBox;
		public bool MainMenuWhenEmpty;
		public RenderTarget2D MapForeground;
		public Dictionary<Entity, string> MapHighlightDescriptions = new Dictionary<Entity, string>();
		public Dictionary<Entity, string> MapHighlightNames = new Dictionary<Entity, string>();
		public Entity MapHighlightedEnt;
		public TextureBounds Mouse;
		public bool NoClip;
		public bool NoCursor;
		public bool NoHud;
		public bool NoShipTransform;
		public bool NoTarget;
		public TextureBounds OpenGraphic;
		public SpriteBatchRenderer ParticleRenderer;
		public Texture2D ParticleTex;
		public Vector2 ParticleTexOrigin;
		public TextureBounds Pixel;
		public double PlayMoneySound;
		public Profile Profile;
		public bool ProfilerMode;
		public double RealTime;
		public ScreenEffects ScreenEffects;
		public float ScreenScale = 1;
		public float SetPosX;
		public float SetPosY;
		public int SetSeed;
		public string SetShipClass;
		public string SetShipOption;
		public List<ResolutionOption> Resolutions = new List<ResolutionOption>();
		public List<ShipOption> ShipOptions = new List<ShipOption>();
		public float ShipSidebarWidth;
		public SingleplayerSettings SingleplayerSettings;
		public SkeletonMeshRenderer SkeletonRenderer;
		public float Slowmo;
		public SoundBank SoundBank;
		public SoundBank SoundBankDialog;
		public SoundBank SoundBank_Ambient;
		public Soundtrack Soundtrack;
		public Dictionary<string, Atlas> SpineAtlases = new Dictionary<string, Atlas>();
		public Dictionary<string, SkeletonData> SpineSkeletonData = new Dictionary<string, SkeletonData>();
		public SpriteBatch SpriteBatch;
		public Texture2D StarBackground;
		public Texture2D StarBackground2;
		public string StarBackground2Name;
		public List<string> TechAdvances = new List<string>();
		public float TestLineSpeed;
		public List<string> TextureNames = new List<string>();
		public Texture2D Transparent;
		public TextureDictionary UIDict;
		public Color UiBlue;
		public Color UiGreen;
		public float UiMargin;
		public float UiMarginSides;
		public Color UiPurple;
		public Color UiRed;
		public Color UiYellow;
		public string VersionText;
		public int ViewDistance;
		public TextureBounds Wasd;
		public Texture2D WaypointLine;
		public Texture2D White;
		public XnaTextureLoader XnaTextureLoader;
		public InputHelper _input;
		public List<GameScreen> _screens = new List<GameScreen>();
		public IngameConsole console = new IngameConsole();

		private LoadingScreen levelLoadingScreen;
		// The last time text of each ConvertTimeToMinutesSeconds slot.
		private readonly Dictionary<int, (int Seconds, int Fields, string Text)> TimeTexts = new Dictionary<int, (int Seconds, int Fields, string Text)>();
		private float scanlineOffset;

		public Vector2 ScreenSize
		{
			get
			{
				PresentationParameters pp = GraphicsDevice.PresentationParameters;
				return new Vector2(pp.BackBufferWidth, pp.BackBufferHeight);
			}
		}

		public Vector2 ScreenCenter
		{
			get { return ScreenSize * 0.5f; }
		}

		public ScreenManager(Start game) : base(game)
		{
			instance = this;
			Content = game.Content;
			if (File.Exists(ConfigPath))
			{
				GameConfig = Util.DeserializeObject<GameConfig>(ConfigPath);
				if (GameConfig.KeyBinds == null)
					GameConfig.KeyBinds = new List<Keybind>();
				// A config saved before a keybind existed gets that bind's default.
				foreach (Keybind bind in DefaultKeyBinds)
				{
					if (!GameConfig.KeyBinds.Exists(b => b.Name == bind.Name))
						GameConfig.KeyBinds.Add(SerializeHelper.CloneObject(bind));
				}
			}
			else
			{
				GameConfig = new GameConfig(DefaultKeyBinds);
				SaveConfig();
			}
			foreach (Keybind bind in GameConfig.KeyBinds)
			{
				KeysBinds[bind.Name] = bind;
			}
			_input = new InputHelper(this);
			_input.GamepadMode = GameConfig.GamepadMode;
			game.Window.TextInput += (sender, e) => console.OnCharacter(e.Character);
		}

		public void SaveConfig()
		{
			using (FileStream file = File.Create(ConfigPath))
				Util.GetXmlSerializer<GameConfig>().Serialize(file, GameConfig);
		}

		public void SaveProfile()
		{
			using (FileStream file = File.Create(ProfilePath))
				Util.GetXmlSerializer<Profile>().Serialize(file, Profile);
		}

		protected override void LoadContent()
		{
			SpriteBatch = new SpriteBatch(GraphicsDevice);
			_input.LoadContent();
			ResizeScreen();

			foreach (GameScreen screen in _screens)
			{
				screen.LoadContent();
			}
		}

		protected override void UnloadContent()
		{
			foreach (GameScreen screen in _screens)
			{
				screen.UnloadContent();
			}
		}

		#region Screen stack

		public void AddScreen(GameScreen screen)
		{
			screen.ScreenManager = this;
			screen.IsExiting = false;
			// Before the manager's own content a screen waits for LoadContent below.
			if (SpriteBatch != null)
				screen.LoadContent();
			_screens.Add(screen);
		}

		public void RemoveScreen(GameScreen screen)
		{
			if (SpriteBatch != null)
				screen.UnloadContent();
			_screens.Remove(screen);
		}

		public void RemoveAllScreens()
		{
			foreach (GameScreen screen in _screens.ToArray())
			{
				RemoveScreen(screen);
			}
		}

		/// <summary>
		/// Every screen starts its off transition.
		/// </summary>
		public void ExitAllScreens()
		{
			foreach (GameScreen screen in _screens.ToArray())
			{
				screen.ExitScreen();
			}
		}

		/// <summary>
		/// Updates the screens from the top down. The topmost screen that is on (or coming on) takes
		/// the input, unless the window is in the background; one that is on and no popup hides the
		/// screens beneath it.
		/// </summary>
		public override void Update(GameTime gameTime)
		{
			_input.Update(gameTime);
			console.HandleInput(_input);
			RealTime += gameTime.ElapsedGameTime.TotalSeconds;

			// The level is made once the loading screen shows alone: a level still fading out would
			// draw its HUD for the new one.
			if (levelLoadingScreen != null && _screens.Count == 1 && levelLoadingScreen.ScreenState == GameScreen.State.Active)
			{
				AddScreen(new CryptarkGame(LastEnemyOption.Levelname));
				levelLoadingScreen.loadfinished = true;
				levelLoadingScreen = null;
			}

			if (GameContentLoaded)
			{
				AudEngine.Update();
				Soundtrack.Update(gameTime);
				UpdateDialogs(gameTime);

				// The main menu opens once no screen is left: with -profile (no logo screen), and after
				// a crash or the demo's end once their notice is closed.
				if ((ProfilerMode || MainMenuWhenEmpty) && _screens.Count == 0)
				{
					MainMenuWhenEmpty = false;
					((Start)Game).MainMenu();
				}
			}

			GameScreen[] stack = _screens.ToArray();
			// The open console takes the input (and the focus, which holds a level still).
			bool inputTaken = !Game.IsActive || console.Active;
			bool hidden = false;
			for (int i = stack.Length - 1; i >= 0; i--)
			{
				GameScreen screen = stack[i];
				// A screen taken away by one above is not updated any more.
				if (!_screens.Contains(screen))
					continue;
				screen.Update(gameTime, inputTaken, hidden);
				if (screen.ScreenState != GameScreen.State.TransitionOn && screen.ScreenState != GameScreen.State.Active)
					continue;
				if (!inputTaken)
					screen.HandleInput(_input, gameTime);
				inputTaken = true;
				hidden |= !screen.IsPopup;
			}
		}

		/// <summary>
		/// Every visible screen gets PreDraw first, then Draw, from the bottom up. Once the content is
		/// loaded, screens draw their glow copies into InterfaceGlow.GlowSource during PreDraw, and
		/// the blurred glow goes over all of them; the mouse cursor is drawn last unless the top
		/// screen draws its own.
		/// </summary>
		public override void Draw(GameTime gameTime)
		{
			GameScreen[] screens = _screens.ToArray();
			GraphicsDevice.Clear(Color.Black);

			if (GameContentLoaded)
			{
				GraphicsDeviceHelpers.PushRenderTargets(GraphicsDevice);
				GraphicsDevice.SetRenderTarget(ScreenEffects.InterfaceGlow.GlowSource);
				GraphicsDevice.Clear(Color.Transparent);
				GraphicsDeviceHelpers.PopRenderTargets(GraphicsDevice);
			}

			foreach (GameScreen screen in screens)
			{
				if (screen.ScreenState != GameScreen.State.Hidden)
					screen.PreDraw(gameTime);
			}

			if (GameContentLoaded)
				ScreenEffects.InterfaceGlow.PreDraw(gameTime);

			// The interface glow (drawn in the PreDraws) goes over the topmost screen that draws
			// into it and under the screens above that one.
			int glowScreen = Array.FindLastIndex(screens, screen => screen.ScreenState != GameScreen.State.Hidden && screen.GetType().GetMethod("PreDraw").DeclaringType != typeof(GameScreen));
			for (int i = 0; i < screens.Length; i++)
			{
				if (screens[i].ScreenState != GameScreen.State.Hidden)
					screens[i].Draw(gameTime);
				if (i == glowScreen && GameContentLoaded)
					ScreenEffects.InterfaceGlow.Draw(gameTime);
			}

			if (GameContentLoaded)
			{
				DrawDialog();

				if (!_input.GamepadMode && screens.Length > 0 && !screens[screens.Length - 1].HasCursor)
				{
					DrawCursor(GameConfig.CursorColor, _input.Cursor);
				}

				ScreenEffects.EndDraw();
				console.Draw(this);
			}
		}

		/// <summary>
		/// Delayed transmissions start once their time has come; the one at the head of the queue
		/// plays.
		/// </summary>
		private void UpdateDialogs(GameTime gameTime)
		{
			foreach (DialogEvent dialogEvent in DelayedDialogEvents.ToArray())
			{
				if (dialogEvent.StartTime <= RealTime)
				{
					DelayedDialogEvents.Remove(dialogEvent);
					DialogsFunc.DisplayEvent(dialogEvent);
				}
			}
			DialogsFunc.UpdateEvents(gameTime);
		}

		/// <summary>
		/// The playing transmission: a box that drops in at the left of the screen, below the HUD's
		/// weapons and clear of the debrief box in the middle, with the speaker's portrait, the
		/// static of the line, the speaker's name, the text typed so far, an artifact's picture and
		/// the line's instruction.
		/// </summary>
		private void DrawDialog()
		{
			DialogEvent dialogEvent = DialogsFunc.GetCurrentDialogEvent();
			if (dialogEvent == null || dialogEvent.FirstUpdate)
				return;

			DialogLine line = dialogEvent.CurrentDialogLine;
			float scale = 0.75f * ScreenScale;
			float margin = UiMargin * scale;
			float width = 900 * scale;
			Vector2 portraitSize = new Vector2(DialogsFunc.PORTRAIT_SIZE_X, DialogsFunc.PORTRAIT_SIZE_Y) * scale;
			float height = portraitSize.Y + margin * 2;
			float top = 240 * ScreenScale;
			Vector2 pos = new Vector2(margin, top - (1 - dialogEvent.CurrentDropProgress) * (height + top));
			Color color = Color.White * dialogEvent.CurrentAlpha;
			float textScale = 0.8f * scale;
			Vector2 textPos = pos + new Vector2(portraitSize.X + margin * 2, margin);

			SpriteBatch.Begin();
			DrawBorderedBox(pos.X, pos.Y, width, height, UiGreen * dialogEvent.CurrentAlpha, (int)(5 * scale));
			DrawBorderedBox(pos.X + margin, pos.Y + margin, portraitSize.X, portraitSize.Y, UiGreen * dialogEvent.CurrentAlpha, (int)(2 * scale), false);
			DrawScanlines(pos.X, pos.Y, width, height, dialogEvent.CurrentStaticAlpha, dialogEvent.CurrentAlpha);

			if (dialogEvent.ArtifactClass != null)
			{
				Texture2D artifact = dialogEvent.ArtifactClass.Texture;
				SpriteBatch.Draw(artifact, textPos, null, color, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
				textPos.X += artifact.Width * scale + margin;
			}
			if (!string.IsNullOrEmpty(dialogEvent.CharacterName))
			{
				SpriteBatch.DrawString(Fonts.VCR_22, dialogEvent.CharacterName, textPos, UiGreen * dialogEvent.CurrentAlpha, 0, Vector2.Zero, textScale, SpriteEffects.None, 0);
				textPos.Y += Fonts.VCR_22.LineSpacing * textScale;
			}

			string text = GetDialogWrappedText(line);
			text = text.Substring(0, Math.Min(line.CurrentCharCount, text.Length));
			SpriteBatch.DrawString(Fonts.VCR_22, text, textPos, color, 0, Vector2.Zero, textScale, SpriteEffects.None, 0);

			if (!string.IsNullOrEmpty(line.InstructionLine))
			{
				Vector2 instructionPos = new Vector2(textPos.X, pos.Y + height - margin - Fonts.VCR_22.LineSpacing * textScale);
				if (line.InstructionGraphicTex != null)
				{
					SpriteBatch.Draw(UIDict.Texture, instructionPos, line.InstructionGraphicTex.Location, color, 0, Vector2.Zero, line.InstructionGraphicScale * scale, SpriteEffects.None, 0);
					instructionPos.X += (line.InstructionGraphicTex.Width * line.InstructionGraphicScale * scale) + margin;
				}
				SpriteBatch.DrawString(Fonts.VCR_22, line.InstructionLine, instructionPos, UiYellow * dialogEvent.CurrentAlpha, 0, Vector2.Zero, textScale, SpriteEffects.None, 0);
			}
			SpriteBatch.End();

			if (dialogEvent.Skeleton != null)
			{
				// The portrait is drawn around the middle of DialogPortrait, the lip-sync animator
				// over it where the rig's lips bone put it (DialogsFunc.UpdateEvents), and the
				// whole shown in the portrait box.
				GraphicsDeviceHelpers.PushRenderTargets(GraphicsDevice);
				GraphicsDevice.SetRenderTarget((RenderTarget2D)DialogPortrait);
				GraphicsDevice.Clear(Color.Transparent);
				SkeletonRenderer.BeginColor(Matrix.CreateTranslation(DialogPortrait.Width / 2, DialogPortrait.Height / 2, 0));
				SkeletonRenderer.Draw(dialogEvent.Skeleton);
				SkeletonRenderer.End();
				if (dialogEvent.SpriterAnim != null)
				{
					SpriteBatch.Begin();
					dialogEvent.SpriterAnim.Draw(SpriteBatch);
					SpriteBatch.End();
				}
				GraphicsDeviceHelpers.PopRenderTargets(GraphicsDevice);
				SpriteBatch.Begin();
				SpriteBatch.Draw(DialogPortrait, pos + new Vector2(margin, margin), null, color, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
				SpriteBatch.End();
			}
		}

		#endregion

		#region Content and game state

		/// <summary>
		/// Runs on Start's loading thread while the logo shows: fonts, UI pictures and colours,
		/// sounds, screen effects, particles, dialogs, settings, profile and the lists of levels,
		/// ship options, ship classes, artifacts and campaigns. GameContentLoaded is set last.
		/// </summary>
		public void LoadGameContent()
		{
			Fonts.VCR_16 = Content.Load<SpriteFont>("Fonts\\VCR_16");
			Fonts.VCR_22 = Content.Load<SpriteFont>("Fonts\\VCR_22");
			Fonts.VCR_28 = Content.Load<SpriteFont>("Fonts\\VCR_28");
			Fonts.VCR_34 = Content.Load<SpriteFont>("Fonts\\VCR_34");
			Fonts.IngameFont = Content.Load<SpriteFont>("Fonts\\IngameFont");
			Fonts.TimesNewRoman = Content.Load<SpriteFont>("Fonts\\TimesNewRoman");
			Fonts.TimesNewRoman10 = Content.Load<SpriteFont>("Fonts\\TimesNewRoman10");

			UIDict = Content.Load<TextureDictionary>("UIDict");
			GibsDict = Content.Load<TextureDictionary>("GibsDict");
			DecalsDict = Content.Load<TextureDictionary>("DecalsDict");
			Pixel = UIDict["white_pixel"];
			BlackPixel = UIDict["black_pixel"];
			MainMenuButtonBox = UIDict["Menu\\button-box"];
			ItemBox = UIDict["Hud\\item-box"];
			Mouse = UIDict["Dialog\\mouse"];
			Wasd = UIDict["Dialog\\wasd"];
			OpenGraphic = UIDict["Hud\\open"];
			LockedGraphic = UIDict["Hud\\locked"];
			InteractCodeUp = UIDict["Hud\\code-up"];
			InteractCodeDown = UIDict["Hud\\code-down"];
			InteractCodeLeft = UIDict["Hud\\code-left"];
			InteractCodeRight = UIDict["Hud\\code-right"];
			foreach (Buttons button in PadButtons)
			{
				ButtonTextures[button] = UIDict["Buttons\\" + button];
			}
			foreach (LoadoutCategory category in Enum.GetValues(typeof(LoadoutCategory)))
			{
				LoadoutCategoryIcons[category] = UIDict["Loadout\\" + category];
			}
			// The order is the one the cursor option names: default, brackets, circle, cross,
			// triangle.
			foreach (string name in new[] { "default", "brackets", "circle", "cross", "triangle" })
			{
				Cursors.Add(UIDict["Cursors\\" + name]);
			}
			Cursor = Cursors[GameConfig.Cursor];
			CursorColors.AddRange(new[] { Color.White, Color.Lime, Color.Cyan, Color.Yellow, Color.Orange, Color.Red, Color.Magenta });

			StarBackground = Content.Load<Texture2D>("Brushes\\stars");
			Circle64 = Content.Load<Texture2D>("UI\\Misc\\circle64");
			WaypointLine = Content.Load<Texture2D>("UI\\Ingame\\waypoint-line");
			ParticleTex = Content.Load<Texture2D>("GameObjects\\fluid-particle");
			ParticleTexOrigin = new Vector2(ParticleTex.Width, ParticleTex.Height) * 0.5f;
			White = SolidTexture(Color.White);
			Black = SolidTexture(Color.Black);
			Transparent = SolidTexture(Color.Transparent);
			// A normal pointing straight out of the screen.
			BlankNormal = SolidTexture(new Color(128, 128, 255));

			UiGreen = new Color(90, 255, 150);
			UiBlue = new Color(70, 180, 255);
			UiRed = new Color(255, 70, 60);
			UiYellow = new Color(255, 210, 60);
			UiPurple = new Color(190, 100, 255);
			UiMargin = 20;
			UiMarginSides = 40;

			AudEngine = new AudioEngine("Content\\Audio\\Audio.xgs");
			// The sound banks find their wave bank through the engine.
			new WaveBank(AudEngine, "Content\\Audio\\Waves.xwb");
			SoundBank = new SoundBank(AudEngine, "Content\\Audio\\Sounds.xsb");
			SoundBank_Ambient = new SoundBank(AudEngine, "Content\\Audio\\Ambient.xsb");
			SoundBankDialog = new SoundBank(AudEngine, "Content\\Audio\\Dialog.xsb");
			AudioVarPitch = "AudioVarPitch";
			AudioVarInWater = "AudioVarInWater";
			SetVolumes();
			Soundtrack = new Soundtrack(this);

			ScreenEffects = new ScreenEffects();
			ScreenEffects.LoadContent(Game);
			BackgroundEffect = new BackgroundEffect();
			SkeletonRenderer = new SkeletonMeshRenderer(GraphicsDevice);
			XnaTextureLoader = new XnaTextureLoader(GraphicsDevice);
			ParticleRenderer = new SpriteBatchRenderer();
			ParticleRenderer.LoadContent(Content);
			LevelContentManager = new ContentManager(Game.Services, "Content");
			DialogPortrait = new RenderTarget2D(GraphicsDevice, DialogsFunc.PORTRAIT_SIZE_X, DialogsFunc.PORTRAIT_SIZE_Y);
			Particles.LoadParticles(this);

			foreach (DisplayMode mode in GraphicsAdapter.DefaultAdapter.SupportedDisplayModes)
			{
				Resolutions.Add(new ResolutionOption { Width = mode.Width, Height = mode.Height });
			}

			SingleplayerSettings = Util.DeserializeObject<SingleplayerSettings>("Content\\SingleplayerSettings.xml");
			SingleplayerSettings.Instance = SingleplayerSettings;
			VersionText = "Version " + SingleplayerSettings.CurrentVersion;
			new Dialogs(this).LoadAllDialogEvents();

			if (File.Exists(ProfilePath))
			{
				Profile = Util.DeserializeObject<Profile>(ProfilePath);
			}
			else
			{
				Profile = new Profile();
				Profile.ArtifactSave.UnlockedCharacters.AddRange(Profile.ArtifactSave.DefaultUnlockedCharacters);
				Profile.ArtifactSave.UnlockedSkins.AddRange(Profile.ArtifactSave.DefaultUnlockedSkins);
				SaveProfile();
			}

			LoadClasses = new Classes();
			foreach (string name in DataFiles("Levels", "*.xml"))
			{
				Levels.Add(name);
			}
			foreach (string name in DataFiles("Brushes", "*.xnb"))
			{
				TextureNames.Add(name);
			}
			// Tech pickups are drawn from the item and weapon classes.
			foreach (string folder in new[] { "Items", "Weapons" })
			{
				foreach (string name in DataFiles("Classes\\" + folder, "*.xml"))
				{
					TechAdvances.Add(folder + "\\" + name);
				}
			}
			foreach (string name in DataFiles("ShipOptions", "*.xml"))
			{
				ShipOption shipOption = Util.DeserializeObject<ShipOption>("Content\\ShipOptions\\" + name + ".xml");
				shipOption.OptionName = name;
				ShipOptions.Add(shipOption);
				Classes.ShipOptions[name] = shipOption;
			}
			foreach (string name in DataFiles("Ships", "*.xml"))
			{
				ShipClass shipClass = Util.DeserializeObject<ShipClass>("Content\\Ships\\" + name + ".xml");
				shipClass.File = name;
				Classes.ShipClasses[name] = shipClass;
			}
			foreach (string name in DataFiles("Artifacts", "*.xml"))
			{
				ArtifactClass artifact = Util.DeserializeObject<ArtifactClass>("Content\\Artifacts\\" + name + ".xml");
				artifact.File = name;
				artifact.Texture = Content.Load<Texture2D>(artifact.TextureName);
				Classes.ArtifactClasses[name] = artifact;
			}
			foreach (string name in DataFiles("Campaigns", "*.xml"))
			{
				Campaigns.Add(Util.DeserializeObject<Campaign>("Content\\Campaigns\\" + name + ".xml"));
			}

			GameContentLoaded = true;
		}

		/// <summary>
		/// Runs on a thread each time the main menu opens: registers every object and character
		/// class file, so the levels and the campaign find them all. Classes already registered are
		/// skipped.
		/// </summary>
		public void PreloadInGameContent()
		{
			foreach (string name in DataFiles("Classes", "*.xml"))
			{
				LoadClasses.TryLoadGameObjectClassFile(name);
			}
			foreach (string name in DataFiles("Characters", "*.xml"))
			{
				LoadClasses.LoadCharacterFile(name);
			}
		}

		/// <summary>
		/// The files of a folder under Content and its subfolders, as names relative to that folder
		/// without extension ("1\\Small Size"); none when the folder is absent.
		/// </summary>
		private static List<string> DataFiles(string folder, string pattern)
		{
			List<string> names = new List<string>();
			DirectoryInfo directory = Util.GetDirectoryInfo("Content\\" + folder);
			if (!directory.Exists)
				return names;

			foreach (FileInfo file in directory.GetFiles(pattern, SearchOption.AllDirectories))
			{
				string name = Path.GetRelativePath(directory.FullName, file.FullName);
				names.Add(name.Substring(0, name.Length - file.Extension.Length).Replace(Path.DirectorySeparatorChar, '\\'));
			}
			names.Sort(StringComparer.Ordinal);
			return names;
		}

		private Texture2D SolidTexture(Color color)
		{
			Texture2D texture = new Texture2D(GraphicsDevice, 1, 1);
			texture.SetData(new[] { color });
			return texture;
		}

		/// <summary>
		/// Effects take their volume from the config; music reads it itself (Soundtrack).
		/// </summary>
		public void SetVolumes()
		{
			AudEngine.GetCategory("Default").SetVolume(GameConfig.EffectsVolume / 100f);
			AudEngine.GetCategory("Voice").SetVolume(GameConfig.VoiceVolume / 100f);
		}

		/// <summary>
		/// Sizes what follows the back buffer: the UI scale (1 at 1080 lines) and the target the
		/// level is composed in.
		/// </summary>
		private void ResizeScreen()
		{
			PresentationParameters pp = GraphicsDevice.PresentationParameters;
			ScreenScale = pp.BackBufferHeight / 1080f;
			if (FinalScreen != null)
				FinalScreen.Dispose();
			FinalScreen = new RenderTarget2D(GraphicsDevice, pp.BackBufferWidth, pp.BackBufferHeight, false, pp.BackBufferFormat, pp.DepthStencilFormat, pp.MultiSampleCount, RenderTargetUsage.PreserveContents);
		}

		/// <summary>
		/// Applies the config's resolution and full-screen setting and resizes everything that
		/// follows the back buffer, the open menus included.
		/// </summary>
		public void ApplyResolution()
		{
			GraphicsManager.PreferredBackBufferWidth = GameConfig.Width;
			GraphicsManager.PreferredBackBufferHeight = GameConfig.Height;
			GraphicsManager.IsFullScreen = GameConfig.FullScreen;
			GraphicsManager.ApplyChanges();

			ResizeScreen();
			_input.LoadContent();
			ScreenEffects.Reload();
			foreach (GameScreen screen in _screens)
			{
				if (screen is MenuScreen)
					((MenuScreen)screen).CalculatePosition(true);
			}
		}

		/// <summary>
		/// The screens make way for the loading screen; the level itself is made once they are gone
		/// and the loading screen has been shown (see Update), not now: the screen asking may be a
		/// level still in its own update.
		/// </summary>
		public void LoadLevel(EnemyOption enemyOption)
		{
			LastEnemyOption = enemyOption;
			ExitAllScreens();
			levelLoadingScreen = new LoadingScreen();
			AddScreen(levelLoadingScreen);
		}

		public void SaveGame()
		{
			// An arcade run has no slot: only the profile is kept.
			if (CurrentCampaign.CampaignSlotIndex >= 0)
			{
				WriteXml(CampaignSavePath(CurrentCampaign.CampaignSlotIndex), CurrentCampaign);
			}
			SaveProfile();
		}

		/// <summary>
		/// Each campaign slot is saved in its own file beside the binary.
		/// </summary>
		public static string CampaignSavePath(int slot)
		{
			return Path.Combine(AppContext.BaseDirectory, "Campaign" + slot + ".xml");
		}

		/// <summary>
		/// The last ended campaign of a slot.
		/// </summary>
		public static string HistorySavePath(int slot)
		{
			return Path.Combine(AppContext.BaseDirectory, "History" + slot + ".xml");
		}

		public static void WriteXml<T>(string path, T value)
		{
			using (FileStream file = File.Create(path))
			{
				ProjectMercury.Util.GetXmlSerializer<T>().Serialize(file, value);
			}
		}

		/// <summary>
		/// Reads a slot's campaign. What the save leaves out is set again: the players' suits and
		/// the artifacts of the objectives.
		/// </summary>
		public Campaign LoadCampaign(int slot)
		{
			Campaign campaign = ProjectMercury.Util.DeserializeObject<Campaign>(CampaignSavePath(slot));
			foreach (PlayerProperties player in campaign.ActivePlayerProperties)
			{
				player.SelectedClass = Classes.CharacterClasses[player.SelectedClassName];
			}
			foreach (Wave wave in campaign.Waves)
			{
				foreach (EnemyOption enemy in wave.Enemies)
				{
					foreach (AdditionalObjective objective in enemy.Objectives)
					{
						if (objective.Artifact)
							objective.ArtifactClass = Classes.ArtifactClasses[objective.ArtifactClassName];
					}
				}
			}

			return campaign;
		}

		/// <summary>
		/// Opens the star map of a slot's campaign. A mission left after its loadout was paid
		/// counts as failed and is debriefed.
		/// </summary>
		public void ContinueGame(int slot)
		{
			Campaign campaign = LoadCampaign(slot);
			CurrentCampaign = campaign;
			EnemySelect enemySelect = new EnemySelect(this);
			// The save holds a copy of the last enemy; the map's own is found by its seed.
			LastEnemyOption = campaign.LastEnemyOption == null ? null : enemySelect.CurrentWave.Enemies.Find(enemy => enemy.Seed == campaign.LastEnemyOption.Seed);
			if (campaign.FailMissionOnContinueGame && LastEnemyOption != null)
			{
				campaign.WaveFailures.Add(campaign.WaveNumber);
				campaign.StartedMission = false;
				campaign.FailMissionOnContinueGame = false;
				LastEnemyOption.Abandoned = true;
				enemySelect.ShowDebrief = true;
				enemySelect.LastLevelLoadoutConfirmed = true;
			}
			AddScreen(enemySelect);
		}

		public void SelectPlayerClass(CharacterClass characterClass, PlayerProperties playerProperties, string skinAtlas)
		{
			playerProperties.SelectedClass = characterClass;
			playerProperties.SelectedClassName = characterClass.Classfile;
			playerProperties.SelectedSkinName = skinAtlas ?? characterClass.SkinAtlases[0].Atlas;
			CurrentCampaign.SetLoadout(playerProperties);
		}

		public void UnlockArtifact(string artifact, bool display)
		{
			if (!Profile.ArtifactSave.UnlockedArtifacts.Contains(artifact))
			{
				Profile.ArtifactSave.UnlockedArtifacts.Add(artifact);
				SaveProfile();
			}
			if (display)
			{
				DisplayArtifact(Classes.ArtifactClasses[artifact]);
			}
		}

		public void UnlockCharacter(CharacterClass characterClass)
		{
			Profile.ArtifactSave.SpentArtifacts += characterClass.ArtifactCost;
			Profile.ArtifactSave.UnlockedCharacters.Add(characterClass.PlayerType);
			SaveProfile();
		}

		public void UnlockCharacterSkin(string skinAtlas)
		{
			// A skin costs one artifact.
			Profile.ArtifactSave.SpentArtifacts++;
			Profile.ArtifactSave.UnlockedSkins.Add(skinAtlas);
			SaveProfile();
		}

		public void DisplayArtifact(ArtifactClass artifact)
		{
			// The artifact's transmission is shown again however often it was seen.
			DialogsFunc.DisplayEvent(artifact.DialogEvent, true);
		}

		/// <summary>
		/// Builds the enemy's sidebar down the right edge: class, reward, bonuses, tech advances,
		/// in its own level the drone and sentry counts, and the systems. The tech title, the tech
		/// row and the spacers on each side of it follow each other, as
		/// ShipSidebar.RemoveTechAdvances expects.
		/// </summary>
		public void CreateShipSidebar(EnemyOption enemyOption)
		{
			ShipSidebarWidth = 400 * ScreenScale;
			ShipSidebar sidebar = new ShipSidebar(enemyOption, ScreenSize.X - ShipSidebarWidth, ShipSidebarWidth);
			bool inLevel = CurrentCampaign.StartedMission && Nemesis.instance != null && Nemesis.instance.Enemy == enemyOption;
			float y = 100 * ScreenScale;

			ShipSidebarEntry Add(ShipSidebarEntry entry)
			{
				sidebar.AddEntry(entry);
				y += entry.Height + entry.Spacing;
				return entry;
			}

			Add(new ShipSidebarClassEntry(sidebar, y));
			Add(new ShipSidebarTextEntry(sidebar, y, "REWARD:", "$" + enemyOption.Money + "k"));
			Add(new ShipSidebarEntry(sidebar, y));
			if (enemyOption.Objectives.Count > 0)
			{
				Add(new ShipSidebarTextEntry(sidebar, y, "BONUSES:", ""));
				foreach (AdditionalObjective objective in enemyOption.Objectives)
					Add(new ShipSidebarBonusEntry(sidebar, y, objective));
				Add(new ShipSidebarEntry(sidebar, y));
			}

			int techLeft = enemyOption.TechAdvanceNum - (inLevel ? CurrentCampaign.NewTechAdvances.Count : 0);
			sidebar.TechTitleEntry = (ShipSidebarTextEntry)Add(new ShipSidebarTextEntry(sidebar, y, "TECH ADVANCES:", techLeft.ToString()));
			Add(new ShipSidebarEntry(sidebar, y));
			Add(new ShipSidebarTechEntry(sidebar, y));
			Add(new ShipSidebarEntry(sidebar, y));

			if (inLevel)
			{
				sidebar.DroneCountEntry = (ShipSidebarTextEntry)Add(new ShipSidebarTextEntry(sidebar, y, "DRONES:", ""));
				sidebar.SentryCountEntry = (ShipSidebarTextEntry)Add(new ShipSidebarTextEntry(sidebar, y, "SENTRIES:", ""));
				sidebar.RefreshEnemyCounts();
				Add(new ShipSidebarEntry(sidebar, y));
			}
			Add(new ShipSidebarSystemsEntry(sidebar, y));

			enemyOption.ShipSidebar = sidebar;
		}

		public void CreateCampaignSummary(Campaign campaign, List<DebriefEntry> entries, float width, bool won, out float height, out Vector2 position)
		{
			float margin = UiMargin * ScreenScale;
			float y = margin;
			Color color = won ? UiGreen : UiRed;

			entries.Add(new DebriefEntry(DebriefEntryType.Text, width, color, y, "WAVE", campaign.WaveNumber + "/" + campaign.GetTotalWaves()));
			y += entries[entries.Count - 1].Height + entries[entries.Count - 1].Spacing;

			entries.Add(new DebriefEntry(DebriefEntryType.Text, width, color, y, "时间", MiscFunc.ConvertTimeToHoursMinutes(campaign.TotalGameTime, 1)));
			y += entries[entries.Count - 1].Height + entries[entries.Count - 1].Spacing;

			// Money only counts outside arcade runs.
			if (!campaign.ArcadeMode)
			{
				entries.Add(new DebriefMoneyEntry(width, color, y, "收入", campaign.TotalRevenue, false, 0f, true, false));
				y += entries[entries.Count - 1].Height + entries[entries.Count - 1].Spacing;

				entries.Add(new DebriefGraphEntry(campaign.EarningsGraphData, campaign.WaveGraphData, width, color, y, true));
				y += entries[entries.Count - 1].Height + entries[entries.Count - 1].Spacing;

				entries.Add(new DebriefMoneyEntry(width, color, y, "银行", campaign.Money, false, 0f, true, false));
				y += entries[entries.Count - 1].Height + entries[entries.Count - 1].Spacing;
			}

			entries.Add(new DebriefEntry(DebriefEntryType.Text, width, color, y, "击杀", campaign.Kills.ToString()));
			y += entries[entries.Count - 1].Height + margin;

			height = y;
			position = ScreenCenter - new Vector2(width, height) * 0.5f;
		}

		/// <summary>
		/// A time as minutes and seconds ("4:05"), or with one field as whole seconds ("5", the
		/// powerup icons). The callers draw their times every frame, each under its own slot (the
		/// minimap 1, the map 2, the debrief 4, the HUD's timers and powerups their index), and a
		/// slot's text is made anew only when what it shows changes.
		/// </summary>
		public string ConvertTimeToMinutesSeconds(int slot, double seconds, int fields)
		{
			int wholeSeconds = (int)seconds;
			(int Seconds, int Fields, string Text) cached;
			if (!TimeTexts.TryGetValue(slot, out cached) || cached.Seconds != wholeSeconds || cached.Fields != fields)
			{
				string text = fields == 1 ? wholeSeconds.ToString() : wholeSeconds / 60 + ":" + (wholeSeconds % 60).ToString("00");
				cached = (wholeSeconds, fields, text);
				TimeTexts[slot] = cached;
			}
			return cached.Text;
		}

		#endregion

		#region Sound

		public void PlayUISound(string cueName)
		{
			if (SoundBank == null)
				return;

			SoundBank.PlayCue(cueName);
		}

		#endregion

		#region Drawing helpers

		/// <summary>
		/// A frame of borderWidth pixels inside the rectangle in the colour, over a dark fill that
		/// fades with the colour's alpha (glow passes leave the fill out). Inside a begun batch.
		/// </summary>
		public void DrawBorderedBox(float x, float y, float width, float height, Color color, int borderWidth, bool drawBackground = true)
		{
			Rectangle box = new Rectangle((int)x, (int)y, (int)width, (int)height);
			if (drawBackground)
				SpriteBatch.Draw(UIDict.Texture, box, Pixel.Location, Color.Black * (color.A / 255f) * 0.8f);

			SpriteBatch.Draw(UIDict.Texture, new Rectangle(box.X, box.Y, box.Width, borderWidth), Pixel.Location, color);
			SpriteBatch.Draw(UIDict.Texture, new Rectangle(box.X, box.Bottom - borderWidth, box.Width, borderWidth), Pixel.Location, color);
			SpriteBatch.Draw(UIDict.Texture, new Rectangle(box.X, box.Y + borderWidth, borderWidth, box.Height - borderWidth * 2), Pixel.Location, color);
			SpriteBatch.Draw(UIDict.Texture, new Rectangle(box.Right - borderWidth, box.Y + borderWidth, borderWidth, box.Height - borderWidth * 2), Pixel.Location, color);
		}

		/// <summary>
		/// Faint horizontal lines every few pixels over the rectangle, drifting down with
		/// UpdateScanlines. Inside a begun batch.
		/// </summary>
		public void DrawScanlines(float x, float y, float width, float height, float intensity, float alpha)
		{
			float spacing = 4 * Math.Max(ScreenScale, 0.5f);
			Color color = Color.White * intensity * alpha;
			for (float line = y + scanlineOffset * spacing; line < y + height; line += spacing)
			{
				SpriteBatch.Draw(UIDict.Texture, new Rectangle((int)x, (int)line, (int)width, 1), Pixel.Location, color);
			}
		}

		public void DrawScreenScanlines(float intensity, float alpha)
		{
			DrawScanlines(0, 0, ScreenSize.X, ScreenSize.Y, intensity, alpha);
		}

		/// <summary>
		/// Moves the scanlines on by a fraction of their spacing; fast moves them four times as
		/// quickly.
		/// </summary>
		public void UpdateScanlines(float elapsedSeconds, bool fast)
		{
			scanlineOffset = (scanlineOffset + elapsedSeconds * (fast ? 2f : 0.5f)) % 1f;
		}

		/// <summary>
		/// One row of width: the left text from x, the right text ending at x + width.
		/// </summary>
		public void DrawSplitText(float x, float y, float width, string leftText, string rightText, float leftScale, float rightScale, Color color)
		{
			SpriteFont font = Fonts.VCR_28;
			if (leftText != null)
				SpriteBatch.DrawString(font, leftText, new Vector2(x, y), color, 0, Vector2.Zero, leftScale, SpriteEffects.None, 0);
			if (rightText != null)
				SpriteBatch.DrawString(font, rightText, new Vector2(x + width - font.MeasureString(rightText).X * rightScale, y), color, 0, Vector2.Zero, rightScale, SpriteEffects.None, 0);
		}

		/// <summary>
		/// The chosen cursor picture centred on the position, in a batch of its own (the HUD draws
		/// its cursors after its batches end).
		/// </summary>
		public void DrawCursor(Color color, Vector2 position)
		{
			SpriteBatch.Begin();
			SpriteBatch.Draw(UIDict.Texture, position, Cursor.Location, color, 0, new Vector2(Cursor.Width, Cursor.Height) * 0.5f, ScreenScale, SpriteEffects.None, 0);
			SpriteBatch.End();
		}

		/// <summary>
		/// A bordered box with the item's name over its wrapped description and, with showStats,
		/// the ammo it comes with. Returns the box's height.
		/// </summary>
		public float DrawItemInfoPanel(GameObjectClass item, Vector2 position, float width, float alpha, bool isGlow, bool showStats)
		{
			SpriteFont font = Fonts.VCR_28;
			float margin = UiMargin * ScreenScale;
			float titleScale = 0.8f * ScreenScale;
			float textScale = 0.5f * ScreenScale;
			Color color = (isGlow ? UiGreen : Color.White) * alpha;

			string title = item.Displayname.ToUpper();
			string text = MiscFunc.textWrap(font, item.ItemInfo, width - margin * 2, textScale);
			float textY = margin + font.MeasureString(title).Y * titleScale + margin * 0.5f;
			float statsY = textY + font.MeasureString(text).Y * textScale;
			bool hasStats = showStats && item.AmmoBoxQuantity > 0 && !item.AmmoAsPercent;
			float height = statsY + (hasStats ? font.MeasureString("M").Y * textScale : 0) + margin;

			DrawBorderedBox(position.X, position.Y, width, height, color, (int)(5 * ScreenScale), !isGlow);
			if (!isGlow)
				DrawScanlines(position.X, position.Y, width, height, 0.1f, alpha);

			SpriteBatch.DrawString(font, title, position + new Vector2(margin, margin), color, 0, Vector2.Zero, titleScale, SpriteEffects.None, 0);
			SpriteBatch.DrawString(font, text, position + new Vector2(margin, textY), color, 0, Vector2.Zero, textScale, SpriteEffects.None, 0);
			if (hasStats)
				DrawSplitText(position.X + margin, position.Y + statsY, width - margin * 2, item.AmmoName + ":", "x" + (item.StartingAmmoBoxes * item.AmmoBoxQuantity), textScale, textScale, color);

			return height;
		}

		/// <summary>
		/// Draws the enemy's sidebar, building it the first time it is shown.
		/// </summary>
		public void DrawShipSidebar(EnemyOption enemyOption, bool isGlow, float alpha)
		{
			if (enemyOption == null)
				return;

			if (enemyOption.ShipSidebar == null)
				CreateShipSidebar(enemyOption);

			enemyOption.ShipSidebar.Alpha = alpha;
			enemyOption.ShipSidebar.Draw(isGlow);
		}

		public void DrawMissionTrack(bool isGlow, float alpha)
		{
			// One mark per wave along the top of the screen, filled up to the current wave.
			int totalWaves = CurrentCampaign.GetTotalWaves();
			float width = 600 * ScreenScale;
			float height = 20 * ScreenScale;
			int border = (int)(5 * ScreenScale);
			Vector2 pos = new Vector2(ScreenCenter.X - width * 0.5f, UiMargin * ScreenScale);
			Color color = (isGlow ? UiGreen : Color.White) * alpha;
			float fill = Math.Min((float)CurrentCampaign.WaveNumber / totalWaves, 1f);

			DrawBorderedBox(pos.X, pos.Y, width, height, color, border, !isGlow);
			SpriteBatch.Draw(UIDict.Texture, new Rectangle((int)pos.X, (int)pos.Y, (int)(width * fill), (int)height), Pixel.Location, color);
			for (int i = 1; i < totalWaves; i++)
			{
				SpriteBatch.Draw(UIDict.Texture, new Rectangle((int)(pos.X + width * i / totalWaves), (int)pos.Y, border, (int)height), Pixel.Location, color * 0.5f);
			}

			string text = "WAVE " + CurrentCampaign.WaveNumber + "/" + totalWaves;
			float textScale = 0.6f * ScreenScale;
			SpriteBatch.DrawString(Fonts.VCR_28, text, new Vector2(pos.X, pos.Y + height + border), color, 0, Vector2.Zero, textScale, SpriteEffects.None, 0);
		}

		#endregion
	}
}
