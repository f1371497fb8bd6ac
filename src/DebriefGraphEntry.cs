using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
	/// <summary>
	/// Debrief row drawing a graph of values over time, with the wave changes marked. The line
	/// is drawn from left to right as the row fades in.
	/// </summary>
	public class DebriefGraphEntry : DebriefEntry
	{
		private readonly List<GraphData> data;
		private readonly List<GraphData> waveData;
		private readonly bool showWaves;

		public DebriefGraphEntry(List<GraphData> data, List<GraphData> waveData, float containerWidth, Color glowColor, float y, bool showWaves)
			: base(DebriefEntryType.Text, containerWidth, glowColor, y, null, null)
		{
			this.data = data;
			this.waveData = waveData;
			this.showWaves = showWaves;
		}

		public override float Height { get { return 120f * screenScale; } }

		public override void Draw(Vector2 boxPos, bool isGlow)
		{
			Color col = (isGlow ? glowColor : Color.White) * Alpha * ParentAlpha;
			float left = boxPos.X + margin;
			float width = containerWidth - margin * 2;
			float bottom = boxPos.Y + y + Height;
			int line = Math.Max((int)(3 * screenScale), 1);

			// The graph spans the time from 0 to the last point, and the values from 0 (or the
			// lowest one, if negative) to the highest.
			float maxTime = 1, minValue = 0, maxValue = 1;
			foreach (GraphData point in data)
			{
				maxTime = Math.Max(maxTime, point.Time);
				minValue = Math.Min(minValue, point.Value);
				maxValue = Math.Max(maxValue, point.Value);
			}

			DrawLine(new Vector2(left, bottom), new Vector2(left + width, bottom), col * 0.5f, line);

			if (showWaves)
			{
				foreach (GraphData wave in waveData)
				{
					float x = left + width * Math.Min(wave.Time / maxTime, 1f);
					DrawLine(new Vector2(x, bottom), new Vector2(x, bottom - Height), col * 0.25f, line);
				}
			}

			Vector2 last = new Vector2(left, bottom - Height * (0 - minValue) / (maxValue - minValue));
			foreach (GraphData point in data)
			{
				if (point.Time > maxTime * Alpha)
					break;
				Vector2 next = new Vector2(left + width * point.Time / maxTime, bottom - Height * (point.Value - minValue) / (maxValue - minValue));
				DrawLine(last, next, col, line);
				last = next;
			}
		}

		private void DrawLine(Vector2 from, Vector2 to, Color color, int thickness)
		{
			Vector2 delta = to - from;
			spriteBatch.Draw(screenManager.UIDict.Texture, from, screenManager.Pixel.Location, color, (float)Math.Atan2(delta.Y, delta.X),
				new Vector2(0, 0.5f), new Vector2(delta.Length() / screenManager.Pixel.Width, thickness / (float)screenManager.Pixel.Height), SpriteEffects.None, 0);
		}
	}
}
