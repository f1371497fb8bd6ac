/*
 * Lists the animation states, from idle and moving to custom.
 */
namespace Medusa
{
	public enum AnimState
	{
		IDLE,
		MOVING,
		MOVINGBACKWARDS,
		FLINCH,
		CUSTOM,
		ACTIVE,
		DEACTIVE
	}
}
