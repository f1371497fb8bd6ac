namespace Medusa
{
	public class DebugCircle
	{
	}
}
