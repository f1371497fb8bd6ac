using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// Debrief row drawing a graph of values over time, with the wave changes marked.
	/// </summary>
	public class DebriefGraphEntry : DebriefEntry
	{
		private readonly List<GraphData> data;
		private readonly List<GraphData> waveData;
		private readonly bool option;

		public DebriefGraphEntry(List<GraphData> data, List<GraphData> waveData, float containerWidth, Color glowColor, float y, bool option)
			: base(DebriefEntryType.Text, containerWidth, glowColor, y, null, null)
		{
			this.data = data;
			this.waveData = waveData;
			this.option = option;
		}

		public override void Draw(Vector2 boxPos, bool isGlow)
		{
			throw new NotImplementedException();
		}
	}
}
