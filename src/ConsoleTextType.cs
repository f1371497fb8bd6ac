/*
 * Lists the kinds of console line; each ConsoleText carries one.
 */
namespace Medusa
{
	public enum ConsoleTextType
	{
		Normal,
		Developer,
		LevelnameText,
		ObjectiveText,
	}
}
