using System;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for Tank entities.
	/// </summary>
	class TankFunc
	{
		public static void Animation(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void Update(Entity Ent)
		{
			throw new NotImplementedException();
		}
	}
}
