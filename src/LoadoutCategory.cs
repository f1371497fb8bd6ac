/*
 * Enum of twelve values; None is 0, the default of any unset field.
 */
namespace Medusa
{
	public enum LoadoutCategory
	{
		None,
		Machineguns,
		Shotguns,
		Melee,
		Bombs,
		Cannons,
		Rockets,
		Projectors,
		Shields,
		Energy,
		Test,
		Item
	}
}
