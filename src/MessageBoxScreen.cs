/*
 * A popup screen that shows a message and answers the menu select and cancel keys. Each
 * constructor chains to the two-argument one, which sets the popup flag and 0.2 second fades; the
 * longer ones add sub text, callbacks and their argument.
 */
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

		/// <summary>
		/// largeBox raises the panel's minimum width from 600 to 1000 before scaling; a box built
		/// here has no callbacks, so select or cancel only closes it.
		/// </summary>
		public MessageBoxScreen(string message, bool largeBox)
		{
			this.message = message;
			this.largeBox = largeBox;
			IsPopup = true;
			TransitionOnTime = TimeSpan.FromSeconds(0.2);
			TransitionOffTime = TimeSpan.FromSeconds(0.2);
		}

		public MessageBoxScreen(string message, string subText, Action<object> accepted, object argument)
			: this(message, subText, accepted, null, argument)
		{
		}

		public MessageBoxScreen(string message, string subText, Action<object> accepted, Action<object> cancelled, object argument)
			: this(message, false)
		{
			this.subText = subText;
			this.accepted = accepted;
			this.cancelled = cancelled;
			this.argument = argument;
		}

		public override void HandleInput(InputHelper input, GameTime gameTime)
		{
			if (input.IsMenuSelect())
			{
				ScreenManager.PlayUISound("UI_ST_Menu_SelectA");
				if (accepted != null)
					accepted(argument);
				ExitScreen();
			}
			else if (input.IsMenuCancel())
			{
				ScreenManager.PlayUISound("UI_ST_Menu_Back");
				if (cancelled != null)
					cancelled(argument);
				ExitScreen();
			}
		}

		/// <summary>
		/// A bordered panel in the middle of the screen over a dimmed backdrop: the message, the
		/// sub text below it and the keys that answer it.
		/// </summary>
		public override void Draw(GameTime gameTime)
		{
			ScreenManager manager = ScreenManager;
			SpriteBatch spriteBatch = manager.SpriteBatch;
			SpriteFont font = manager.Fonts.VCR_22;
			float scale = manager.ScreenScale;
			float alpha = TransitionAlpha;
			float margin = 30 * scale;

			// Without an accept callback, the prompt shows only the continue key.
			string keys = accepted == null ? "继续：ENTER" : "确定：ENTER    取消：ESC";
			Vector2 messageSize = font.MeasureString(message) * scale;
			// Null or empty sub text measures as zero, which later skips its line and margin; sub
			// text and keys are drawn at 0.8 of the message scale.
			Vector2 subSize = string.IsNullOrEmpty(subText) ? Vector2.Zero : font.MeasureString(subText) * scale * 0.8f;
			Vector2 keysSize = font.MeasureString(keys) * scale * 0.8f;

			float width = Math.Max(Math.Max(messageSize.X, subSize.X), keysSize.X) + margin * 2;
			// At scale 1, a 400-wide message with narrower sub text and keys gives 400 + 60 = 460,
			// raised to the 600 minimum.
			width = Math.Max(width, (largeBox ? 1000 : 600) * scale);
			// Four margins are counted: above the message, between lines and below the keys; with
			// no sub text, one margin of extra space stays at the bottom.
			float height = messageSize.Y + subSize.Y + keysSize.Y + margin * 4;
			Vector2 corner = manager.ScreenCenter - new Vector2(width, height) * 0.5f;

			spriteBatch.Begin();
			// Stretches the UI texture's pixel region over the whole screen at half black, dimming
			// the screens behind.
			spriteBatch.Draw(manager.UIDict.Texture, new Rectangle(0, 0, (int)manager.ScreenSize.X, (int)manager.ScreenSize.Y), manager.Pixel.Location, Color.Black * 0.5f * alpha);
			// Border thickness is 4 scaled pixels, never under 2.
			manager.DrawBorderedBox(corner.X, corner.Y, width, height, manager.UiGreen * alpha, (int)Math.Max(4 * scale, 2));
			manager.DrawScanlines(corner.X, corner.Y, width, height, 0.1f, alpha);

			Vector2 position = corner + new Vector2(margin, margin);
			spriteBatch.DrawString(font, message, position, Color.White * alpha, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
			position.Y += messageSize.Y + margin;
			if (subSize != Vector2.Zero)
			{
				spriteBatch.DrawString(font, subText, position, Color.LightGray * alpha, 0, Vector2.Zero, scale * 0.8f, SpriteEffects.None, 0);
				position.Y += subSize.Y + margin;
			}
			// The keys are right-aligned inside the right margin, on the line after the last text
			// drawn.
			spriteBatch.DrawString(font, keys, new Vector2(corner.X + width - margin - keysSize.X, position.Y), manager.UiGreen * alpha, 0, Vector2.Zero, scale * 0.8f, SpriteEffects.None, 0);
			spriteBatch.End();
		}
	}
}
