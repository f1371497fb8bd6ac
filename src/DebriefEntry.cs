using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
	/// <summary>
	/// One row of a debrief or stats box: a left and an optional right text. Rows fade in one
	/// after another; y is relative to the box top.
	/// </summary>
	public class DebriefEntry
	{
		protected DebriefEntryType type;
		protected float containerWidth;
		protected Color glowColor;
		protected float y;

		protected string leftText;
		protected string rightText;
		public float RightTextScale = 1f;

		public float Alpha;
		public float ParentAlpha = 1f;

		protected ScreenManager screenManager;
		protected SpriteBatch spriteBatch;

		protected float screenScale { get { return screenManager.ScreenScale; } }
		protected float margin { get { return screenManager.UiMargin * screenScale; } }

		protected SpriteFont font { get { return screenManager.Fonts.VCR_28; } }

		public virtual float Height { get { return font.MeasureString("M").Y * screenScale; } }
		public virtual float Spacing { get { return 10f * screenScale; } }

		public virtual bool IsDone { get { return Alpha >= 1f; } }

		public DebriefEntry(DebriefEntryType type, float containerWidth, Color glowColor, float y, string leftText, string rightText = null)
		{
			this.type = type;
			this.containerWidth = containerWidth;
			this.glowColor = glowColor;
			this.y = y;
			this.leftText = leftText;
			this.rightText = rightText;

			this.screenManager = ScreenManager.instance;
			this.spriteBatch = screenManager.SpriteBatch;
		}

		/// <summary>
		/// Fades the row in, a tenth per update.
		/// </summary>
		public virtual void Update()
		{
			Alpha = Math.Min(Alpha + 0.1f, 1f);
		}

		public virtual void ForceComplete()
		{
			Alpha = 1f;
		}

		/// <summary>
		/// Left text at the left margin, right text against the right margin.
		/// </summary>
		public virtual void Draw(Vector2 boxPos, bool isGlow)
		{
			Color col = (isGlow ? glowColor : Color.White) * Alpha * ParentAlpha;

			if (!string.IsNullOrEmpty(leftText))
			{
				spriteBatch.DrawString(font, leftText, new Vector2(boxPos.X + margin, boxPos.Y + y), col, 0f, Vector2.Zero, screenScale, SpriteEffects.None, 0f);
			}

			if (!string.IsNullOrEmpty(rightText))
			{
				float scale = screenScale * RightTextScale;
				Vector2 size = font.MeasureString(rightText) * scale;
				spriteBatch.DrawString(font, rightText, new Vector2(boxPos.X + containerWidth - margin - size.X, boxPos.Y + y), col, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
			}
		}
	}
}
