/*
 * Three difficulty levels whose enum values are 0, 1 and 2.
 */
namespace Medusa
{
	public enum Difficulty
	{
		Easy,
		Medium,
		Hard,
	}
}
