using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Medusa
{
	/// <summary>
	/// A screen holding a list of menu entries and screen elements. Up and down (or the mouse)
	/// move the selection, select acts on the selected entry by its type, left and right change a
	/// setting, cancel leaves the menu (or first selects the entry marked SelectOnExit).
	/// </summary>
	public class MenuScreen : GameScreen
	{
		/// <summary>
		/// Campaign save slots offered by the main menu.
		/// </summary>
		public const int CampaignSlots = 3;

		public List<MenuEntry> _menuEntries = new List<MenuEntry>();
		public List<ScreenElement> _screenElements = new List<ScreenElement>();

		/// <summary>
		/// The screen that opened this menu.
		/// </summary>
		public GameScreen MenuCaller;

		/// <summary>
		/// Runs when the menu exits.
		/// </summary>
		public Action OnExit;

		/// <summary>
		/// A hidden menu fades its entries out while it stays on the stack.
		/// </summary>
		public bool Hidden;

		public bool Scanlines;

		public bool DoGlowDraw;

		/// <summary>
		/// The heading above the entries; a submenu's heading starts where the entry that opened
		/// it was (its TitleTarget).
		/// </summary>
		public MenuEntry Title;

		private int selectedEntry = -1;

		public MenuScreen()
		{
			TransitionOnTime = TimeSpan.FromSeconds(0.3);
			TransitionOffTime = TimeSpan.FromSeconds(0.3);
		}

		public void AddMenuItem(MenuEntry entry)
		{
			entry.CurrentMenu = this;
			_menuEntries.Add(entry);
		}

		public void AddScreenElement(ScreenElement element)
		{
			_screenElements.Add(element);
		}

		public override void LoadContent()
		{
			foreach (ScreenElement element in _screenElements)
			{
				element.Initialize();
			}
		}

		/// <summary>
		/// Sizes every entry and places it in the centred column; animate moves the entries to
		/// their places instead of putting them there.
		/// </summary>
		public void CalculatePosition(bool animate)
		{
			foreach (MenuEntry entry in Rows())
			{
				entry.SetDimensions();
			}
			foreach (MenuEntry entry in Rows())
			{
				if (animate)
					entry.TargetPosition = GetMenuEntryPosition(entry);
				else
					entry.Initialize();
			}
		}

		private List<MenuEntry> Rows()
		{
			List<MenuEntry> rows = new List<MenuEntry>();
			if (Title != null)
				rows.Add(Title);
			rows.AddRange(_menuEntries);
			return rows;
		}

		/// <summary>
		/// The entry's place in the column centred on the screen, the title first: the top middle
		/// of an entry with a background, else the middle of its text.
		/// </summary>
		public Vector2 GetMenuEntryPosition(MenuEntry entry)
		{
			ScreenManager manager = ScreenManager.instance;
			List<MenuEntry> rows = Rows();

			float height = 0;
			foreach (MenuEntry row in rows)
			{
				height += row.GetHeight() + row.GetSpacing();
			}

			float y = manager.ScreenCenter.Y - height * 0.5f;
			foreach (MenuEntry row in rows)
			{
				if (row == entry)
					break;
				y += row.GetHeight() + row.GetSpacing();
			}

			if (entry.BackgroundTexture == null)
				y += entry.GetHeight() * 0.5f;
			return new Vector2(manager.ScreenCenter.X, y);
		}

		public void DrawTitleText(bool isGlow)
		{
			if (Title != null)
				Title.Draw(isGlow);
		}

		public override void HandleInput(InputHelper input, GameTime gameTime)
		{
			if (Hidden || selectedEntry < 0)
				return;

			MenuEntry selected = _menuEntries[selectedEntry];
			if (selected.SettingKey)
			{
				CaptureKey(input, selected);
				return;
			}

			int hovered = GetEntryAt(input.Cursor);
			if (input.IsCursorMoved && hovered >= 0 && hovered != selectedEntry)
				SetSelectedEntry(hovered);

			if (input.IsMenuUp())
				MoveSelection(-1);
			else if (input.IsMenuDown())
				MoveSelection(1);
			else if (input.IsMenuLeft())
				ChangeSetting(_menuEntries[selectedEntry], -1);
			else if (input.IsMenuRight())
				ChangeSetting(_menuEntries[selectedEntry], 1);
			else if (input.IsMenuSelect())
			{
				// A click acts only on the entry under the cursor.
				if (!input.IsNewMouseButtonPress(MouseButtons.LeftButton) || hovered == selectedEntry)
					SelectEntry(_menuEntries[selectedEntry]);
			}
			else if (input.IsMenuCancel())
			{
				Cancel();
			}
		}

		/// <summary>
		/// The selectable entry whose row contains the point, or -1.
		/// </summary>
		private int GetEntryAt(Vector2 point)
		{
			for (int i = 0; i < _menuEntries.Count; i++)
			{
				MenuEntry entry = _menuEntries[i];
				if (!entry.IsSelectable())
					continue;

				float top, width, height;
				GetEntryBounds(entry, out top, out width, out height);
				if (Math.Abs(point.X - entry.Position.X) <= width * 0.5f && point.Y >= top && point.Y <= top + height)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// The top, width and height of the entry's row (its background or its text).
		/// </summary>
		private void GetEntryBounds(MenuEntry entry, out float top, out float width, out float height)
		{
			width = Math.Max(entry.GetWidth(), entry.font.MeasureString(entry.Text).X * entry.TextScale * entry.Scale * ScreenManager.ScreenScale);
			height = entry.GetHeight();
			top = entry.BackgroundTexture != null ? entry.Position.Y : entry.Position.Y - height * 0.5f;
		}

		/// <summary>
		/// Selects the entry; over the trail background white trails leave its row.
		/// </summary>
		private void SetSelectedEntry(int index)
		{
			selectedEntry = index;
			ScreenManager.PlayUISound("UI_ST_Menu_Hover");
			if (!IsPopup)
			{
				float top, width, height;
				GetEntryBounds(_menuEntries[index], out top, out width, out height);
				ScreenManager.BackgroundEffect.Highlight(top, width, height);
			}
		}

		/// <summary>
		/// The main menu and its submenus (the menus that are no popup) share the trail background:
		/// the lowest of them on screen updates and draws it.
		/// </summary>
		private bool OwnsBackground()
		{
			return !IsPopup && ScreenManager._screens.Find(s => s is MenuScreen && !s.IsPopup && s.ScreenState != State.Hidden) == this;
		}

		/// <summary>
		/// Steps to the next selectable entry in the direction, wrapping round.
		/// </summary>
		private void MoveSelection(int direction)
		{
			int index = selectedEntry;
			do
			{
				index = (index + direction + _menuEntries.Count) % _menuEntries.Count;
			}
			while (!_menuEntries[index].IsSelectable());

			SetSelectedEntry(index);
		}

		private void SelectEntry(MenuEntry entry)
		{
			switch (entry.Type)
			{
				case EntryType.BackItem:
					ScreenManager.PlayUISound("UI_ST_Menu_Back");
					ExitScreen();
					break;
				case EntryType.Screen:
					ScreenManager.PlayUISound("UI_ST_Menu_SelectA");
					MenuScreen submenu = entry.CreateSubmenu(entry, entry.CreateSubmenuCallback);
					// Over a popup (a pause menu) the submenu is a popup too, and this menu hides
					// its entries until it closes.
					if (IsPopup && submenu.OnExit == null)
					{
						submenu.IsPopup = true;
						Hidden = true;
						submenu.OnExit = delegate
						{
							Hidden = false;
						};
					}
					ScreenManager.AddScreen(submenu);
					break;
				case EntryType.KeyBind:
					ScreenManager.PlayUISound("UI_ST_Menu_SelectA");
					entry.SettingKey = true;
					entry.Text = entry.Keybind.Name + ": ...";
					break;
				case EntryType.ViewArtifacts:
					ScreenManager.PlayUISound("UI_ST_Menu_SelectA");
					Hidden = true;
					ScreenManager.AddScreen(new ViewArtifactsScreen { ParentMenu = this });
					break;
				case EntryType.ViewStatsScreen:
					ScreenManager.PlayUISound("UI_ST_Menu_SelectA");
					Hidden = true;
					ScreenManager.AddScreen(new ViewStatsScreen { ParentMenu = this });
					break;
				case EntryType.Map:
					// The map hides the HUD; it comes back when this menu closes.
					ScreenManager.PlayUISound("UI_ST_Menu_SelectA");
					Hidden = true;
					OnExit = CryptarkGame.instance_crypt.OnControllerExit;
					ScreenManager.AddScreen(new MapScreen { ParentMenu = this, Owner = Engine.instance.Player.CharPlayer });
					break;
				case EntryType.AbandonMission:
					// A level opened from the command line has no mission to score: it is only left.
					ScreenManager.PlayUISound("UI_ST_Menu_SelectA");
					if (ScreenManager.LastEnemyOption != null)
					{
						CryptarkGame.instance_crypt.EndLevel(ScreenManager.LastEnemyOption, false, true);
					}
					else
					{
						ScreenManager.ExitAllScreens();
						((Start)ScreenManager.Game).MainMenu();
					}
					break;
				case EntryType.ExitCampaign:
					ScreenManager.PlayUISound("UI_ST_Menu_SelectA");
					ScreenManager.SaveGame();
					// Removed at once: a star map left to fade out would start its transmissions
					// again over the main menu.
					ScreenManager.RemoveAllScreens();
					((Start)ScreenManager.Game).MainMenu();
					break;
				case EntryType.RestartLevel:
					ScreenManager.PlayUISound("UI_ST_Menu_StartGame");
					ScreenManager.LoadLevel(ScreenManager.LastEnemyOption);
					break;
				case EntryType.NewGame:
				case EntryType.Arcade:
				case EntryType.Finale:
					ScreenManager.PlayUISound("UI_ST_Menu_StartGame");
					ScreenManager.ExitAllScreens();
					ScreenManager.AddScreen(new NewGameScreen(new NewGameProperties { CampaignSlotIndex = entry.CampaignSlotIndex, NumPlayers = entry.IsCoop ? 2 : 1 }, entry.Type == EntryType.Arcade, entry.Type == EntryType.Finale));
					break;
				case EntryType.RestartCampaign:
					Campaign campaign = ScreenManager.CurrentCampaign;
					ScreenManager.PlayUISound("UI_ST_Menu_StartGame");
					ScreenManager.ExitAllScreens();
					ScreenManager.AddScreen(new NewGameScreen(new NewGameProperties { CampaignSlotIndex = campaign.CampaignSlotIndex, NumPlayers = campaign.ActivePlayerProperties.Count }, campaign.ArcadeMode));
					break;
				case EntryType.ContinueGame:
					if (!System.IO.File.Exists(ScreenManager.CampaignSavePath(entry.CampaignSlotIndex)))
					{
						ScreenManager.PlayUISound("unavailable");
						break;
					}
					ScreenManager.PlayUISound("UI_ST_Menu_StartGame");
					ScreenManager.ExitAllScreens();
					ScreenManager.ContinueGame(entry.CampaignSlotIndex);
					break;
				case EntryType.GameHistory:
					if (!System.IO.File.Exists(ScreenManager.HistorySavePath(entry.HistorySlotIndex)))
					{
						ScreenManager.PlayUISound("unavailable");
						break;
					}
					ScreenManager.PlayUISound("UI_ST_Menu_SelectA");
					ScreenManager.AddScreen(new GameHistoryScreen(ProjectMercury.Util.DeserializeObject<Campaign>(ScreenManager.HistorySavePath(entry.HistorySlotIndex))));
					break;
				case EntryType.Exit:
					ScreenManager.Game.Exit();
					break;
				case EntryType.EditLevel:
					ScreenManager.PlayUISound("UI_ST_Menu_SelectA");
					ScreenManager.AddScreen(new Medusa.Edit.Editor(entry.Tag));
					break;
				case EntryType.LevelsOperation:
					ScreenManager.PlayUISound("UI_ST_Menu_SelectA");
					Levels.PerformLevelsOperation(ScreenManager);
					break;
				default:
					ChangeSetting(entry, 1);
					break;
			}
		}

		/// <summary>
		/// Changes the entry's setting one step in the direction (a switch flips either way), saves
		/// the config and rebuilds the label. Entries that are no setting are left alone.
		/// </summary>
		private void ChangeSetting(MenuEntry entry, int direction)
		{
			ScreenManager manager = ScreenManager;
			GameConfig config = manager.GameConfig;

			switch (entry.Type)
			{
				case EntryType.Resolution:
					int current = manager.Resolutions.FindIndex(r => r.Width == config.Width && r.Height == config.Height);
					ResolutionOption next = manager.Resolutions[(current + direction + manager.Resolutions.Count) % manager.Resolutions.Count];
					config.Width = next.Width;
					config.Height = next.Height;
					manager.ApplyResolution();
					break;
				case EntryType.FullScreen:
					config.FullScreen = !config.FullScreen;
					manager.ApplyResolution();
					break;
				case EntryType.LowDetail:
					config.LowDetailMode = !config.LowDetailMode;
					break;
				case EntryType.AccessAll:
					config.AccessAll = !config.AccessAll;
					break;
				case EntryType.FontSize:
					config.LargeFont = !config.LargeFont;
					break;
				case EntryType.SendStats:
					config.SendStats = !config.SendStats;
					break;
				case EntryType.AimWithMovement:
					config.AimWithMovement = !config.AimWithMovement;
					break;
				case EntryType.MouseSmooth:
					config.MouseSmooth = !config.MouseSmooth;
					break;
				case EntryType.GamepadMode:
					config.GamepadMode = !config.GamepadMode;
					manager._input.GamepadMode = config.GamepadMode;
					break;
				case EntryType.Vibration:
					config.Vibration = !config.Vibration;
					break;
				case EntryType.Dualshock:
					config.Dualshock = !config.Dualshock;
					break;
				case EntryType.ShowWaypoints:
					config.ShowWaypointsIngame = !config.ShowWaypointsIngame;
					break;
				case EntryType.MouseSensitivity:
					config.MouseSensitivity = (float)Math.Round(MathHelper.Clamp(config.MouseSensitivity + direction * 0.1f, 0.1f, 3f), 1);
					break;
				case EntryType.MusicVolume:
					config.MusicVolume = MathHelper.Clamp(config.MusicVolume + direction * 10, 0, 100);
					break;
				case EntryType.EffectsVolume:
					config.EffectsVolume = MathHelper.Clamp(config.EffectsVolume + direction * 10, 0, 100);
					manager.SetVolumes();
					break;
				case EntryType.VoiceVolume:
					config.VoiceVolume = MathHelper.Clamp(config.VoiceVolume + direction * 10, 0, 100);
					manager.SetVolumes();
					break;
				case EntryType.Cursor:
					config.Cursor = (manager.Cursors.IndexOf(manager.Cursor) + direction + manager.Cursors.Count) % manager.Cursors.Count;
					manager.Cursor = manager.Cursors[config.Cursor];
					break;
				case EntryType.CursorColor:
					int color = Math.Max(manager.CursorColors.IndexOf(config.CursorColor), 0);
					config.CursorColor = manager.CursorColors[(color + direction + manager.CursorColors.Count) % manager.CursorColors.Count];
					break;
				default:
					return;
			}

			manager.SaveConfig();
			entry.Initialize();
			manager.PlayUISound("UI_ST_Menu_Change");
		}

		/// <summary>
		/// While a keybind entry waits for its new binding: the next key, mouse button or wheel
		/// turn (a pad button in pad mode) becomes the binding and the config is saved; Esc leaves
		/// it as it was.
		/// </summary>
		private void CaptureKey(InputHelper input, MenuEntry entry)
		{
			Keybind bind = entry.Keybind;
			bool bound = false;

			if (input.IsNewKeyPress(Keys.Escape))
			{
				entry.SettingKey = false;
				return;
			}

			if (input.GamepadMode)
			{
				foreach (Buttons button in Enum.GetValues(typeof(Buttons)))
				{
					if (!bound && input.IsNewButtonPress(button))
					{
						bind.Button = button;
						bind.HasButton = true;
						bound = true;
					}
				}
			}
			else
			{
				foreach (Keys key in input.KeyboardState.GetPressedKeys())
				{
					if (!bound && input.IsNewKeyPress(key))
					{
						SetKeyboardBind(bind, key, false, MouseButtons.LeftButton, false, false);
						bound = true;
					}
				}
				foreach (MouseButtons button in Enum.GetValues(typeof(MouseButtons)))
				{
					if (!bound && input.IsNewMouseButtonPress(button))
					{
						SetKeyboardBind(bind, Keys.None, true, button, false, false);
						bound = true;
					}
				}
				int wheel = input.MouseState.ScrollWheelValue - input.PreviousMouseState.ScrollWheelValue;
				if (!bound && wheel != 0)
				{
					SetKeyboardBind(bind, Keys.None, false, MouseButtons.LeftButton, wheel > 0, wheel < 0);
					bound = true;
				}
			}

			if (bound)
			{
				entry.SettingKey = false;
				ScreenManager.SaveConfig();
				ScreenManager.PlayUISound("UI_ST_Menu_Change");
			}
		}

		private static void SetKeyboardBind(Keybind bind, Keys key, bool hasMouseButton, MouseButtons mouseButton, bool wheelUp, bool wheelDown)
		{
			bind.Key = key;
			bind.hasMouseButton = hasMouseButton;
			bind.MButton = mouseButton;
			bind.isWheelup = wheelUp;
			bind.isWheeldown = wheelDown;
			bind.OnlyButton = false;
		}

		private void Cancel()
		{
			int exitEntry = _menuEntries.FindIndex(e => e.SelectOnExit);
			if (exitEntry >= 0)
			{
				if (exitEntry != selectedEntry)
					SetSelectedEntry(exitEntry);
				return;
			}

			ScreenManager.PlayUISound("UI_ST_Menu_Back");
			ExitScreen();
		}

		public override void ExitScreen()
		{
			if (OnExit != null)
				OnExit();
			base.ExitScreen();
		}

		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
			if (OwnsBackground())
				ScreenManager.BackgroundEffect.Update(gameTime);

			if (selectedEntry < 0)
				selectedEntry = _menuEntries.FindIndex(e => e.IsSelectable());

			if (Title != null)
				Title.Update(false, gameTime);
			for (int i = 0; i < _menuEntries.Count; i++)
			{
				_menuEntries[i].Update(i == selectedEntry, gameTime);
			}
			foreach (ScreenElement element in _screenElements)
			{
				element.Update(gameTime);
			}

			if (Scanlines)
				ScreenManager.UpdateScanlines((float)gameTime.ElapsedGameTime.TotalSeconds, false);
		}

		public override void Draw(GameTime gameTime)
		{
			SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
			if (OwnsBackground())
				ScreenManager.BackgroundEffect.Draw(gameTime);
			spriteBatch.Begin();

			if (Scanlines)
				ScreenManager.DrawScreenScanlines(0.05f, TransitionAlpha);

			DrawTitleText(false);
			foreach (MenuEntry entry in _menuEntries)
			{
				entry.Draw(false);
			}
			foreach (ScreenElement element in _screenElements)
			{
				if (element.Visible)
					element.Draw();
			}

			spriteBatch.End();
		}

		#region Menus

		/// <summary>
		/// A text entry in the menus' colours.
		/// </summary>
		private static MenuEntry AddEntry(MenuScreen menu, string text, EntryType type)
		{
			MenuEntry entry = new MenuEntry(menu, text, false, type);
			entry.SelectedColor = ScreenManager.instance.UiGreen;
			menu.AddMenuItem(entry);
			return entry;
		}

		private static MenuEntry AddSubmenuEntry(MenuScreen menu, string text, MenuEntry.CreateMenu create)
		{
			MenuEntry entry = AddEntry(menu, text, EntryType.Screen);
			entry.CreateSubmenu = create;
			return entry;
		}

		/// <summary>
		/// A submenu headed by the entry that opened it. The caller adds the entries, then calls
		/// FinishSubmenu.
		/// </summary>
		private static MenuScreen NewSubmenu(MenuEntry title)
		{
			MenuScreen menu = new MenuScreen();
			menu.Scanlines = true;
			menu.Title = new MenuEntry(menu, title.Text, false, EntryType.Title);
			menu.Title.TitleTarget = title;
			menu.Title.InitializePosition = false;
			menu.Title.Position = title.Position;
			menu.Title.Spacing = 30;
			menu.Title.TextScale = 1.25f;
			return menu;
		}

		private static MenuScreen FinishSubmenu(MenuScreen menu, Action<MenuScreen> callback)
		{
			AddEntry(menu, "返回", EntryType.BackItem);
			menu.CalculatePosition(false);
			if (callback != null)
				callback(menu);
			return menu;
		}

		/// <summary>
		/// New game and continue for each campaign slot, co-op, history, artifacts, options and
		/// exit. Cancel moves to exit.
		/// </summary>
		public static MenuScreen CreateMainMenu()
		{
			MenuScreen menu = new MenuScreen();
			menu.Scanlines = true;

			AddSubmenuEntry(menu, "新游戏", (title, callback) => CreateSlotMenu(title, callback, EntryType.NewGame, false));
			AddSubmenuEntry(menu, "继续", (title, callback) => CreateSlotMenu(title, callback, EntryType.ContinueGame, false));
			AddSubmenuEntry(menu, "合作", (title, callback) => CreateSlotMenu(title, callback, EntryType.NewGame, true));
			AddSubmenuEntry(menu, "历史", (title, callback) => CreateSlotMenu(title, callback, EntryType.GameHistory, false));
			AddEntry(menu, "街机", EntryType.Arcade);
			// The finale opens once a campaign or an arcade run has beaten its mothership.
			Profile profile = ScreenManager.instance.Profile;
			if (profile.CampaignComplete || profile.RoguemodeComplete)
				AddEntry(menu, "终局", EntryType.Finale);
			AddEntry(menu, "神器", EntryType.ViewArtifacts);
			AddSubmenuEntry(menu, "选项", CreateIngameOptionsMenu);
			if (ScreenManager.instance.GameConfig.DeveloperMode)
				AddSubmenuEntry(menu, "编辑器", CreateLevelsMenu);
			AddEntry(menu, "退出", EntryType.Exit).SelectOnExit = true;

			menu.CalculatePosition(false);
			return menu;
		}

		/// <summary>
		/// Developer mode: one entry per level (named by its Tag) that opens it in the editor, and
		/// one that rewrites every level file.
		/// </summary>
		private static MenuScreen CreateLevelsMenu(MenuEntry title, Action<MenuScreen> callback)
		{
			MenuScreen menu = NewSubmenu(title);
			foreach (string level in ScreenManager.instance.Levels)
			{
				AddEntry(menu, level, EntryType.EditLevel).Tag = level;
			}
			AddEntry(menu, "重写关卡文件", EntryType.LevelsOperation);
			return FinishSubmenu(menu, callback);
		}

		/// <summary>
		/// One entry per campaign slot: for a new game or a continue its CampaignSlotIndex, for the
		/// history its HistorySlotIndex.
		/// </summary>
		private static MenuScreen CreateSlotMenu(MenuEntry title, Action<MenuScreen> callback, EntryType type, bool coop)
		{
			MenuScreen menu = NewSubmenu(title);
			for (int slot = 0; slot < CampaignSlots; slot++)
			{
				MenuEntry entry = AddEntry(menu, "存档 " + (slot + 1), type);
				entry.IsCoop = coop;
				if (type == EntryType.GameHistory)
					entry.HistorySlotIndex = slot;
				else
					entry.CampaignSlotIndex = slot;
			}
			return FinishSubmenu(menu, callback);
		}

		/// <summary>
		/// Continue, map, stats, options, abandon the mission, save and quit.
		/// </summary>
		public static MenuScreen CreateIngameMenu()
		{
			MenuScreen menu = new MenuScreen();
			menu.IsPopup = true;
			menu.Scanlines = true;

			AddEntry(menu, "继续", EntryType.BackItem);
			AddEntry(menu, "地图", EntryType.Map);
			AddEntry(menu, "查看统计", EntryType.ViewStatsScreen);
			AddSubmenuEntry(menu, "选项", CreateIngameOptionsMenu);
			AddEntry(menu, "放弃任务", EntryType.AbandonMission);
			AddEntry(menu, "保存并退出", EntryType.ExitCampaign);

			menu.CalculatePosition(false);
			return menu;
		}

		/// <summary>
		/// Shown when the player dies on a demo enemy: try the level again or quit.
		/// </summary>
		public static MenuScreen CreateDeathMenu()
		{
			MenuScreen menu = new MenuScreen();
			menu.IsPopup = true;
			menu.Scanlines = true;

			AddEntry(menu, "重试", EntryType.RestartLevel);
			AddEntry(menu, "保存并退出", EntryType.ExitCampaign);

			menu.CalculatePosition(false);
			return menu;
		}

		/// <summary>
		/// The options: graphics, sound, controls, keybinds and game settings, each a submenu.
		/// </summary>
		public static MenuScreen CreateIngameOptionsMenu(MenuEntry title, Action<MenuScreen> callback)
		{
			MenuScreen menu = NewSubmenu(title);
			AddSubmenuEntry(menu, "图像", CreateGraphicsMenu);
			AddSubmenuEntry(menu, "声音", CreateSoundMenu);
			AddSubmenuEntry(menu, "控制", CreateControlsMenu);
			AddSubmenuEntry(menu, "按键", CreateKeySectionsMenu);
			AddSubmenuEntry(menu, "游戏", CreateGameSettingsMenu);
			return FinishSubmenu(menu, callback);
		}

		private static MenuScreen CreateSettingsMenu(MenuEntry title, Action<MenuScreen> callback, params EntryType[] settings)
		{
			MenuScreen menu = NewSubmenu(title);
			foreach (EntryType setting in settings)
			{
				AddEntry(menu, "", setting);
			}
			return FinishSubmenu(menu, callback);
		}

		private static MenuScreen CreateGraphicsMenu(MenuEntry title, Action<MenuScreen> callback)
		{
			return CreateSettingsMenu(title, callback, EntryType.Resolution, EntryType.FullScreen, EntryType.LowDetail, EntryType.FontSize);
		}

		private static MenuScreen CreateSoundMenu(MenuEntry title, Action<MenuScreen> callback)
		{
			return CreateSettingsMenu(title, callback, EntryType.MusicVolume, EntryType.EffectsVolume, EntryType.VoiceVolume);
		}

		private static MenuScreen CreateControlsMenu(MenuEntry title, Action<MenuScreen> callback)
		{
			return CreateSettingsMenu(title, callback, EntryType.GamepadMode, EntryType.AimWithMovement, EntryType.MouseSensitivity, EntryType.MouseSmooth,
				EntryType.Vibration, EntryType.Dualshock, EntryType.Cursor, EntryType.CursorColor);
		}

		private static MenuScreen CreateGameSettingsMenu(MenuEntry title, Action<MenuScreen> callback)
		{
			return CreateSettingsMenu(title, callback, EntryType.ShowWaypoints, EntryType.SendStats, EntryType.AccessAll);
		}

		/// <summary>
		/// One submenu per keybind section.
		/// </summary>
		private static MenuScreen CreateKeySectionsMenu(MenuEntry title, Action<MenuScreen> callback)
		{
			MenuScreen menu = NewSubmenu(title);
			AddSubmenuEntry(menu, "移动", CreateKeybindMenu).KeySection = KeySection.Movement;
			AddSubmenuEntry(menu, "武器", CreateKeybindMenu).KeySection = KeySection.Weapons;
			AddSubmenuEntry(menu, "道具", CreateKeybindMenu).KeySection = KeySection.Items;
			AddSubmenuEntry(menu, "其他", CreateKeybindMenu).KeySection = KeySection.Other;
			return FinishSubmenu(menu, callback);
		}

		/// <summary>
		/// An entry for each keybind of the opening entry's section.
		/// </summary>
		private static MenuScreen CreateKeybindMenu(MenuEntry title, Action<MenuScreen> callback)
		{
			MenuScreen menu = NewSubmenu(title);
			foreach (Keybind bind in ScreenManager.instance.GameConfig.KeyBinds)
			{
				if (bind.KeySection != title.KeySection)
					continue;

				MenuEntry entry = new MenuEntry(menu, bind);
				entry.SelectedColor = ScreenManager.instance.UiGreen;
				menu.AddMenuItem(entry);
			}
			return FinishSubmenu(menu, callback);
		}

		#endregion
	}
}
