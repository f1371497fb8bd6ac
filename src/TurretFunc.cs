using System;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for Turret entities.
	/// </summary>
	class TurretFunc
	{
		public static void TurretAI(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void TurretAnimationRotate(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void TurretOffscreenUpdate(Entity Ent)
		{
			throw new NotImplementedException();
		}
	}
}
