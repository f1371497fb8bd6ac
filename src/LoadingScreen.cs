using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
	/// <summary>
	/// Shown while a level loads: the loading text, with Soundtrack's loading loop playing until
	/// the loader sets loadfinished; then it closes.
	/// </summary>
	public class LoadingScreen : GameScreen
	{
		public static LoadingScreen Instance;

		public bool loadfinished;

		public override void LoadContent()
		{
			Instance = this;
		}

		public override void UnloadContent()
		{
			if (Instance == this)
				Instance = null;
		}

		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

			if (loadfinished && !IsExiting)
				ExitScreen();
		}

		public override void Draw(GameTime gameTime)
		{
			SpriteFont font = ScreenManager.Fonts.VCR_34;
			string text = "载入中...";

			ScreenManager.SpriteBatch.Begin();
			ScreenManager.SpriteBatch.DrawString(font, text, ScreenManager.ScreenCenter, ScreenManager.UiGreen * TransitionAlpha, 0, font.MeasureString(text) * 0.5f, ScreenManager.ScreenScale, SpriteEffects.None, 0);
			ScreenManager.SpriteBatch.End();
		}
	}
}
