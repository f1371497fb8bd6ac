using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

// The tests share one graphics device and the static ScreenManager.instance.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Medusa.Tests
{
	public class StartupTests
	{
		static Start game;
		static readonly System.Collections.Generic.List<Start> kept = new System.Collections.Generic.List<Start>();
		static Start Kept(Start start)
		{
			kept.Add(start);
			return start;
		}
		static readonly GameTime frame = new GameTime(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1 / 60.0));

		/// <summary>
		/// The game as Start makes it, with a device and the content loaded as on its loading
		/// thread, and no cursor move left from a test's input update (a menu selects the row
		/// under a moved cursor).
		/// </summary>
		internal static ScreenManager Loaded()
		{
			if (game == null)
			{
				game = new Start(new[] { "-window" });
				((IGraphicsDeviceManager)game.Services.GetService(typeof(IGraphicsDeviceManager))).CreateDevice();
				game.ScreenManager.Initialize();
				game.ScreenManager.LoadGameContent();
			}
			ScreenManager.instance = game.ScreenManager;
			InputHelper.instance = game.ScreenManager._input;
			typeof(InputHelper).GetField("_cursorMoved", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(game.ScreenManager._input, false);
			return game.ScreenManager;
		}

		/// <summary>
		/// The level opened as -map opens it (no enemy chosen) in the campaign given, played by one
		/// player of the suit given (else the default one), after its first frame (adding the screen
		/// loads its content and the level).
		/// </summary>
		internal static CryptarkGame OpenLevel(string level, Campaign campaign, string suit = null)
		{
			ScreenManager sm = Loaded();
			sm.PreloadInGameContent();
			sm.CurrentCampaign = campaign;
			sm.LastEnemyOption = null;
			var player = new PlayerProperties();
			sm.SelectPlayerClass(Classes.CharacterClasses[suit ?? player.SelectedClassName], player, null);
			campaign.ActivePlayerProperties.Add(player);
			var game = new CryptarkGame(level);
			sm.AddScreen(game);
			Frame(game, new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0)));
			return game;
		}

		/// <summary>
		/// One frame of the level and the physics step it hands on, which the game takes while the
		/// frame is drawn: what a test does to the world before the next frame must not run during
		/// that step.
		/// </summary>
		internal static void Frame(Engine game, GameTime time)
		{
			game.Update(time, false, false);
			Func<string, object> field = name => typeof(Engine).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);
			object simLock = field("physicsSimLock");
			lock (simLock)
				while (field("physicsThread") != null && !(bool)field("PhysicsStepDone") && game.PhysicsException == null)
					Monitor.Wait(simLock);
		}

		/// <summary>
		/// Gives the screen a frame in which the key has just gone down, updated before and after
		/// as the ScreenManager does from frame to frame.
		/// </summary>
		internal static void Press(GameScreen screen, Keys key)
		{
			InputHelper input = screen.ScreenManager._input;
			typeof(InputHelper).GetField("_lastKeyboardState", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(input, new KeyboardState());
			HoldKeys(key);
			screen.Update(frame, false, false);
			screen.HandleInput(input, frame);
			screen.Update(frame, false, false);
		}

		/// <summary>
		/// The keys the input reads as held down until the next call.
		/// </summary>
		internal static void HoldKeys(params Keys[] keys)
		{
			typeof(InputHelper).GetField("_currentKeyboardState", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(InputHelper.instance, new KeyboardState(keys));
		}

		static GameScreen Top(ScreenManager manager)
		{
			return manager._screens[manager._screens.Count - 1];
		}

		/// <summary>
		/// Runs the body with the config beside the binary put back afterwards.
		/// </summary>
		static void KeepingConfig(Action body)
		{
			string saved = File.Exists(ScreenManager.ConfigPath) ? File.ReadAllText(ScreenManager.ConfigPath) : null;
			try
			{
				body();
			}
			finally
			{
				if (saved == null)
					File.Delete(ScreenManager.ConfigPath);
				else
					File.WriteAllText(ScreenManager.ConfigPath, saved);
			}
		}

		[Fact]
		public void AConfigWithoutKeybindsGetsTheDefaultsAndWhatIsSavedIsReadBackAtTheNextStart()
		{
			KeepingConfig(() =>
			{
				File.WriteAllText(ScreenManager.ConfigPath, "<GameConfig><Width>1280</Width><Height>720</Height></GameConfig>");
				// The games are kept and not disposed: disposing or finalizing one closes the
				// display the other tests draw on.
				ScreenManager first = Kept(new Start(new string[0])).ScreenManager;
				foreach (Keybind bind in ScreenManager.DefaultKeyBinds)
					Assert.True(first.KeysBinds.ContainsKey(bind.Name), bind.Name);
				Assert.Equal(1280, first.GameConfig.Width);

				first.GameConfig.MusicVolume = 40;
				first.KeysBinds["攻击3"].Key = Keys.G;
				first.SaveConfig();

				ScreenManager second = Kept(new Start(new[] { "-dev" })).ScreenManager;
				Assert.Equal(40, second.GameConfig.MusicVolume);
				Assert.Equal(Keys.G, second.KeysBinds["攻击3"].Key);
				Assert.Same(second.GameConfig.KeyBinds.Find(b => b.Name == "攻击3"), second.KeysBinds["攻击3"]);
				Assert.True(second.GameConfig.DeveloperMode);
			});
		}

		[Fact]
		public void TheLoadedContentLetsTheLogoOpenTheMainMenu()
		{
			ScreenManager manager = Loaded();
			Assert.True(manager.GameContentLoaded);
			Assert.Same(manager.SingleplayerSettings, typeof(SingleplayerSettings).GetField("Instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
			Assert.NotNull(manager.SingleplayerSettings.EnemySelectLights);
			Assert.Equal(5, manager.Cursors.Count);

			manager.AddScreen(new LogoScreen(TimeSpan.Zero));
			manager.Update(frame);
			manager.Draw(frame);

			MenuScreen menu = Assert.IsType<MenuScreen>(Top(manager));
			Assert.Equal("新游戏", menu._menuEntries[0].Text);
			Assert.Equal(EntryType.Exit, menu._menuEntries[menu._menuEntries.Count - 1].Type);
			manager.RemoveAllScreens();
		}

		[Fact]
		public void ArrowKeysAndEnterMoveThroughTheMenusAndAKeybindIsCapturedAndSaved()
		{
			ScreenManager manager = Loaded();
			KeepingConfig(() =>
			{
				MenuScreen main = MenuScreen.CreateMainMenu();
				manager.AddScreen(main);

				Press(main, Keys.Up);
				Assert.True(main._menuEntries[7].IsSelected);
				Press(main, Keys.Down);
				Press(main, Keys.Down);
				Assert.True(main._menuEntries[1].IsSelected);
				Press(main, Keys.Escape);
				Assert.True(main._menuEntries[7].IsSelected);

				Press(main, Keys.Up);
				Press(main, Keys.Enter);
				MenuScreen options = Assert.IsType<MenuScreen>(Top(manager));
				Assert.Equal("选项", options.Title.Text);
				manager.Draw(frame);

				Press(options, Keys.Down);
				Press(options, Keys.Down);
				Press(options, Keys.Down);
				Press(options, Keys.Enter);
				MenuScreen sections = (MenuScreen)Top(manager);
				Press(sections, Keys.Down);
				Press(sections, Keys.Enter);
				MenuScreen weapons = (MenuScreen)Top(manager);
				Press(weapons, Keys.Down);
				Press(weapons, Keys.Down);
				Press(weapons, Keys.Enter);
				Assert.True(weapons._menuEntries[2].SettingKey);
				Press(weapons, Keys.H);

				Assert.Equal(Keys.H, manager.KeysBinds["攻击3"].Key);
				Assert.Contains("<Key>H</Key>", File.ReadAllText(ScreenManager.ConfigPath));

				Press(weapons, Keys.Escape);
				Assert.True(weapons.IsExiting);
				manager.KeysBinds["攻击3"].Key = Keys.Q;
				manager.RemoveAllScreens();
			});
		}

		[Fact]
		public void AMessageBoxHandsItsObjectToTheAnswerChosenAndCloses()
		{
			ScreenManager manager = Loaded();
			object argument = new object(), accepted = null, cancelled = null;

			MessageBoxScreen question = new MessageBoxScreen("?", "", o => accepted = o, o => cancelled = o, argument);
			manager.AddScreen(question);
			manager.Draw(frame);
			Press(question, Keys.Escape);
			Assert.Same(argument, cancelled);
			Assert.Null(accepted);
			Assert.True(question.IsExiting);

			MessageBoxScreen notice = new MessageBoxScreen("!", false);
			manager.AddScreen(notice);
			Press(notice, Keys.Enter);
			Assert.True(notice.IsExiting);
			manager.RemoveAllScreens();
		}

		[Fact]
		public void ABloomFlashHoldsWhileSettingsLerpIsZeroAndEasesBackOtherwise()
		{
			ScreenEffects effects = Loaded().ScreenEffects;
			Bloom bloom = effects.Bloom;

			bloom.Settings.BloomIntensity = 2;
			bloom.SettingsLerp = 0;
			effects.BeginDraw();
			effects.EndDraw();
			Assert.Equal(2, bloom.Settings.BloomIntensity);

			bloom.SettingsLerp = 0.5f;
			effects.BeginDraw();
			effects.EndDraw();
			Assert.Equal(1, bloom.Settings.BloomIntensity, 3);
			bloom.SettingsLerp = 0.1f;
		}

		[Fact]
		public void ACrashLeavesOnlyItsNoticeAndWritesTheLog()
		{
			ScreenManager manager = Loaded();
			manager.AddScreen(MenuScreen.CreateMainMenu());

			try
			{
				throw new InvalidOperationException("test crash");
			}
			catch (Exception e)
			{
				Start.Crash(manager, "Update", e);
			}

			Assert.IsType<MessageBoxScreen>(Assert.Single(manager._screens));
			Assert.Contains("test crash", File.ReadAllText(IngameConsole.LogPath));
			manager.RemoveAllScreens();
			manager.MainMenuWhenEmpty = false;
		}

		[Fact]
		public void AMapLevelThatFailsToLoadIsTriedOnceAndTheMainMenuOpensOnceItsNoticeIsClosed()
		{
			ScreenManager manager = Loaded();
			typeof(Start).GetField("FirstMenu", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
			manager.ExecArgs = new[] { "-map", "missing" };
			manager.Levels.Add("missing");
			try
			{
				// The logo opens the main menu, whose -map level throws; the game reports it.
				try
				{
					game.MainMenu();
				}
				catch (Exception e)
				{
					Start.Crash(manager, "Update", e);
				}
				manager.RemoveAllScreens();
				manager.Update(frame);

				Assert.IsType<MenuScreen>(Assert.Single(manager._screens));
			}
			finally
			{
				manager.ExecArgs = new[] { "-window" };
				manager.Levels.Remove("missing");
				manager.RemoveAllScreens();
				manager.CurrentCampaign = null;
			}
		}

		[Fact]
		public void TheClassRegistryReadsAClassFileUnderItsKeyOnceAndSkipsAMissingOne()
		{
			Loaded();
			string folder = Path.Combine("Content", "Classes", "Tests");
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "probe.xml"), "<GameObjectClass><Displayname>Probe</Displayname></GameObjectClass>");
			try
			{
				Classes classes = new Classes();
				classes.TryLoadGameObjectClassFile("Tests\\probe");
				classes.TryLoadGameObjectClassFile("Tests\\missing");

				GameObjectClass probe = Classes.GameObjectClasses["Tests\\probe"];
				Assert.Equal("Probe", probe.Displayname);
				Assert.Equal("Tests\\probe", probe.Classfile);
				Assert.False(Classes.GameObjectClasses.ContainsKey("Tests\\missing"));

				classes.TryLoadGameObjectClassFile("Tests\\probe");
				Assert.Same(probe, Classes.GameObjectClasses["Tests\\probe"]);
			}
			finally
			{
				Directory.Delete(folder, true);
				Classes.GameObjectClasses.Remove("Tests\\probe");
			}
		}
	}
}
