namespace Medusa
{
	/// <summary>
	/// One line of the in-game console; time is the moment it expires.
	/// </summary>
	public class ConsoleText
	{
		public string Text;
		public double time;
		public ConsoleTextType ConsoleTextType;
	}
}
