/*
 * Entity kinds; NONE, value 0, is what an unset Type holds.
 */
namespace Medusa
{
	public enum EntityType
	{
		NONE,
		CHARACTER,
		OBJECT,
		BRUSH,
		PARTICLE,
		SOUNDEFFECT,
		ZAP,
		WORLD
	}
}
