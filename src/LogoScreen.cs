using System;
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// Shown while the game content loads. Once its time has passed and the content is loaded it
	/// closes and opens the main menu.
	/// </summary>
	public class LogoScreen : GameScreen
	{
		private readonly TimeSpan duration;
		private TimeSpan elapsed;
		private bool done;

		public LogoScreen(TimeSpan duration)
		{
			this.duration = duration;
		}

		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

			elapsed += gameTime.ElapsedGameTime;

			if (!done && elapsed >= duration && ScreenManager.GameContentLoaded)
			{
				done = true;
				ExitScreen();
				((Start)ScreenManager.Game).MainMenu();
			}
		}
	}
}
