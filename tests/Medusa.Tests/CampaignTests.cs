using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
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
				.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0)), false, false);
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
			Classes.CharacterClasses["Players\\Tester"] = new CharacterClass { Classfile = "Players\\Tester" };
			var enemy = new EnemyOption { Seed = 5, ShipOption = new ShipOption(), ShipClass = new ShipClass(), Objectives = new List<AdditionalObjective> { new AdditionalObjective { Artifact = true, ArtifactClassName = "Story\\starchart" } } };
			screenManager.CurrentCampaign = new Campaign { CampaignSlotIndex = 7, WaveNumber = 4, Money = 321 };
			screenManager.CurrentCampaign.Waves.Add(new Wave(Vector2.One, new List<EnemyOption> { enemy }));
			screenManager.CurrentCampaign.ActivePlayerProperties.Add(new PlayerProperties { SelectedClassName = "Players\\Tester" });

			screenManager.SaveGame();
			Campaign loaded = screenManager.LoadCampaign(7);
			File.Delete(ScreenManager.CampaignSavePath(7));
			// A level the other tests load would take this campaign's player.
			screenManager.CurrentCampaign = null;

			Assert.Equal(4, loaded.WaveNumber);
			Assert.Equal(321, loaded.Money);
			Assert.Same(Classes.CharacterClasses["Players\\Tester"], loaded.ActivePlayerProperties[0].SelectedClass);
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

		/// <summary>
		/// The enemy's level as the star map starts it, played with the default suit, after its
		/// first frame.
		/// </summary>
		internal static CryptarkGame Play(EnemyOption enemy)
		{
			ScreenManager sm = screenManager;
			var player = new PlayerProperties();
			sm.SelectPlayerClass(Classes.CharacterClasses[player.SelectedClassName], player, null);
			sm.CurrentCampaign.ActivePlayerProperties.Add(player);
			sm.LastEnemyOption = enemy;
			var game = new CryptarkGame(enemy.Levelname);
			sm.AddScreen(game);
			game.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0)), false, false);
			return game;
		}

		[Fact]
		public void DestroyingTheLastCoreEndsTheLevelWon()
		{
			ScreenManager sm = screenManager;
			sm.PreloadInGameContent();
			// The first wave's first enemy, played with the default suit as the star map starts it.
			sm.CurrentCampaign = new Campaign { TotalWaves = 7 };
			sm.LastEnemyOption = null;
			CryptarkGame.GenerateWave(Vector2.Zero);
			EnemyOption enemy = sm.CurrentCampaign.Waves[0].Enemies[0];
			CryptarkGame game = Play(enemy);
			GameTime frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));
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
				game.Update(frame, false, false);
			}
			bool ended = game.EndedGame;
			// The level closes once the last core has been down for seven seconds and its
			// transmission is over.
			game.EndedGameTime -= 8;
			sm.DialogEvents.Clear();
			game.Update(frame, false, false);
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
	}
}
