// Replacement for the Mercury particle library (namespace ProjectMercury): own minimal code written from the game's calls.
// Content reader for effect .xnb files: the payload is one string holding the effect's XML (see EffectXnb.md).
using System.IO;
using Microsoft.Xna.Framework.Content;

namespace ProjectMercury
{
	public class ParticleEffectReader : ContentTypeReader<ParticleEffect>
	{
		protected override ParticleEffect Read(ContentReader input, ParticleEffect existingInstance)
		{
			var effect = (ParticleEffect)Util.GetXmlSerializer<ParticleEffect>().Deserialize(new StringReader(input.ReadString()));
			if (string.IsNullOrEmpty(effect.Name))
				effect.Name = Path.GetFileName(input.AssetName.Replace('\\', '/'));
			return effect;
		}
	}
}
