/*
 * Kinds of payload; a projectile is the only one declared.
 */
namespace Medusa
{
	public enum PayloadType
	{
		PROJECTILE
	}
}
