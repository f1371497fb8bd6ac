namespace Medusa
{
	/// <summary>
	/// The item's kind of use; None for items that only heal or spawn what their class names.
	/// </summary>
	public enum ItemType
	{
		None,
		AlarmTrigger,
		DemoBombRemote,
		Key,
		KnockBack,
		SensorSuite,
		Shield,
		Slowmo,
		Teleporter
	}
}
