using System;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for Jockey entities: a big wall turret (TurretFunc) whose cannon
	/// charges before each shot. Near the end of the charge its aim locks, so the shot can be
	/// dodged.
	/// </summary>
	class JockeyFunc
	{
		public static void JockeyAnimation(Entity Ent)
		{
			Character C = Ent.Character;
			if (C.Inventory.Items[InventorySlot.WEAPON_1].IsWeaponCharging)
			{
				if (C.AnimState != AnimState.ACTIVE)
				{
					C.AnimationState.SetAnimation(0, "charge", true);
					C.AnimState = AnimState.ACTIVE;
				}
			}
			else
			{
				SentinelFunc.SentinalAnimation(Ent);
			}
		}

		public static void JockeyStart(Entity Ent)
		{
			Character C = Ent.Character;
			C.Focus = TurretFunc.RestFocus(C);
		}

		/// <summary>
		/// Past three quarters of a full charge the aim holds still (TurretAI does not move the
		/// focus while NoAIAimingTime lasts).
		/// </summary>
		public static void JockeyUpdate(Entity Ent)
		{
			Character C = Ent.Character;
			InventoryItem cannon = C.Inventory.Items[InventorySlot.WEAPON_1];
			if (cannon.IsWeaponCharging && cannon.CurrentWeaponCharge > cannon.GameObjectClass.MaxCharge * 0.75f)
				C.NoAIAimingTime = Engine.instance.Time + 0.1;
		}
	}
}
