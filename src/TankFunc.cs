using System;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for Tank entities: a heavy drone that raises its shield a moment
	/// after it is hit (CFunc.Hurt and EnemyAI). Behind the shield it holds its fire and moves at
	/// half speed.
	/// </summary>
	class TankFunc
	{
		/// <summary>
		/// Moving forwards, backwards, idle, or twitching after an explosion, as the juggernaut.
		/// </summary>
		public static void Animation(Entity Ent)
		{
			JuggernautFunc.JuggernautAnimation(Ent);
		}

		public static void Update(Entity Ent)
		{
			Character C = Ent.Character;
			if (C.CurrentShield != null)
			{
				C.NoFiringTime = Engine.instance.Time + 0.1;
				C.SpeedMaxMultiplier = 0.5f;
			}
			else
			{
				C.SpeedMaxMultiplier = 1f;
			}
		}
	}
}
