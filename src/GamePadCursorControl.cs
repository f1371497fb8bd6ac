/*
 * Enum of three values; None is 0, the default value.
 */
namespace Medusa
{
	public enum GamePadCursorControl
	{
		None,
		Left,
		Right,
	}
}
