namespace Medusa
{
	public class SavedChanges
	{
	}
}
