namespace Medusa
{
	/// <summary>
	/// Kinds of bonus objective a ship can carry.
	/// </summary>
	public enum ObjectiveType
	{
		DestroySystem,
		KeepSystem,
		NoWeaponClass,
		DestroyAllSystems,
		MaxArmor,
		NoLoadout,
		NoStations,
		KillJugs,
		KeepNumSystems,
		NoTrippedAlarms,
		NoRepairKits,
		// Another name of the loadout cap: the debrief tells a met cap by it, and the wave
		// generator, drawing from every value, then draws the cap twice as often.
		BarMaxLoadout = NoLoadout
	}
}
