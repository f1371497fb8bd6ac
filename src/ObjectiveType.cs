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
		BarMaxLoadout
	}
}
