namespace Medusa
{
	public enum KeySection
	{
	}
}
