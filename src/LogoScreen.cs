using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
	/// <summary>
	/// Shows the logo while the game content loads. Once its time has passed and the content is
	/// loaded it closes and opens the main menu.
	/// </summary>
	public class LogoScreen : GameScreen
	{
		private readonly TimeSpan duration;
		private TimeSpan elapsed;
		private bool done;
		private Texture2D logo;

		public LogoScreen(TimeSpan duration)
		{
			this.duration = duration;
			TransitionOnTime = TimeSpan.FromSeconds(0.5);
			TransitionOffTime = TimeSpan.FromSeconds(0.5);
		}

		public override void LoadContent()
		{
			logo = ScreenManager.Content.Load<Texture2D>("UI\\logo");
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

		public override void Draw(GameTime gameTime)
		{
			ScreenManager.SpriteBatch.Begin();
			ScreenManager.SpriteBatch.Draw(logo, ScreenManager.ScreenCenter, null, Color.White * TransitionAlpha, 0, new Vector2(logo.Width, logo.Height) * 0.5f, ScreenManager.ScreenScale, SpriteEffects.None, 0);
			ScreenManager.SpriteBatch.End();
		}
	}
}
