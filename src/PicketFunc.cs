using System;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for Picket entities: a small wall turret (TurretFunc) that opens when
	/// it has a target and closes when it loses it. A shielded picket raises its shield a moment
	/// after it is hit.
	/// </summary>
	class PicketFunc
	{
		public static void PicketAnimation(Entity Ent)
		{
			Character C = Ent.Character;
			if (C.AIState == AIState.COMBAT)
			{
				if (C.AnimState != AnimState.ACTIVE)
				{
					C.AnimationState.SetAnimation(0, "open", false);
					C.AnimationState.AddAnimation(0, "idle_open", true, 0);
					C.AnimState = AnimState.ACTIVE;
				}
			}
			else if (C.AnimState != AnimState.DEACTIVE)
			{
				C.AnimationState.SetAnimation(0, "close", false);
				C.AnimationState.AddAnimation(0, "idle", true, 0);
				C.AnimState = AnimState.DEACTIVE;
			}
		}

		public static void PicketStart(Entity Ent)
		{
			Character C = Ent.Character;
			// It starts closed (LoadAnimation queued "idle"), aiming straight out from its wall.
			C.AnimState = AnimState.DEACTIVE;
			C.Focus = TurretFunc.RestFocus(C);
		}

		/// <summary>
		/// CFunc.Hurt sets DelayTillShield on a shielded picket; once it has passed the ability
		/// shield goes up, for as long as its class allows (ItemsFunc.Use).
		/// </summary>
		public static void PicketUpdate(Entity Ent)
		{
			Character C = Ent.Character;
			if (C.Class.ShieldedTurret && C.CurrentShield == null && C.DelayTillShield != 0 && C.DelayTillShield < Engine.instance.Time)
			{
				ItemsFunc.Use(C, C.Inventory.Items[InventorySlot.ABILITY], false, false);
				C.DelayTillShield = 0;
			}
		}
	}
}
