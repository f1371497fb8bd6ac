/*
 * Wraps one texture, passed in through the constructor and publicly writable.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
	public class Sprite
	{
		public Texture2D Texture;

		public Sprite(Texture2D texture)
		{
			Texture = texture;
		}
	}
}
