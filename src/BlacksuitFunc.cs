using System;
using Microsoft.Xna.Framework;
using Spine;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for Blacksuit entities: armoured suits that guard the alien pod. Every
	/// few seconds in combat one picks an attack from its Animations (guns, rocket pods or a
	/// lunge), raises its shield a moment after it is hit, and while any lives the pod stays
	/// shielded.
	/// </summary>
	class BlacksuitFunc
	{
		/// <summary>
		/// Head and gun aim as on the jackal.
		/// </summary>
		public static void BoneRotation(Character C, Bone B, double LookR)
		{
			JackalFunc.JackalBoneRotation(C, B, LookR);
		}

		/// <summary>
		/// The attacks are custom animations, played as the sentinel plays them.
		/// </summary>
		public static void Animation(Entity Ent)
		{
			SentinelFunc.SentinalAnimation(Ent);
		}

		/// <summary>
		/// The guns (first weapon) fire under EnemyAI from the muzzles the current animation
		/// names. An attack starts once the last one and AbilityDelay are over: the rocket pods fire
		/// the second weapon along their muzzles while they play, the lunge throws the suit at its
		/// target.
		/// </summary>
		public static void BlacksuitAI(Entity Ent)
		{
			Character C = Ent.Character;
			float time = (float)Engine.instance.Time;
			if (C.StunTime > time)
				return;

			if (C.LastHit > time - 0.1f && C.CurrentShield == null && C.DelayTillShield == 0)
				C.DelayTillShield = time + 0.25f;

			if (C.AIState != AIState.COMBAT || C.FindCharacter == null)
				return;

			if (C.CustomAnimationTime < time && C.NextAbility < time)
			{
				string attack = C.Animations[MiscFunc.mRandom.Next(C.Animations.Length)];
				CFunc.SetCustomAnimation(C, attack, attack != "lunge");
				C.NextAbility = (float)C.CustomAnimationTime + C.Class.AbilityDelay;
				if (attack == "lunge")
					C.Body.ApplyLinearImpulse(Vector2.Normalize(C.FindCharacter.Position - C.Position) * C.Class.Maxspeed_Fly * 2 * C.Body.Mass);
			}

			if (C.CustomAnimationTime > time && C.CustomAnimation == "attack_rocketpods")
				WeaponsFunc.Fire(C, C.Inventory.Items[InventorySlot.WEAPON_2]);
		}

		/// <summary>
		/// Runs after CFunc.Die: a dead suit no longer shields the alien pod.
		/// </summary>
		public static void BlacksuitDie(Entity Ent)
		{
			Engine.instance.Blacksuits.Remove(Ent.Character);
		}
	}
}
