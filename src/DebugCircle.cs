using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// A circle the debug overlay shows until Time (real time): a sound's reach or an explosion's.
	/// </summary>
	public class DebugCircle
	{
		public Vector2 Position;
		public float Radius;
		public bool Sound;
		public double Time;
	}
}
