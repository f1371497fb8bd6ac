using System.IO;
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// Shown when a campaign run ends. The campaign becomes its slot's history and its save is
	/// removed; the summary of the run is shown, and after it the main menu.
	/// </summary>
	public class EndGameScreen : GameScreen
	{
		private bool summaryShown;

		public EndGameScreen()
		{
			IsPopup = true;
		}

		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

			Campaign campaign = ScreenManager.CurrentCampaign;
			if (!summaryShown)
			{
				summaryShown = true;
				if (campaign.CampaignSlotIndex >= 0)
				{
					ScreenManager.WriteXml(ScreenManager.HistorySavePath(campaign.CampaignSlotIndex), campaign);
					File.Delete(ScreenManager.CampaignSavePath(campaign.CampaignSlotIndex));
				}
				ScreenManager.SaveProfile();

				if (campaign.ArcadeMode)
					Steamworks.Steam.Leaderboards.UpdateScore(SingleplayerSettings.Instance.LeaderboardRogueMode, campaign.WaveNumber, false);
				else
					Steamworks.Steam.Leaderboards.UpdateScore(SingleplayerSettings.Instance.LeaderboardEndBank, campaign.Money, false);

				ScreenManager.AddScreen(new GameHistoryScreen(campaign));
			}
			else if (GameHistoryScreen.Instance == null && !IsExiting)
			{
				ScreenManager.RemoveAllScreens();
				((Start)ScreenManager.Game).MainMenu();
			}
		}
	}
}
