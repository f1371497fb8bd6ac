using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// Screen that plays a video. MonoGame DesktopGL has no video playback, so the screen ends on
	/// its first update without loading the video, and the game goes back to the main menu.
	/// </summary>
	public class PlayVideo : GameScreen
	{
		public static PlayVideo Instance;

		private readonly string videoName;

		public PlayVideo(string videoName, bool loop)
		{
			this.videoName = videoName;
			Instance = this;
		}

		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

			if (!IsExiting)
			{
				ExitScreen();
				((Start)ScreenManager.Game).MainMenu();
			}
		}

		public override void UnloadContent()
		{
			if (Instance == this)
				Instance = null;
		}
	}
}
