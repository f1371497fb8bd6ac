namespace Medusa
{
	/// <summary>
	/// A powerup effect active on an entity.
	/// </summary>
	public class PowerupEffect
	{
		public PowerupEffectClass Class;
		public bool HasDuration;
		public float TimeToExpire;
		public float NextHealthRegen;
	}
}
