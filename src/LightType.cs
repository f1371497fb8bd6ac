/*
 * The two kinds of Light; Point is 0, so it is the default.
 */
namespace Medusa
{
	public enum LightType
	{
		Point,
		Directional
	}
}
