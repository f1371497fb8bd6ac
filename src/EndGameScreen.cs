namespace Medusa
{
	/// <summary>
	/// Shown when a campaign run ends.
	/// </summary>
	public class EndGameScreen : GameScreen
	{
	}
}
