using System;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for FlakTurret entities: a turret (TurretFunc) with two barrels that
	/// fires its bursts from them in turn.
	/// </summary>
	class FlakTurretFunc
	{
		/// <summary>
		/// Custom (firing) animations while they run, else idle, as the sentinel plays them; the
		/// turret never moves.
		/// </summary>
		public static void FlakTurretAnimation(Entity Ent)
		{
			SentinelFunc.SentinalAnimation(Ent);
		}

		public static void FlakTurretStart(Entity Ent)
		{
			Character C = Ent.Character;
			C.Focus = TurretFunc.RestFocus(C);
		}

		/// <summary>
		/// GetMuzzleName fires from FlakCurrentMuzzle: the shot count of the current burst picks
		/// the barrel, so the shots of a burst alternate left and right.
		/// </summary>
		public static void FlakTurretUpdate(Entity Ent)
		{
			Character C = Ent.Character;
			C.FlakCurrentMuzzle = C.Inventory.Items[InventorySlot.WEAPON_1].NumShotsThisReload % 2 == 0 ? "left_muzzle" : "right_muzzle";
		}
	}
}
