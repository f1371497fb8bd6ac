/*
 * Names the behaviour states a character's AI can be in.
 */
namespace Medusa
{
	public enum AIState
	{
		NONE,
		STATIONARY,
		PATROL,
		WANDER,
		WANDER_CONTINUE,
		FINDENEMY,
		COMBAT,
		RETREAT,
		RETURN
	}
}
