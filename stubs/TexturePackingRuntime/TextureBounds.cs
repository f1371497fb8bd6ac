// Replacement for the texture packing runtime (namespace TexturePackingRuntime): own minimal code written from the game's calls.
// One named image inside a packed texture sheet: its rectangle on the sheet.
using Microsoft.Xna.Framework;

namespace TexturePackingRuntime
{
	public class TextureBounds
	{
		/// <summary>Source rectangle on the sheet texture.</summary>
		public Rectangle Location;

		public int Width
		{
			get { return Location.Width; }
		}

		public int Height
		{
			get { return Location.Height; }
		}
	}
}
