using System;

namespace Medusa
{
	/// <summary>
	/// Sidebar row listing the ship's systems.
	/// </summary>
	public class ShipSidebarSystemsEntry : ShipSidebarEntry
	{
		public ShipSidebarSystemsEntry(ShipSidebar sidebar, float y) : base(sidebar, y)
		{
		}

		/// <summary>
		/// Rebuilds the list from the enemy's current systems.
		/// </summary>
		public void InitializeSystems()
		{
			throw new NotImplementedException();
		}

		public override void Draw(bool isGlow)
		{
			throw new NotImplementedException();
		}
	}
}
