namespace Medusa
{
	/// <summary>
	/// A player's control state for one frame.
	/// </summary>
	public struct Controls
	{
	}
}
