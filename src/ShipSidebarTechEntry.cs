/*
 * Lays the boxes on a grid: each step is the scaled box width plus a scaled 5-unit gap, and a row
 * holds as many steps as fit between the sidebar margins.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
	/// <summary>
	/// Sidebar row listing the ship's tech advances: one unknown ("?") item box per tech advance
	/// the ship carries, in rows across the sidebar.
	/// </summary>
	public class ShipSidebarTechEntry : ShipSidebarEntry
	{
		public ShipSidebarTechEntry(ShipSidebar sidebar, float y) : base(sidebar, y)
		{
		}

		private float boxScale { get { return 0.5f * screenScale; } }
		private float boxStep { get { return screenManager.ItemBox.Width * boxScale + 5f * screenScale; } }
		private int boxesPerRow { get { return (int)((sidebar.Width - margin - marginSide) / boxStep); } }

		/// <summary>
		/// Ceiling division into rows: 7 advances at 3 per row give (7 + 2) / 3 = 3 rows.
		/// </summary>
		public override float Height { get { return (enemy.TechAdvanceNum + boxesPerRow - 1) / boxesPerRow * boxStep; } }

		public override void Draw(bool isGlow)
		{
			Color color = (isGlow ? green : Color.White) * sidebar.Alpha;
			SpriteFont font = screenManager.Fonts.VCR_28;
			Vector2 boxSize = new Vector2(screenManager.ItemBox.Width, screenManager.ItemBox.Height) * boxScale;
			Vector2 markSize = font.MeasureString("?") * boxScale;

			for (int i = 0; i < enemy.TechAdvanceNum; i++)
			{
				// Fills rows left to right: with 3 per row, i = 4 lands in column 1 of row 1.
				Vector2 pos = Position + new Vector2(margin + (i % boxesPerRow) * boxStep, (i / boxesPerRow) * boxStep);
				spriteBatch.Draw(screenManager.UIDict.Texture, pos, screenManager.ItemBox.Location, color, 0, Vector2.Zero, boxScale, SpriteEffects.None, 0);
				// Centres the mark by shifting it by half the size difference.
				spriteBatch.DrawString(font, "?", pos + (boxSize - markSize) * 0.5f, color, 0, Vector2.Zero, boxScale, SpriteEffects.None, 0);
			}
		}
	}
}
