// Replacement for the BrashMonkeySpriter runtime (namespaces BrashMonkeySpriter.Content and .Spriter): own minimal code
// written from the game's calls. Content reader for CharacterModel, and the CharacterMap the game only constructs.
//
// The .xnb is MonoGame's usual uncompressed container with one type reader,
// "BrashMonkeySpriter.Content.SpriterReader, Stubs", version 0, no shared resources; the asset itself is type reader
// index 1 followed by one string (7-bit encoded length, UTF-8) holding a text description, one statement a line:
//   entity <name>                                   starts an entity (CharacterModel.CreateAnimator picks one by name)
//   animation <name>                                starts an animation of the current entity
//   frame <texture> <milliseconds> [<x> <y> <w> <h>] adds a frame to the current animation: a texture asset named
//                                                   relative to the model's folder, shown for the given time, whole or
//                                                   only the given region of it
// Names hold no spaces; blank lines and lines starting with # are skipped. Durations must be positive and every
// animation needs at least one frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace BrashMonkeySpriter.Content
{
	public class SpriterReader : ContentTypeReader<CharacterModel>
	{
		protected override CharacterModel Read(ContentReader input, CharacterModel existingInstance)
		{
			string assetName = input.AssetName;
			int slash = Math.Max(assetName.LastIndexOf('/'), assetName.LastIndexOf('\\'));
			string folder = slash < 0 ? string.Empty : assetName.Substring(0, slash + 1);

			CharacterModel model = new CharacterModel();
			model.Content = input.ContentManager;
			List<KeyValuePair<string, List<SpriterFrame>>> entity = null;
			List<SpriterFrame> animation = null;
			foreach (string rawLine in input.ReadString().Split('\n'))
			{
				string line = rawLine.Trim();
				if (line.Length == 0 || line[0] == '#')
				{
					continue;
				}
				string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts[0] == "entity" && parts.Length == 2)
				{
					entity = new List<KeyValuePair<string, List<SpriterFrame>>>();
					model.Entities[parts[1]] = entity;
				}
				else if (parts[0] == "animation" && parts.Length == 2 && entity != null)
				{
					animation = new List<SpriterFrame>();
					entity.Add(new KeyValuePair<string, List<SpriterFrame>>(parts[1], animation));
				}
				else if (parts[0] == "frame" && (parts.Length == 3 || parts.Length == 7) && animation != null)
				{
					SpriterFrame frame = new SpriterFrame();
					frame.TextureName = folder + parts[1];
					frame.Milliseconds = double.Parse(parts[2], CultureInfo.InvariantCulture);
					if (frame.Milliseconds <= 0)
					{
						throw new InvalidDataException(assetName + ": frame duration must be positive: " + line);
					}
					if (parts.Length == 7)
					{
						frame.Region = new Rectangle(int.Parse(parts[3]), int.Parse(parts[4]), int.Parse(parts[5]), int.Parse(parts[6]));
					}
					animation.Add(frame);
				}
				else
				{
					throw new InvalidDataException(assetName + ": cannot read line: " + line);
				}
			}
			foreach (var animations in model.Entities.Values)
			{
				if (animations.Count == 0 || animations.Exists(a => a.Value.Count == 0))
				{
					throw new InvalidDataException(assetName + ": an entity or animation has no frames");
				}
			}
			return model;
		}
	}
}

namespace BrashMonkeySpriter.Spriter
{
	/// <summary>The game only constructs one, to keep the library referenced; it holds nothing.</summary>
	public class CharacterMap
	{
	}
}
