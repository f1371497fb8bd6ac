/*
 * Draws one sidebar row with the label on the left and the value on the right, red in the glow
 * pass and white otherwise, faded by the sidebar's alpha.
 */
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// Sidebar row with a label and a value on the right.
	/// </summary>
	public class ShipSidebarTextEntry : ShipSidebarEntry
	{
		private string leftText;
		/// <summary>
		/// Public, so the value can change after construction while the label stays fixed.
		/// </summary>
		public string RightText;

		public ShipSidebarTextEntry(ShipSidebar sidebar, float y, string leftText, string rightText) : base(sidebar, y)
		{
			this.leftText = leftText;
			RightText = rightText;
		}

		public override void Draw(bool isGlow)
		{
			Color color = (isGlow ? red : Color.White) * sidebar.Alpha;
			float size = 0.7f * screenScale;

			screenManager.DrawSplitText(sidebar.X + margin, Position.Y, sidebar.Width - margin - marginSide, leftText, RightText, size, size, color);
		}
	}
}
