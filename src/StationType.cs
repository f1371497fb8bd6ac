/*
 * Two station kinds; HEALTH is listed first, so it is the default value.
 */
namespace Medusa
{
	public enum StationType
	{
		HEALTH,
		AMMO
	}
}
