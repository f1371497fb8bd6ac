/*
 * A sidebar entry for the enemy's ship class. It draws a "CLASS:" row with the class name and an
 * info box holding the name and a wrapped description. The box text and height are computed once,
 * in the constructor, from the base class's font, margins and screen scale. Both draw methods take
 * an isGlow flag that switches to the green or red tint and, for the box, skips the scanlines and
 * changes the box style.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Medusa;

namespace Medusa
{
	/// <summary>
	/// Ship sidebar sub-class for the class section.
	/// </summary>
	public class ShipSidebarClassEntry : ShipSidebarEntry
	{
		public ShipSidebarClassEntry(ShipSidebar sidebar, float y) : base(sidebar, y)
		{
			this.IsSelectable = true;
			this.SetupInfoBox();
		}
		
		private void SetupInfoBox()
		{
			this.InfoBoxTitle = "SHIP CLASS: " + this.enemy.ShipClass.Name;
			
			// Wraps to the box width less both margins, at the same 0.55 scale used to draw the
			// text.
			this.InfoBoxText = MiscFunc.textWrap(this.infoBoxFont, this.enemy.ShipClass.Description, this.InfoBoxWidth - this.margin * 2, 0.55f * screenScale);
			
			// Height is the top margin, one measured line at the title's 0.8 scale, a 30-unit gap
			// times screenScale, the wrapped text at 0.55 scale, and the bottom margin.
			this.InfoBoxHeight = this.margin + this.infoBoxFont.MeasureString("标题").Y * 0.8f * this.screenScale + 30f * this.screenScale + this.infoBoxFont.MeasureString(this.InfoBoxText).Y * 0.55f * this.screenScale + this.margin;
		}
		
		public override void DrawInfoBox (bool isGlow)
		{
			// Scaling by the sidebar's Alpha makes the box fade with the sidebar.
			Color color = (isGlow ? green : Color.White) * sidebar.Alpha;
			Vector2 pos = new Vector2(InfoBoxX, InfoBoxY);

			screenManager.DrawBorderedBox(pos.X, pos.Y, InfoBoxWidth, InfoBoxHeight, color, (int)(5f * screenScale), !isGlow);
			
			if(!isGlow)
				screenManager.DrawScanlines(pos.X, pos.Y, InfoBoxWidth, InfoBoxHeight, 0.1f, sidebar.Alpha);

            spriteBatch.DrawString(this.infoBoxFont, this.InfoBoxTitle, pos + new Vector2(this.margin, this.margin), color, 0, Vector2.Zero, 0.8f * this.screenScale, SpriteEffects.None, 0);

            spriteBatch.DrawString(this.infoBoxFont, this.InfoBoxText, pos + new Vector2(this.margin, this.margin + 60f * this.screenScale), color, 0, Vector2.Zero, 0.55f * this.screenScale, SpriteEffects.None, 0);
			
			this.DrawInfoBoxBar(isGlow);
		}
		
		public override void Draw (bool isGlow)
		{
			Color color = (isGlow ? red : Color.White) * sidebar.Alpha;
			float size = 0.7f * screenScale;
			
			screenManager.DrawSplitText(sidebar.X + margin, this.Position.Y, sidebar.Width - margin - marginSide, "CLASS:", enemy.ShipClass.Name, size, size, color);
		}
	}
}
