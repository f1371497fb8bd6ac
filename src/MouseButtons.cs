/*
 * Mouse buttons by name: left, right, middle and two extras.
 */
namespace Medusa
{
	public enum MouseButtons
	{
		LeftButton,
		RightButton,
		MiddleButton,
		ExtraButton1,
		ExtraButton2,
	}
}
