/*
 * Switches a slimer's animation by AI state. In COMBAT or FINDENEMY it sets "open" and then a
 * looping "idle" on track 0; in any other state it sets "close_idle". The AnimState checks make
 * each switch run once per change of state rather than every call.
 */
using Microsoft.Xna.Framework;
using Medusa;
using Microsoft.Xna.Framework.Input;

namespace Medusa
{
	class SlimerFunc
	{
		public static void SlimerAI(Entity Ent)
		{
			Character C = Ent.Character;
		}

		public static void SlimerAnimation(Entity Ent)
		{
			Character C = Ent.Character;

			if(C.AIState == AIState.COMBAT || C.AIState == AIState.FINDENEMY)
			{
				if(C.AnimState != AnimState.ACTIVE)
				{
					C.AnimationState.SetAnimation(0, "open", false);
					C.AnimationState.SetAnimation(0, "idle", true);
					C.AnimState = AnimState.ACTIVE;
				}
			}
			else
			{
				if(C.AnimState != AnimState.DEACTIVE)
				{
					C.AnimationState.SetAnimation(0, "close_idle", false);
					C.AnimState = AnimState.DEACTIVE;
				}
			}
		}
	}
}
