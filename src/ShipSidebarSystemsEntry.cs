using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// Sidebar row listing the ship's systems: a title with the total, then one line per system
	/// name with its count.
	/// </summary>
	public class ShipSidebarSystemsEntry : ShipSidebarEntry
	{
		private List<string> names = new List<string>();
		private Dictionary<string, int> counts = new Dictionary<string, int>();
		private int total;

		public ShipSidebarSystemsEntry(ShipSidebar sidebar, float y) : base(sidebar, y)
		{
			InitializeSystems();
		}

		private float lineHeight { get { return screenManager.Fonts.VCR_28.MeasureString("M").Y * 0.7f * screenScale; } }

		public override float Height { get { return (names.Count + 1) * lineHeight; } }

		/// <summary>
		/// Rebuilds the list from the enemy's current systems: the ones still standing while its
		/// mission is under way, otherwise the ones it was generated with.
		/// </summary>
		public void InitializeSystems()
		{
			List<GameObjectClass> systems = new List<GameObjectClass>();
			if (screenManager.CurrentCampaign.StartedMission && Nemesis.instance != null && Nemesis.instance.Enemy == enemy)
			{
				foreach (GameObject system in Nemesis.instance.Systems)
					systems.Add(system.Class);
			}
			else
			{
				foreach (string name in enemy.IncludedSystems)
					systems.Add(Classes.GameObjectClasses["System\\" + name]);
			}

			names.Clear();
			counts.Clear();
			foreach (GameObjectClass system in systems)
			{
				if (counts.ContainsKey(system.Displayname))
					counts[system.Displayname]++;
				else
				{
					names.Add(system.Displayname);
					counts.Add(system.Displayname, 1);
				}
			}
			total = systems.Count;
		}

		public override void Draw(bool isGlow)
		{
			Color color = (isGlow ? red : Color.White) * sidebar.Alpha;
			float width = sidebar.Width - margin - marginSide;

			screenManager.DrawSplitText(sidebar.X + margin, Position.Y, width, "SYSTEMS:", total.ToString(), 0.7f * screenScale, 0.7f * screenScale, color);
			for (int i = 0; i < names.Count; i++)
				screenManager.DrawSplitText(sidebar.X + margin, Position.Y + (i + 1) * lineHeight, width, " -" + names[i].ToUpper(), "x" + counts[names[i]], 0.5f * screenScale, 0.5f * screenScale, color);
		}
	}
}
