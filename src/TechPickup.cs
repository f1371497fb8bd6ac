/*
 * Holds a game object together with float display-time, current-time and alpha values.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Medusa
{
	public class TechPickup
	{
		public GameObjectClass techPickup;

		public float techPickupDisplayTime;
		public float techPickupCurrentTime;
		public float techPickupAlpha;
	}
}
