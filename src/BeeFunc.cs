using System;
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for Bee entities: the small drones a repair system releases in
	/// swarms. EnemyAI and the swarm move and fire them; a bee faces its target while it fights and
	/// its way of travel otherwise.
	/// </summary>
	class BeeFunc
	{
		/// <summary>
		/// The whole skeleton turns to the focus; the wings run on their own track.
		/// </summary>
		public static void BeeRotate(Entity Ent)
		{
			Character C = Ent.Character;
			C.skeleton.RootBone.Rotation = MathHelper.ToDegrees(-(float)Math.Atan2(C.FocusDistance.Y, C.FocusDistance.X));
		}

		public static void BeeUpdate(Entity Ent)
		{
			Character C = Ent.Character;
			if (C.AIState == AIState.COMBAT && C.FindCharacter != null)
				C.Focus = C.FindCharacter.Position;
			else if (C.Body.LinearVelocity.Length() > 1)
				C.Focus = C.Position + Vector2.Normalize(C.Body.LinearVelocity);
		}
	}
}
