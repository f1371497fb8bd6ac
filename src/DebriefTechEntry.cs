/*
 * Lays the found tech advances out as a grid of item boxes inside a debrief box. Each cell is an
 * item box plus half a margin, and as many cells fit across as the width inside both margins
 * allows. Height grows by one cell row for each started row of items.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// Debrief row showing the tech advances found in the mission, as item boxes in rows that wrap
	/// at the box width.
	/// </summary>
	public class DebriefTechEntry : DebriefEntry
	{
		private readonly List<GameObjectClass> techAdvances;

		public DebriefTechEntry(float containerWidth, Color glowColor, float y, List<GameObjectClass> techAdvances)
			: base(DebriefEntryType.Text, containerWidth, glowColor, y, null, null)
		{
			this.techAdvances = techAdvances;
		}

		private float boxWidth { get { return screenManager.ItemBox.Width * screenScale + margin * 0.5f; } }
		private float boxHeight { get { return screenManager.ItemBox.Height * screenScale + margin * 0.5f; } }
		/// <summary>
		/// Never less than 1, so a box narrower than one cell still shows a single column and
		/// nothing divides by zero.
		/// </summary>
		private int perRow { get { return System.Math.Max((int)((containerWidth - margin * 2) / boxWidth), 1); } }

		public override float Height
		{
			// Rounds the row count up: with 5 advances and 3 per row, (5 + 2) / 3 gives 2 rows. An
			// empty list gives a height of 0.
			get { return (techAdvances.Count + perRow - 1) / perRow * boxHeight; }
		}

		public override void Draw(Vector2 boxPos, bool isGlow)
		{
			Color col = (isGlow ? glowColor : Color.White) * Alpha * ParentAlpha;

			for (int i = 0; i < techAdvances.Count; i++)
			{
				// The column is i % perRow and the row is i / perRow. With 3 per row, item 4 sits
				// in column 1 of row 1.
				Vector2 pos = new Vector2(boxPos.X + margin + i % perRow * boxWidth, boxPos.Y + y + i / perRow * boxHeight);
				screenManager.DrawItemBox(techAdvances[i], pos, col, 1f);
			}
		}
	}
}
