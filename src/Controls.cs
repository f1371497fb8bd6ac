using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// A player's control state for one frame: what PlayerInput read and PlayerMovement acts on.
	/// </summary>
	public struct Controls
	{
		/// <summary>Wanted direction of travel, at most length 1 (-Y is up).</summary>
		public Vector2 Move;
		public bool Boost;
	}
}
