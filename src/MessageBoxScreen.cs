using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
	/// <summary>
	/// A popup showing a message. Select calls Accepted and cancel calls Cancelled, each with
	/// Argument; either closes the box.
	/// </summary>
	public class MessageBoxScreen : GameScreen
	{
		private string message;
		private string subText;
		private bool largeBox;
		private Action<object> accepted;
		private Action<object> cancelled;
		private object argument;

		public MessageBoxScreen(string message, bool largeBox)
		{
			this.message = message;
			this.largeBox = largeBox;
			IsPopup = true;
		}

		public MessageBoxScreen(string message, string subText, Action<object> accepted, object argument)
			: this(message, subText, accepted, null, argument)
		{
		}

		public MessageBoxScreen(string message, string subText, Action<object> accepted, Action<object> cancelled, object argument)
		{
			this.message = message;
			this.subText = subText;
			this.accepted = accepted;
			this.cancelled = cancelled;
			this.argument = argument;
			IsPopup = true;
		}

		public override void HandleInput(InputHelper input, GameTime gameTime)
		{
			if (input.IsMenuSelect())
			{
				if (accepted != null)
					accepted(argument);
				ExitScreen();
			}
			else if (input.IsMenuCancel())
			{
				if (cancelled != null)
					cancelled(argument);
				ExitScreen();
			}
		}

		public override void Draw(GameTime gameTime)
		{
			SpriteFont font = ScreenManager.Fonts.VCR_16;
			if (font == null || ScreenManager.SpriteBatch == null)
				return;

			string text = string.IsNullOrEmpty(subText) ? message : message + "\n" + subText;
			float scale = ScreenManager.ScreenScale;
			Vector2 size = font.MeasureString(text) * scale;

			ScreenManager.SpriteBatch.Begin();
			ScreenManager.SpriteBatch.DrawString(font, text, ScreenManager.ScreenCenter - size * 0.5f, Color.White * TransitionAlpha, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
			ScreenManager.SpriteBatch.End();
		}
	}
}
