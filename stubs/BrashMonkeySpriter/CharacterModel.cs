// Replacement for the BrashMonkeySpriter runtime (namespace BrashMonkeySpriter): own minimal code written from the game's calls.
// A frame-by-frame sprite model for the dialog portrait's lip-sync: named entities, each with named looping
// animations made of frames (a texture or a region of one, shown for some milliseconds). The content reader
// in SpriterReader.cs builds it; textures are loaded the first time a frame is drawn.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace BrashMonkeySpriter
{
	public class CharacterModel
	{
		internal ContentManager Content;
		/// <summary>Entity name to its animations, each a name and its frames, in file order.</summary>
		internal readonly Dictionary<string, List<KeyValuePair<string, List<SpriterFrame>>>> Entities = new Dictionary<string, List<KeyValuePair<string, List<SpriterFrame>>>>();

		/// <summary>Animator for one entity of the model, playing its first animation.</summary>
		public CharaterAnimator CreateAnimator(string entityName)
		{
			return new CharaterAnimator(this, Entities[entityName]);
		}
	}

	internal class SpriterFrame
	{
		/// <summary>Asset name for the ContentManager.</summary>
		public string TextureName;
		public Texture2D Texture;
		/// <summary>Part of the texture to show; null for all of it.</summary>
		public Rectangle? Region;
		public double Milliseconds;
	}

	/// <summary>Plays one entity's animations (the spelling of the name is the one the game uses).</summary>
	public class CharaterAnimator
	{
		public Vector2 Location;
		public float Rotation;
		public float Scale = 1f;
		public bool FlipX;
		public bool FlipY;
		public Color Color = Color.White;

		private readonly CharacterModel model;
		private readonly Dictionary<string, List<SpriterFrame>> animations = new Dictionary<string, List<SpriterFrame>>();
		private List<SpriterFrame> frames;
		private int frame;
		private double time;

		internal CharaterAnimator(CharacterModel model, List<KeyValuePair<string, List<SpriterFrame>>> entity)
		{
			this.model = model;
			foreach (var animation in entity)
			{
				animations[animation.Key] = animation.Value;
			}
			frames = entity[0].Value;
		}

		/// <summary>Starts the named animation from its first frame; throws KeyNotFoundException for an unknown name.</summary>
		public void ChangeAnimation(string name)
		{
			frames = animations[name];
			frame = 0;
			time = 0;
		}

		/// <summary>Advances the animation by the given milliseconds, looping at its end.</summary>
		public void Update(double milliseconds)
		{
			time += milliseconds;
			while (time >= frames[frame].Milliseconds)
			{
				time -= frames[frame].Milliseconds;
				frame = (frame + 1) % frames.Count;
			}
		}

		/// <summary>Draws the current frame centred on Location, with the set rotation, scale, flips and colour.</summary>
		public void Draw(SpriteBatch spriteBatch)
		{
			SpriterFrame current = frames[frame];
			if (current.Texture == null)
			{
				current.Texture = model.Content.Load<Texture2D>(current.TextureName);
			}
			Rectangle region = current.Region ?? current.Texture.Bounds;
			SpriteEffects effects = (FlipX ? SpriteEffects.FlipHorizontally : SpriteEffects.None) | (FlipY ? SpriteEffects.FlipVertically : SpriteEffects.None);
			spriteBatch.Draw(current.Texture, Location, region, Color, Rotation, new Vector2(region.Width, region.Height) / 2, Scale, effects, 0f);
		}
	}
}
