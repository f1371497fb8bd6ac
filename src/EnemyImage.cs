/*
 * A serializable class holding a list of ShipImage values, starting empty.
 */
using System;
using System.Collections.Generic;

namespace Medusa
{
	[Serializable]
	public class EnemyImage
	{
		public List<ShipImage> ShipImages = new List<ShipImage>();
	}
}
