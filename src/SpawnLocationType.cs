/*
 * Spawn location kinds; NONE is listed first, so it is the default value.
 */
namespace Medusa
{
	public enum SpawnLocationType
	{
		NONE,
		ROOM,
		SYSTEM,
		CORE,
		ON_WALL,
		OUTSIDE_WALL
	}
}
