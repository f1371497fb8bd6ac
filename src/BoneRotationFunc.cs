using Spine;

namespace Medusa
{
	/// <summary>
	/// Turns a character's bone towards the look rotation.
	/// </summary>
	public delegate void BoneRotationFunc(Character C, Bone B, double LookR);
}
