using Microsoft.Xna.Framework;
using TexturePackingRuntime;

namespace Medusa
{
	/// <summary>
	/// A mark left on the level (bullet hole, scorch), drawn from the decal sheet.
	/// </summary>
	public class Decal
	{
		public TextureBounds Texture;
		public Vector2 Position;
		public float Rotation;
		public float Scale;
		public double Time;
	}
}
