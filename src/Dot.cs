using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// One point of a trail: its quad and its fading alpha.
	/// </summary>
	public struct Dot
	{
		public Rectangle Rect;
		public float Alpha;
	}
}
