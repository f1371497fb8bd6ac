/*
 * Enum of three values; Medusa is 0, so unset fields hold it.
 */
namespace Medusa
{
	public enum GameType
	{
		Medusa,
		BlankGame,
		Editor,
	}
}
