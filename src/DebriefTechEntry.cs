using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// Debrief row showing the tech advances found in the mission.
	/// </summary>
	public class DebriefTechEntry : DebriefEntry
	{
		private readonly List<GameObjectClass> techAdvances;

		public DebriefTechEntry(float containerWidth, Color glowColor, float y, List<GameObjectClass> techAdvances)
			: base(DebriefEntryType.Text, containerWidth, glowColor, y, null, null)
		{
			this.techAdvances = techAdvances;
		}

		public override void Draw(Vector2 boxPos, bool isGlow)
		{
			throw new NotImplementedException();
		}
	}
}
