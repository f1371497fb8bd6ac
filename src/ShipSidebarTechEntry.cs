using System;

namespace Medusa
{
	/// <summary>
	/// Sidebar row listing the ship's tech advances.
	/// </summary>
	public class ShipSidebarTechEntry : ShipSidebarEntry
	{
		public ShipSidebarTechEntry(ShipSidebar sidebar, float y) : base(sidebar, y)
		{
		}

		public override void Draw(bool isGlow)
		{
			throw new NotImplementedException();
		}
	}
}
