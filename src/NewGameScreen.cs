using System;
using System.Collections.Generic;
using Medusa.Physics.Common;
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// Starts a new campaign from the campaign definition: in the slot the properties name, or,
	/// for an arcade run or the finale (an arcade run of its one ship), in none. On its first
	/// update it hands over to the star map with the intro and the suit select. A campaign (not
	/// an arcade run) gives the tutorial as the config and profile say.
	/// </summary>
	public class NewGameScreen : GameScreen
	{
		private readonly NewGameProperties properties;
		private readonly bool arcadeMode;
		private readonly bool finale;

		public NewGameScreen(NewGameProperties properties, bool arcadeMode = false, bool finale = false)
		{
			this.properties = properties;
			this.arcadeMode = arcadeMode || finale;
			this.finale = finale;
		}

		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
			if (IsExiting)
				return;

			Campaign campaign = SerializeHelper.CloneObject(ScreenManager.Campaigns[0]);
			campaign.ArcadeMode = arcadeMode;
			campaign.Finale = finale;
			// A campaign gives the tutorial until the profile has completed it, unless the config
			// turns it off; ForcedTutorial gives it every time.
			campaign.GiveTutorial = !arcadeMode && (ScreenManager.GameConfig.ForcedTutorial || (!ScreenManager.GameConfig.NoTutorial && !ScreenManager.Profile.TutorialCompleted));
			campaign.CampaignSlotIndex = arcadeMode ? -1 : properties.CampaignSlotIndex;
			// Arcade waves count from 1 (see Campaign.GetTotalWaves).
			campaign.WaveNumber = arcadeMode ? 1 : 0;
			campaign.Seed = Environment.TickCount;
			campaign.Money = ScreenManager.SingleplayerSettings.StartMoney;
			campaign.Date = DateTime.UtcNow.ToFileTimeUtc();
			campaign.Coop = properties.NumPlayers > 1;
			campaign.BankGraphData.Add(new GraphData(0, campaign.Money));
			campaign.WaveGraphData.Add(new GraphData(0, campaign.WaveNumber));

			ScreenManager.CurrentCampaign = campaign;
			ScreenManager.LastEnemyOption = null;
			for (int i = 0; i < properties.NumPlayers; i++)
			{
				PlayerProperties player = new PlayerProperties { PlayerSlot = i };
				ScreenManager.SelectPlayerClass(Classes.CharacterClasses["Players\\Gunhead"], player, null);
				campaign.ActivePlayerProperties.Add(player);
			}

			CryptarkGame.GenerateWave(Vector2.Zero);
			// A demo (the settings hold a demo enemy) plays its enemy, the tutorial one while the
			// tutorial is due, as the campaign's first wave.
			EnemyOption demo = campaign.GiveTutorial ? ScreenManager.SingleplayerSettings.DemoEnemyTutorial : ScreenManager.SingleplayerSettings.DemoEnemy;
			if (demo != null && !arcadeMode)
			{
				campaign.Waves[0].Enemies = new List<EnemyOption> { SerializeHelper.CloneObject(demo) };
				campaign.Waves[0].Enemies[0].DemoEnemy = true;
			}
			ScreenManager.SaveGame();

			ExitScreen();
			ScreenManager.AddScreen(new EnemySelect(ScreenManager, true, true));
		}
	}
}
