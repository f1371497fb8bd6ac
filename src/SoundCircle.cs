/*
 * Declares an empty class that holds no fields and has no methods.
 */
namespace Medusa
{
	public class SoundCircle
	{
	}
}
