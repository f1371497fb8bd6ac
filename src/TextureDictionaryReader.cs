using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using TexturePackingRuntime;

namespace Medusa
{
	/// <summary>
	/// Reads an atlas .xnb (Content.Load&lt;TextureDictionary&gt;): the region count, each region's name and
	/// rectangle (x, y, width, height), then the page texture.
	/// </summary>
	public class TextureDictionaryReader : ContentTypeReader<TextureDictionary>
	{
		protected override TextureDictionary Read(ContentReader input, TextureDictionary existingInstance)
		{
			TextureDictionary dictionary = new TextureDictionary();
			int count = input.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				string name = input.ReadString();
				dictionary.TextureCollection[name] = new TextureBounds { Location = new Rectangle(input.ReadInt32(), input.ReadInt32(), input.ReadInt32(), input.ReadInt32()) };
			}
			dictionary.Texture = input.ReadObject<Texture2D>();
			return dictionary;
		}
	}
}
