/*
 * Kinds of mesh effect: several forms of beam, a circle and a cone.
 */
namespace Medusa
{
	public enum MeshEffectType
	{
		Beam,
		ChainBeam,
		SmoothChainBeam,
		SplitBeam,
		Circle,
		Cone,
	}
}
