using System;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for Picket entities.
	/// </summary>
	class PicketFunc
	{
		public static void PicketAnimation(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void PicketStart(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void PicketUpdate(Entity Ent)
		{
			throw new NotImplementedException();
		}
	}
}
