using System;
using Microsoft.Xna.Framework;
using Spine;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for Viper entities: a hunter that always knows where the nearest
	/// player is (it keeps chasing off screen too) and strikes at it with a lunge every
	/// AbilityDelay seconds in combat.
	/// </summary>
	class ViperFunc
	{
		/// <summary>
		/// Only the head aims, as on the gundog.
		/// </summary>
		public static void BoneRotation(Character C, Bone B, double LookR)
		{
			GundogFunc.GundogBoneRotation(C, B, LookR);
		}

		/// <summary>
		/// The strike is a custom animation, played as the sentinel plays them.
		/// </summary>
		public static void Animation(Entity Ent)
		{
			SentinelFunc.SentinalAnimation(Ent);
		}

		public static void Update(Entity Ent)
		{
			Character C = Ent.Character;
			float time = (float)Engine.instance.Time;
			// The nearest target is tracked as the juggernaut tracks it.
			JuggernautFunc.JuggernautUpdate(Ent);

			if (C.StunTime < time && C.AIState == AIState.COMBAT && C.NextAbility < time)
			{
				CFunc.SetCustomAnimation(C, "attack", true);
				C.Body.ApplyLinearImpulse(Vector2.Normalize(C.FindCharacter.Position - C.Position) * C.Class.Maxspeed_Fly * 2 * C.Body.Mass);
				C.NextAbility = time + C.Class.AbilityDelay;
			}
		}
	}
}
