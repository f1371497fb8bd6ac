using System;
using Microsoft.Xna.Framework;
using Spine;

namespace Medusa
{
	/// <summary>
	/// The shared AI of the wall turrets (Picket, FlakTurret, Jockey). They never move; the
	/// skeleton's root lies along the wall and its "gun" bone turns to the focus.
	/// </summary>
	class TurretFunc
	{
		/// <summary>
		/// Looks for a player in range and in sight (twice a second), turns to it at the class aim
		/// speed and fires the first weapon once the aim is on it; a target first seen gives
		/// AbilityDelay seconds to react before the first shot. Without a target the gun turns back
		/// to point straight out from the wall.
		/// </summary>
		public static void TurretAI(Entity Ent)
		{
			Character C = Ent.Character;
			float time = (float)Engine.instance.Time;
			InventoryItem weapon = C.Inventory.Items[InventorySlot.WEAPON_1];

			if (C.StunTime > time)
			{
				PlayerFunc.HoldTrigger(C, weapon, false);
				return;
			}

			OFunc.InitSearchTargets(Ent);
			if (C.NextStationaryRayCast < time)
			{
				C.FindCharacter = null;
				foreach (SearchTarget target in Ent.SearchTargets)
				{
					Character other = target.Character;
					if (other.State == CharacterState.DEAD || !EnemyFunc.CanAttack(C, other) || Vector2.Distance(C.Position, other.Position) > C.MinCombatDistance)
						continue;
					if (Engine.instance.Raycast(C.Position, other.Position, C.Body, other.Body) == Vector2.Zero)
					{
						C.FindCharacter = other;
						break;
					}
				}
				C.NextStationaryRayCast = time + 0.5f;
			}

			Vector2 aimAt = RestFocus(C);
			if (C.FindCharacter != null)
			{
				if (C.AIState != AIState.COMBAT)
					C.NoFiringTime = time + C.Class.AbilityDelay;
				C.AIState = AIState.COMBAT;
				aimAt = C.FindCharacter.Position;
			}
			else
			{
				C.AIState = AIState.STATIONARY;
			}

			if (C.NoAIAimingTime < time)
				C.Focus = MiscFunc.Lerp(C.Focus, aimAt, C.Class.AI_AimSpeed);
			C.FocusRotation = (float)Math.Atan2(C.FocusDistance.Y, C.FocusDistance.X);

			bool aimed = C.FindCharacter != null && Vector2.Distance(C.Focus, C.FindCharacter.Position) < 5;
			PlayerFunc.HoldTrigger(C, weapon, aimed && !C.Class.Weapon1FireDisabled);
		}

		/// <summary>
		/// The point 10 units straight out from the wall the turret sits on (the wall is on its
		/// local +Y side).
		/// </summary>
		public static Vector2 RestFocus(Character C)
		{
			return C.Position + ProjectMercury.Util.RotateZ(new Vector2(0, -10), C.Body.Rotation);
		}

		/// <summary>
		/// The root follows the body's rotation; the "gun" bone turns to the focus in the root's
		/// frame, plus the recoil offsets, which ease back.
		/// </summary>
		public static void TurretAnimationRotate(Entity Ent)
		{
			Character C = Ent.Character;
			C.skeleton.RootBone.Rotation = MathHelper.ToDegrees(-C.Body.Rotation);

			Bone gun = C.skeleton.FindBone("gun");
			Vector2 dir = ProjectMercury.Util.RotateZ(C.FocusDistance, -C.Body.Rotation);
			gun.Rotation = MathHelper.ToDegrees(-(float)Math.Atan2(dir.Y, dir.X)) + C.BoneOffsets["gun"];
			gun.X = gun.X_original + C.BonePosOffsets["gun"].X;
			gun.Y = gun.Y_original + C.BonePosOffsets["gun"].Y;
			C.BoneOffsets["gun"] = MathHelper.Lerp(C.BoneOffsets["gun"], 0f, 0.1f);
			C.BonePosOffsets["gun"] = Vector2.Lerp(C.BonePosOffsets["gun"], Vector2.Zero, 0.1f);
		}

		/// <summary>
		/// Runs on and off screen, like every OffScreenUpdate: off screen a turret forgets its
		/// target and lets go of the trigger.
		/// </summary>
		public static void TurretOffscreenUpdate(Entity Ent)
		{
			Character C = Ent.Character;
			if (!C.OffScreen)
				return;
			C.FindCharacter = null;
			C.AIState = C.AIState_Start;
			PlayerFunc.HoldTrigger(C, C.Inventory.Items[InventorySlot.WEAPON_1], false);
		}
	}
}
