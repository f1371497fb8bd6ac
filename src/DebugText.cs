/*
 * An empty class that declares no fields, properties or methods.
 */
namespace Medusa
{
	public class DebugText
	{
	}
}
