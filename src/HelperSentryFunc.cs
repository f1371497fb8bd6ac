using System;
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for HelperSentry entities: a turret the player deploys with an item.
	/// Once open (NextAbility, set when its rig loads) it shoots the nearest damageable enemy
	/// thing in range and in sight; its turret bone follows the target.
	/// </summary>
	class HelperSentryFunc
	{
		public static void HelperSentryAI(Entity Ent)
		{
			Character C = Ent.Character;
			float time = (float)Engine.instance.Time;
			if (C.StunTime > time)
				return;

			// The search excludes the owner's team and needs a clear line; it runs twice a second.
			if (C.NextStationaryRayCast < time)
			{
				C.FindEntity = WeaponsFunc.FindClosestDamagableEntity(C, C.Class.MinCombatDistance);
				C.NextStationaryRayCast = time + 0.5f;
			}

			if (C.FindEntity == null || C.FindEntity.Removed)
			{
				C.AIState = AIState.STATIONARY;
				return;
			}

			C.AIState = AIState.COMBAT;
			C.Focus = C.FindEntity.Position;
			if (C.NextAbility < time)
				WeaponsFunc.Fire(C, C.Inventory.Items[InventorySlot.WEAPON_1]);
		}

		/// <summary>
		/// The turret bone turns to the focus once there is one (the pirates' sentries aim under
		/// EnemyAI).
		/// </summary>
		public static void HelperSentryRotate(Entity Ent)
		{
			Character C = Ent.Character;
			C.AimRotationMix = 1f;
			if (C.Focus != Vector2.Zero)
				C.skeleton.FindBone("turret").Rotation = MathHelper.ToDegrees(-(float)Math.Atan2(C.FocusDistance.Y, C.FocusDistance.X));
		}
	}
}
