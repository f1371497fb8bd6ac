/*
 * Names the seven player types as an enum, Gunhead through Teleporter.
 */
namespace Medusa
{
	public enum PlayerType
	{
		Gunhead,
		Enforcer,
		Engineer,
		Pyro,
		Slowmo,
		Spy,
		Teleporter
	}
}
