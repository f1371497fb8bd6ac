using System;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for FlakTurret entities.
	/// </summary>
	class FlakTurretFunc
	{
		public static void FlakTurretAnimation(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void FlakTurretStart(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void FlakTurretUpdate(Entity Ent)
		{
			throw new NotImplementedException();
		}
	}
}
