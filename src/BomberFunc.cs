using System;
using Microsoft.Xna.Framework;
using Spine;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for Bomber entities: a flying bomb thrower that clings to walls like
	/// the jackal until it sees someone, aims with its head, and backs off from a target that comes
	/// too close.
	/// </summary>
	class BomberFunc
	{
		/// <summary>
		/// Only the head aims, as on the gundog.
		/// </summary>
		public static void BomberBoneRotation(Character C, Bone B, double LookR)
		{
			GundogFunc.GundogBoneRotation(C, B, LookR);
		}

		/// <summary>
		/// A bomber on a wall lets go of it once it has a target, holding its fire for a second.
		/// A target nearer than half the combat distance makes it retreat from that target for a
		/// second (EnemyAI runs the retreat).
		/// </summary>
		public static void BomberAI(Entity Ent)
		{
			Character C = Ent.Character;
			if (C.FindCharacter == null)
				return;

			if (C.State == CharacterState.ON_WALL)
			{
				C.NoFiringTime = Engine.instance.Time + 1;
				C.State = CharacterState.UP;
			}

			if (C.AIRetreatTime < Engine.instance.Time && Vector2.Distance(C.Position, C.FindCharacter.Position) < C.MinCombatDistance / 2)
			{
				C.RetreatFrom = C.FindCharacter.Position;
				C.AIRetreatTime = Engine.instance.Time + 1;
			}
		}

		public static void BomberAnimation(Entity Ent)
		{
			JackalFunc.JackalAnimation(Ent);
		}

		public static void BomberStart(Entity Ent)
		{
			JackalFunc.JackalStart(Ent);
		}

		/// <summary>
		/// Off the wall its body is dynamic again.
		/// </summary>
		public static void BomberUpdate(Entity Ent)
		{
			JackalFunc.JackalUpdate(Ent);
		}
	}
}
