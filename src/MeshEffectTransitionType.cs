/*
 * Three transition states for a mesh effect: none, in and out.
 */
namespace Medusa
{
	public enum MeshEffectTransitionType
	{
		None,
		In,
		Out,
	}
}
