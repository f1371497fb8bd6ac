/*
 * Hazard kinds for entities; NONE, value 0, is the only member.
 */
namespace Medusa
{
	public enum EntityHazardType
	{
		NONE
	}
}
