namespace Medusa
{
	public enum ConsoleTextType
	{
		Developer,
		LevelnameText,
		ObjectiveText,
	}
}
