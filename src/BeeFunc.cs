using System;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for Bee entities.
	/// </summary>
	class BeeFunc
	{
		public static void BeeRotate(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void BeeUpdate(Entity Ent)
		{
			throw new NotImplementedException();
		}
	}
}
