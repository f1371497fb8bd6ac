namespace Medusa
{
	/// <summary>
	/// What a factory system spawns; None uses the ship's spawn types.
	/// </summary>
	public enum FactoryType
	{
		None,
		Juggernaut,
		Sentry
	}
}
