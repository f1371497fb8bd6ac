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
		static readonly ScreenManager screenManager = MakeGame();

		static ScreenManager MakeGame()
		{
			System.Environment.SetEnvironmentVariable("SDL_VIDEODRIVER", "offscreen");
			Start game = new Start(new string[0]);
			((IGraphicsDeviceManager)game.Services.GetService(typeof(IGraphicsDeviceManager))).CreateDevice();
			game.ScreenManager.Fonts.VCR_28 = game.Content.Load<Microsoft.Xna.Framework.Graphics.SpriteFont>("Fonts\\VCR_28");
			return game.ScreenManager;
		}

		static ShipOption Option(string name, int tier)
		{
			return new ShipOption { OptionName = name, Tier = tier, Classes = { "Hulk" }, LevelNames = { "test" }, Bounty = 400, Mothership = name.Contains("Mothership") };
		}

		[Fact]
		public void WavesTakeTheShipOptionsOfTheirTierAndTheLastWaveOneMothership()
		{
			screenManager.SingleplayerSettings = SingleplayerSettings.Instance = new SingleplayerSettings { StartEnemies = 3, Tier2Start = 2, Tier3Start = 9 };
			Classes.ShipClasses["Hulk"] = new ShipClass { Name = "Hulk" };
			screenManager.ShipOptions.Clear();
			screenManager.ShipOptions.AddRange(new[] { Option("1\\Small Size", 1), Option("2\\Large", 2), Option("Mothership\\MothershipArcade", 3) });
			screenManager.CurrentCampaign = new Campaign { TotalWaves = 3, WaveNumber = 2 };

			CryptarkGame.GenerateWave(Vector2.Zero);
			screenManager.CurrentCampaign.WaveNumber = 3;
			CryptarkGame.GenerateWave(new Vector2(2000, 0));

			List<Wave> waves = screenManager.CurrentCampaign.Waves;
			Assert.Equal(3, waves[0].Enemies.Count);
			Assert.All(waves[0].Enemies, enemy => Assert.Equal("2\\Large", enemy.ShipOption.OptionName));
			EnemyOption mothership = Assert.Single(waves[1].Enemies);
			Assert.True(mothership.ShipOption.Mothership);
			Assert.Equal(1500, mothership.Money);
			Assert.Equal(new Vector2(2500, 0), mothership.MapPosition);
		}

		[Fact]
		public void ASavedCampaignContinuesAtItsWaveWithItsSuitAndArtifacts()
		{
			screenManager.Profile = new Profile();
			Classes.CharacterClasses["Players\\Gunhead"] = new CharacterClass { Classfile = "Players\\Gunhead" };
			Classes.ArtifactClasses["Story\\starchart"] = new ArtifactClass { File = "Story\\starchart" };
			var enemy = new EnemyOption { Seed = 5, ShipOption = new ShipOption(), ShipClass = new ShipClass(), Objectives = new List<AdditionalObjective> { new AdditionalObjective { Artifact = true, ArtifactClassName = "Story\\starchart" } } };
			screenManager.CurrentCampaign = new Campaign { CampaignSlotIndex = 7, WaveNumber = 4, Money = 321 };
			screenManager.CurrentCampaign.Waves.Add(new Wave(Vector2.One, new List<EnemyOption> { enemy }));
			screenManager.CurrentCampaign.ActivePlayerProperties.Add(new PlayerProperties { SelectedClassName = "Players\\Gunhead" });

			screenManager.SaveGame();
			Campaign loaded = screenManager.LoadCampaign(7);
			File.Delete(ScreenManager.CampaignSavePath(7));

			Assert.Equal(4, loaded.WaveNumber);
			Assert.Equal(321, loaded.Money);
			Assert.Same(Classes.CharacterClasses["Players\\Gunhead"], loaded.ActivePlayerProperties[0].SelectedClass);
			Assert.Same(Classes.ArtifactClasses["Story\\starchart"], loaded.Waves[0].Enemies[0].Objectives[0].ArtifactClass);
		}

		[Fact]
		public void UnlockingASuitAndASkinSpendsArtifactsAndSavesTheProfile()
		{
			screenManager.Profile = new Profile();
			screenManager.Profile.ArtifactSave.UnlockedArtifacts.AddRange(new[] { "a", "b", "c" });

			screenManager.UnlockCharacter(new CharacterClass { PlayerType = PlayerType.Enforcer, ArtifactCost = 2 });
			screenManager.UnlockCharacterSkin("suit_enforcer_02");

			ArtifactSave saved = ProjectMercury.Util.DeserializeObject<Profile>("Profile.xml").ArtifactSave;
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
			screenManager.SingleplayerSettings = SingleplayerSettings.Instance = new SingleplayerSettings();
			new Dialogs(screenManager);
			Engine.instance = new CryptarkGame("test") { LoadoutConfirmedTime = 50 };
			screenManager.LastEnemyOption = new EnemyOption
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
		}
	}
}
