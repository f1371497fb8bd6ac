/*
 * Lists the states a character can be in, from NONE to DEAD.
 */
namespace Medusa
{
	public enum CharacterState
	{
		NONE,
		UP,
		ON_WALL,
		DEATH_ANIM,
		DEAD
	}
}
