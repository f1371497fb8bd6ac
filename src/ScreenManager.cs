using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectMercury.Renderers;
using Spine;
using TexturePackingRuntime;

namespace Medusa
{
	/// <summary>
	/// The game's screen stack and its shared state: loaded content, fonts, UI textures and
	/// colours, sounds, settings, the current campaign and the helpers that draw common UI parts.
	/// </summary>
	public class ScreenManager : DrawableGameComponent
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

		public AudioEngine AudEngine;
		public string AudioVarInWater;
		public string AudioVarPitch;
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

		private readonly List<GameScreen> screensToUpdate = new List<GameScreen>();
		private bool isInitialized;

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
			GameConfig = new GameConfig();
			_input = new InputHelper(this);
		}

		public override void Initialize()
		{
			base.Initialize();
			isInitialized = true;
		}

		protected override void LoadContent()
		{
			SpriteBatch = new SpriteBatch(GraphicsDevice);
			_input.LoadContent();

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

			if (isInitialized)
			{
				screen.LoadContent();
			}

			_screens.Add(screen);
		}

		public void RemoveScreen(GameScreen screen)
		{
			if (isInitialized)
			{
				screen.UnloadContent();
			}

			_screens.Remove(screen);
			screensToUpdate.Remove(screen);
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
		/// Updates the screens from the top down. Only the topmost active screen gets input; a
		/// screen that is not a popup covers every screen below it.
		/// </summary>
		public override void Update(GameTime gameTime)
		{
			_input.Update(gameTime);
			RealTime += gameTime.ElapsedGameTime.TotalSeconds;
			UpdateDialogs(gameTime);

			screensToUpdate.Clear();
			screensToUpdate.AddRange(_screens);

			bool otherScreenHasFocus = !Game.IsActive;
			bool coveredByOtherScreen = false;

			while (screensToUpdate.Count > 0)
			{
				GameScreen screen = screensToUpdate[screensToUpdate.Count - 1];
				screensToUpdate.RemoveAt(screensToUpdate.Count - 1);

				screen.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

				if (screen.ScreenState == GameScreen.State.TransitionOn || screen.ScreenState == GameScreen.State.Active)
				{
					if (!otherScreenHasFocus)
					{
						screen.HandleInput(_input, gameTime);
						otherScreenHasFocus = true;
					}

					if (!screen.IsPopup)
					{
						coveredByOtherScreen = true;
					}
				}
			}
		}

		/// <summary>
		/// Every visible screen gets PreDraw first, then Draw, from the bottom up.
		/// </summary>
		public override void Draw(GameTime gameTime)
		{
			GameScreen[] screens = _screens.ToArray();

			foreach (GameScreen screen in screens)
			{
				if (screen.ScreenState != GameScreen.State.Hidden)
					screen.PreDraw(gameTime);
			}

			foreach (GameScreen screen in screens)
			{
				if (screen.ScreenState != GameScreen.State.Hidden)
					screen.Draw(gameTime);
			}

			DrawDialog();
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
		/// The playing transmission: a box that drops in at the top of the screen, with the static
		/// of the line, the speaker, the text typed so far, an artifact's picture and the line's
		/// instruction.
		/// </summary>
		private void DrawDialog()
		{
			DialogEvent dialogEvent = DialogsFunc.GetCurrentDialogEvent();
			if (dialogEvent == null || dialogEvent.FirstUpdate)
				return;

			DialogLine line = dialogEvent.CurrentDialogLine;
			float margin = UiMargin * ScreenScale;
			float width = 900 * ScreenScale;
			float height = 200 * ScreenScale;
			Vector2 pos = new Vector2(ScreenCenter.X - width * 0.5f, margin - (1 - dialogEvent.CurrentDropProgress) * (height + margin));
			Color color = Color.White * dialogEvent.CurrentAlpha;
			float textScale = 0.8f * ScreenScale;
			Vector2 textPos = pos + new Vector2(margin, margin);

			SpriteBatch.Begin();
			DrawBorderedBox(pos.X, pos.Y, width, height, UiGreen * dialogEvent.CurrentAlpha, (int)(5 * ScreenScale));
			DrawScanlines(pos.X, pos.Y, width, height, dialogEvent.CurrentStaticAlpha, dialogEvent.CurrentAlpha);

			if (dialogEvent.ArtifactClass != null)
			{
				Texture2D artifact = dialogEvent.ArtifactClass.Texture;
				SpriteBatch.Draw(artifact, textPos, null, color, 0, Vector2.Zero, ScreenScale, SpriteEffects.None, 0);
				textPos.X += artifact.Width * ScreenScale + margin;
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
					SpriteBatch.Draw(UIDict.Texture, instructionPos, line.InstructionGraphicTex.Location, color, 0, Vector2.Zero, line.InstructionGraphicScale * ScreenScale, SpriteEffects.None, 0);
					instructionPos.X += (line.InstructionGraphicTex.Width * line.InstructionGraphicScale * ScreenScale) + margin;
				}
				SpriteBatch.DrawString(Fonts.VCR_22, line.InstructionLine, instructionPos, UiYellow * dialogEvent.CurrentAlpha, 0, Vector2.Zero, textScale, SpriteEffects.None, 0);
			}
			SpriteBatch.End();
		}

		#endregion

		#region Content and game state

		public void LoadGameContent()
		{
			throw new NotImplementedException();
		}

		public void PreloadInGameContent()
		{
			throw new NotImplementedException();
		}

		public void LoadLevel(EnemyOption enemyOption)
		{
			LastEnemyOption = enemyOption;
			ExitAllScreens();
			AddScreen(new CryptarkGame(enemyOption.Levelname));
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

		public void SaveProfile()
		{
			WriteXml("Profile.xml", Profile);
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

		public string GetDialogWrappedText(DialogLine line)
		{
			throw new NotImplementedException();
		}

		public string ConvertTimeToMinutesSeconds(int minuteDigits, double seconds, int secondDigits)
		{
			int minutes = (int)Math.Floor(seconds / 60);
			int wholeSeconds = (int)Math.Floor(seconds - minutes * 60);
			return minutes.ToString().PadLeft(minuteDigits, '0') + ":" + wholeSeconds.ToString().PadLeft(secondDigits, '0');
		}

		#endregion

		#region Sound

		public void PlayUISound(string cueName)
		{
			if (SoundBank == null)
				return;

			SoundBank.PlayCue(cueName);
		}

		public void PlayUIVoiceSound(string cueName, bool interrupt = false, string secondCueName = null, double secondCueDelay = 0)
		{
			throw new NotImplementedException();
		}

		#endregion

		#region Drawing helpers

		public void DrawBorderedBox(float x, float y, float width, float height, Color color, int borderWidth, bool drawBackground = true)
		{
			throw new NotImplementedException();
		}

		public void DrawScanlines(float x, float y, float width, float height, float intensity, float alpha)
		{
			throw new NotImplementedException();
		}

		public void DrawScreenScanlines(float intensity, float alpha)
		{
			throw new NotImplementedException();
		}

		public void UpdateScanlines(float elapsedSeconds, bool fast)
		{
			throw new NotImplementedException();
		}

		public void DrawSplitText(float x, float y, float width, string leftText, string rightText, float leftScale, float rightScale, Color color)
		{
			throw new NotImplementedException();
		}

		public void DrawCursor(Color color, Vector2 position)
		{
			throw new NotImplementedException();
		}

		public void DrawHealthBar(bool isGlow, float x, float y, bool showText, int health, int maxHealth, float alpha, bool isSelected = false, bool isLoadout = false)
		{
			throw new NotImplementedException();
		}

		public void DrawItemBox(GameObjectClass item, Vector2 position, Color color, float scale = 1f)
		{
			throw new NotImplementedException();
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

		public void DrawMap(Camera2D camera, float alpha, RenderTarget2D fogOfWar, bool isGlow, bool isMinimap)
		{
			throw new NotImplementedException();
		}

		public void SetupMapBackgroundDraw()
		{
			throw new NotImplementedException();
		}

		public void DrawMapBackground()
		{
			throw new NotImplementedException();
		}

		public void DrawMapBackgroundGlow()
		{
			throw new NotImplementedException();
		}

		public void DrawMapPlayerIcons(Camera2D camera, bool isGlow, float alpha)
		{
			throw new NotImplementedException();
		}

		public void DrawMapSystemIcons(Camera2D camera, float alpha, bool isMinimap, bool isGlow)
		{
			throw new NotImplementedException();
		}

		public void DrawMapWaypointPath(Camera2D camera, bool isGlow = false)
		{
			throw new NotImplementedException();
		}

		public void DrawSystemLinks(Camera2D camera, float alpha, bool isMinimap)
		{
			throw new NotImplementedException();
		}

		#endregion
	}
}
