using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using TexturePackingRuntime;

namespace Medusa
{
	/// <summary>
	/// A packed texture and its named regions.
	/// </summary>
	public class TextureDictionary
	{
		public Texture2D Texture;
		public Dictionary<string, TextureBounds> TextureCollection = new Dictionary<string, TextureBounds>();

		public TextureBounds this[string name]
		{
			get { return TextureCollection[name]; }
		}
	}
}
