/*
 * Names the eleven kinds of effect a PowerupEffectClass holds in Type.
 */
namespace Medusa
{
	public enum PowerupEffectType
	{
		DamageMod,
		DensityMod,
		HealthRegen,
		Invisible,
		KeyToHealth,
		Marked,
		PrecisionMod,
		ProjectileSpeedMod,
		RateOfFireMod,
		ResistFire,
		ResistSlime
	}
}
