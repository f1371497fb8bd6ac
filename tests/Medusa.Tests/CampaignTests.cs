using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Medusa.Tests
{
	public class CampaignTests
	{
		static ScreenManager screenManager { get { return StartupTests.Loaded(); } }

		[Fact]
		public void WavesTakeTheShipOptionsOfTheirTierAndTheLastWaveOneMothership()
		{
			// The shipped settings: three enemies a wave, tier 2 from wave 3.
			screenManager.CurrentCampaign = new Campaign { TotalWaves = 7, WaveNumber = 3 };
			screenManager.LastEnemyOption = null;

			CryptarkGame.GenerateWave(Vector2.Zero);
			screenManager.CurrentCampaign.WaveNumber = 7;
			CryptarkGame.GenerateWave(new Vector2(2000, 0));

			List<Wave> waves = screenManager.CurrentCampaign.Waves;
			Assert.Equal(3, waves[0].Enemies.Count);
			Assert.All(waves[0].Enemies, enemy => Assert.Equal(2, enemy.ShipOption.Tier));
			Assert.All(waves[0].Enemies, enemy => Assert.Contains("core_2", enemy.IncludedSystems));
			EnemyOption mothership = Assert.Single(waves[1].Enemies);
			Assert.True(mothership.ShipOption.Mothership);
			Assert.Equal(1500, mothership.Money);
			Assert.Equal(new Vector2(2500, 0), mothership.MapPosition);
			screenManager.CurrentCampaign = null;
		}

		/// <summary>
		/// A new game in slot 7, as the main menu starts one, with the profile given.
		/// </summary>
		static Campaign NewCampaign(Profile profile)
		{
			screenManager.Profile = profile;
			new NewGameScreen(new NewGameProperties { CampaignSlotIndex = 7, NumPlayers = 1 }) { ScreenManager = screenManager }
				.Update(frame, false, false);
			screenManager.RemoveAllScreens();
			File.Delete(ScreenManager.CampaignSavePath(7));
			return screenManager.CurrentCampaign;
		}

		[Fact]
		public void ANewCampaignGivesTheTutorialShipUntilTheProfileHasCompletedTheTutorial()
		{
			// The classes the main menu's preload registers.
			screenManager.PreloadInGameContent();
			Profile profile = screenManager.Profile;
			Campaign first = NewCampaign(new Profile());
			Campaign later = NewCampaign(new Profile { TutorialCompleted = true });
			screenManager.Profile = profile;
			screenManager.SaveProfile();
			screenManager.CurrentCampaign = null;

			Assert.True(first.GiveTutorial);
			Assert.True(Assert.Single(first.Waves[0].Enemies).ShipOption.Tutorial);
			Assert.False(later.GiveTutorial);
			Assert.All(later.Waves[0].Enemies, enemy => Assert.False(enemy.ShipOption.Tutorial));
		}

		[Fact]
		public void ASavedCampaignContinuesAtItsWaveWithItsSuitAndArtifacts()
		{
			var tester = new CharacterClass { Classfile = "Players\\Tester" };
			Classes.CharacterClasses["Players\\Tester"] = tester;
			var enemy = new EnemyOption { Seed = 5, ShipOption = new ShipOption(), ShipClass = new ShipClass(), Objectives = new List<AdditionalObjective> { new AdditionalObjective { Artifact = true, ArtifactClassName = "Story\\starchart" } } };
			screenManager.CurrentCampaign = new Campaign { CampaignSlotIndex = 7, WaveNumber = 4, Money = 321 };
			screenManager.CurrentCampaign.Waves.Add(new Wave(Vector2.One, new List<EnemyOption> { enemy }));
			screenManager.CurrentCampaign.ActivePlayerProperties.Add(new PlayerProperties { SelectedClassName = "Players\\Tester" });

			screenManager.SaveGame();
			Campaign loaded = screenManager.LoadCampaign(7);
			File.Delete(ScreenManager.CampaignSavePath(7));
			// A level the other tests load would take this campaign's player.
			screenManager.CurrentCampaign = null;
			Classes.CharacterClasses.Remove("Players\\Tester");

			Assert.Equal(4, loaded.WaveNumber);
			Assert.Equal(321, loaded.Money);
			Assert.Same(tester, loaded.ActivePlayerProperties[0].SelectedClass);
			Assert.Same(Classes.ArtifactClasses["Story\\starchart"], loaded.Waves[0].Enemies[0].Objectives[0].ArtifactClass);
		}

		[Fact]
		public void UnlockingASuitAndASkinSpendsArtifactsAndSavesTheProfile()
		{
			Profile profile = screenManager.Profile;
			screenManager.Profile = new Profile();
			screenManager.Profile.ArtifactSave.UnlockedArtifacts.AddRange(new[] { "a", "b", "c" });

			screenManager.UnlockCharacter(new CharacterClass { PlayerType = PlayerType.Enforcer, ArtifactCost = 2 });
			screenManager.UnlockCharacterSkin("suit_enforcer_02");

			ArtifactSave saved = ProjectMercury.Util.DeserializeObject<Profile>(ScreenManager.ProfilePath).ArtifactSave;
			screenManager.Profile = profile;
			screenManager.SaveProfile();
			Assert.Equal(0, saved.CurrentArtifactCount);
			Assert.Contains(PlayerType.Enforcer, saved.UnlockedCharacters);
			Assert.Contains("suit_enforcer_02", saved.UnlockedSkins);
		}

		[Fact]
		public void InCoopPlayerTwoTakesAnotherSkinOfTheLeadsSuitAndPlaysOnTheSecondPad()
		{
			ScreenManager sm = screenManager;
			sm.PreloadInGameContent();
			Profile profile = sm.Profile;
			// Every suit unlocked, with the skins a new profile starts with.
			var coopProfile = new Profile { TutorialCompleted = true };
			coopProfile.ArtifactSave.UnlockedCharacters.AddRange(new[] { PlayerType.Gunhead, PlayerType.Enforcer, PlayerType.Spy, PlayerType.Slowmo });
			coopProfile.ArtifactSave.UnlockedSkins.AddRange(coopProfile.ArtifactSave.DefaultUnlockedSkins);
			sm.Profile = coopProfile;
			GameTime frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));
			new NewGameScreen(new NewGameProperties { CampaignSlotIndex = 7, NumPlayers = 2 }) { ScreenManager = sm }.Update(frame, false, false);
			sm.RemoveAllScreens();
			File.Delete(ScreenManager.CampaignSavePath(7));
			Campaign campaign = sm.CurrentCampaign;
			PlayerProperties lead = campaign.ActivePlayerProperties[0], second = campaign.ActivePlayerProperties[1];
			InputHelper input = sm._input;
			FieldInfo last = typeof(InputHelper).GetField("_lastKeyboardState", BindingFlags.NonPublic | BindingFlags.Instance);
			FieldInfo current = typeof(InputHelper).GetField("_currentKeyboardState", BindingFlags.NonPublic | BindingFlags.Instance);

			// Whichever shipped suit the lead wears in its first skin, player 2's suit select
			// offers that suit in another skin, and Enter takes it.
			var skins = new List<string>();
			foreach (string suit in sm.SingleplayerSettings.PlayerClasses)
			{
				CharacterClass suitClass = Classes.CharacterClasses["Players\\" + suit];
				sm.SelectPlayerClass(suitClass, lead, suitClass.SkinAtlases[0].Atlas);
				var select = new CharacterSelect(second, true) { Visible = true, OnFinished = delegate { } };
				select.Update(frame);
				last.SetValue(input, new KeyboardState());
				current.SetValue(input, new KeyboardState(Keys.Enter));
				select.HandleInput(input);
				select.Unload();
				Assert.True(select.DoneSelecting);
				Assert.Same(suitClass, second.SelectedClass);
				skins.Add(second.SelectedSkinName);
			}
			// A suit with only the skin the lead wears gives player 2 that skin.
			CharacterClass gunhead = Classes.CharacterClasses["Players\\Gunhead"];
			List<SkinAtlas> gunheadSkins = gunhead.SkinAtlases;
			gunhead.SkinAtlases = gunheadSkins.GetRange(0, 1);
			try
			{
				sm.SelectPlayerClass(gunhead, lead, gunheadSkins[0].Atlas);
				var oneSkinSelect = new CharacterSelect(second, true) { Visible = true, OnFinished = delegate { } };
				oneSkinSelect.Update(frame);
				oneSkinSelect.HandleInput(input);
				oneSkinSelect.Unload();
				skins.Add(second.SelectedSkinName);
			}
			finally
			{
				gunhead.SkinAtlases = gunheadSkins;
			}
			current.SetValue(input, new KeyboardState());

			// In the level player 2 joins the lead with the gun player 2 bought, and steers with the
			// second pad's left stick.
			second.Weapon1 = "Weapons\\shotgun";
			sm.LastEnemyOption = campaign.Waves[0].Enemies[0];
			var game = new CryptarkGame(sm.LastEnemyOption.Levelname);
			sm.AddScreen(game);
			for (int i = 0; i < 120; i++)
				StartupTests.Frame(game, frame);
			Character leader = game.Players[0], partner = game.Players[1];
			string leaderGun = leader.Inventory.Items[InventorySlot.WEAPON_1].GameObjectClass.Classfile;
			string partnerGun = partner.Inventory.Items[InventorySlot.WEAPON_1].GameObjectClass.Classfile;
			Vector2 leaderStart = leader.Position, partnerStart = partner.Position;
			input.CurrentGamePadStates[1] = new GamePadState(new Vector2(1, 0), Vector2.Zero, 0, 0, new Buttons[0]);
			for (int i = 0; i < 30; i++)
			{
				game.HandleInput(input, frame);
				StartupTests.Frame(game, frame);
			}
			input.CurrentGamePadStates[1] = new GamePadState();
			sm.RemoveAllScreens();
			File.Delete(ScreenManager.CampaignSavePath(7));
			sm.CurrentCampaign = null;
			sm.LastEnemyOption = null;
			Engine.instance = null;
			CryptarkGame.instance_crypt = null;
			sm.DialogEvents.Clear();
			sm.Profile = profile;
			sm.SaveProfile();

			Assert.Equal(new[] { "gunhead_04", "suit_enforcer_03", "suit_spy_03", "suit_boxy_04", "gunhead" }, skins);
			Assert.Equal(lead.Weapon1, leaderGun);
			Assert.Equal("Weapons\\shotgun", partnerGun);
			Assert.Equal(1, partner.CharPlayer.GamepadPlayer);
			Assert.True(partner.Position.X - partnerStart.X > 1);
			Assert.Equal(leaderStart, leader.Position);
		}
	
		/// <summary>
		/// The debrief the star map opens after a level, made as EnemySelect.LoadContent makes it.
		/// </summary>
		static void Debrief(bool victory)
		{
			var enemySelect = (EnemySelect)RuntimeHelpers.GetUninitializedObject(typeof(EnemySelect));
			enemySelect.ScreenManager = screenManager;
			enemySelect.LastLevelVictory = victory;
			typeof(EnemySelect).GetMethod("StartDebrief", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(enemySelect, null);
		}

		[Fact]
		public void ADebriefPaysRewardTimeAndObjectiveBonusesIntoTheBankAndALossCostsThePilotsRecovery()
		{
			ScreenManager sm = screenManager;
			Engine.instance = new CryptarkGame("test") { LoadoutConfirmedTime = 50 };
			sm.LastEnemyOption = new EnemyOption
			{
				Money = 300, GoalTime = 100, ShipOption = new ShipOption { Bounty = 400 }, ShipClass = new ShipClass(),
				Objectives = new List<AdditionalObjective> { new AdditionalObjective { NoStations = true, Money = 40, Complete = true } },
			};
			screenManager.CurrentCampaign = new Campaign { Money = 500 };

			Debrief(true);
			// 300 reward, half of it again for half the goal time left, 40 for the objective and
			// a quarter of the bounty for all objectives.
			Assert.Equal(500 + 300 + 150 + 40 + 100, screenManager.CurrentCampaign.Money);
			Assert.Equal(590, screenManager.CurrentCampaign.TotalRevenue);

			Debrief(false);
			Assert.Equal(1090 - 100, screenManager.CurrentCampaign.Money);

			// The game the other tests load is left without this campaign, level and transmissions.
			sm.CurrentCampaign = null;
			sm.LastEnemyOption = null;
			Engine.instance = null;
			CryptarkGame.instance_crypt = null;
			sm.DialogEvents.Clear();
		}

		static readonly GameTime frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));

		/// <summary>
		/// A first wave of a campaign of seven, without the tutorial.
		/// </summary>
		static EnemyOption FirstWaveEnemy()
		{
			screenManager.PreloadInGameContent();
			screenManager.CurrentCampaign = new Campaign { TotalWaves = 7 };
			screenManager.LastEnemyOption = null;
			CryptarkGame.GenerateWave(Vector2.Zero);
			return screenManager.CurrentCampaign.Waves[0].Enemies[0];
		}

		/// <summary>
		/// The enemy's level as the star map starts it (AddScreen loads it), after its first frame.
		/// </summary>
		static CryptarkGame Play(EnemyOption enemy)
		{
			screenManager.LastEnemyOption = enemy;
			var game = new CryptarkGame(enemy.Levelname);
			screenManager.AddScreen(game);
			StartupTests.Frame(game, frame);
			return game;
		}

		/// <summary>
		/// The enemy's level played with the default suit.
		/// </summary>
		internal static CryptarkGame StartLevel(EnemyOption enemy)
		{
			var player = new PlayerProperties();
			screenManager.SelectPlayerClass(Classes.CharacterClasses[player.SelectedClassName], player, null);
			screenManager.CurrentCampaign.ActivePlayerProperties.Add(player);
			return Play(enemy);
		}

		[Fact]
		public void DestroyingTheLastCoreEndsTheLevelWon()
		{
			ScreenManager sm = screenManager;
			// The first wave's first enemy, played with the default suit.
			EnemyOption enemy = FirstWaveEnemy();
			CryptarkGame game = StartLevel(enemy);
			double unpaidClock = game.LoadoutConfirmedTime;
			// The player has left the ship: the loadout is paid and the mission's clock runs.
			game.LoadoutPaid = true;

			// The core's parts are shot in the order it allows, a part at a time (a shield system
			// guarding it first).
			GameObject core = Assert.Single(Nemesis.instance.Cores);
			for (int i = 0; i < 200 && !game.EndedGame; i++)
			{
				GameObject part = core.Children.Find(child => !child.ImmuneToProjectiles && child.Health > 0);
				foreach (GameObject shield in Nemesis.instance.Shields)
					part = part ?? shield.Children.Find(child => child.Class.SystemHealthProxy && child.Health > 0);
				if (part != null)
					OFunc.ObjectDamage(part, 100, part.Position, Vector2.UnitX);
				StartupTests.Frame(game, frame);
			}
			bool ended = game.EndedGame;
			// The level closes once the last core has been down for seven seconds and its
			// transmission is over.
			game.EndedGameTime -= 8;
			sm.DialogEvents.Clear();
			StartupTests.Frame(game, frame);
			Campaign campaign = sm.CurrentCampaign;
			sm.RemoveAllScreens();
			sm.CurrentCampaign = null;
			sm.LastEnemyOption = null;

			Assert.Equal(0, unpaidClock);
			Assert.InRange(game.LoadoutConfirmedTime, 0.05, 1);
			Assert.True(ended);
			Assert.True(enemy.Destroyed);
			Assert.Contains(0, campaign.WaveVictories);
		}

		[Fact]
		public void ANewGamePlaysTheSettingsDemoEnemyWhereADeathOpensTheDeathMenuWhoseRetryLoadsItAgain()
		{
			ScreenManager sm = screenManager;
			// The demo enemy as a campaign save holds one.
			sm.SingleplayerSettings.DemoEnemy = FirstWaveEnemy();
			Profile profile = sm.Profile;
			Campaign campaign = NewCampaign(new Profile { TutorialCompleted = true });
			sm.Profile = profile;
			sm.SaveProfile();
			sm.SingleplayerSettings.DemoEnemy = null;
			EnemyOption demo = Assert.Single(campaign.Waves[0].Enemies);

			CryptarkGame game = Play(demo);
			// Out of the player's ship (the loadout paid) a hit takes the whole hull; the player
			// dies in the next frame, and the death menu waits four seconds.
			game.LoadoutPaid = true;
			CFunc.Hurt(game.Player, null, game.Player.Position, 1000, Vector2.UnitX);
			StartupTests.Frame(game, frame);
			game.TimeToShowDeathMenu -= 5;
			StartupTests.Frame(game, frame);
			MenuScreen menu = Assert.IsType<MenuScreen>(sm._screens[sm._screens.Count - 1]);
			StartupTests.Press(menu, Microsoft.Xna.Framework.Input.Keys.Enter);
			GameScreen top = sm._screens[sm._screens.Count - 1];
			EnemyOption loading = sm.LastEnemyOption;
			sm.RemoveAllScreens();
			File.Delete(ScreenManager.CampaignSavePath(7));
			sm.CurrentCampaign = null;
			sm.LastEnemyOption = null;

			Assert.True(demo.DemoEnemy);
			Assert.Equal(EntryType.RestartLevel, menu._menuEntries[0].Type);
			Assert.IsType<LoadingScreen>(top);
			Assert.Same(demo, loading);
		}
	}
}
