namespace Medusa
{
	public enum ItemType
	{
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
