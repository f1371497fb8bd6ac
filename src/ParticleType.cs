namespace Medusa
{
	/// <summary>
	/// Kinds of fluid droplet.
	/// </summary>
	public enum ParticleType
	{
		BlueSlime,
		GreenSlime,
		Gasoline,
		Napalm
	}
}
