// Replacement for the Mercury particle library (namespace ProjectMercury): own minimal code written from the game's calls.
// The effect (a named set of emitters), its emitter collection and the particle record.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using ProjectMercury.Emitters;

namespace ProjectMercury
{
	/// <summary>
	/// One live particle. Scale is the drawn width in world units, Rotation in radians.
	/// </summary>
	public struct Particle
	{
		public Vector2 Position;
		public Vector2 Velocity;
		public float Age;
		public float Scale;
		public float Rotation;
		public Vector3 Colour;
		public float Opacity;
	}

	/// <summary>
	/// Emitters by index or name. Enumerable with foreach but not a collection type, so the
	/// XmlSerializer still writes the members of a derived effect.
	/// </summary>
	public class EmitterCollection
	{
		[XmlElement("Emitter", typeof(Emitter))]
		[XmlElement("ConeEmitter", typeof(ConeEmitter))]
		[XmlElement("LineEmitter", typeof(LineEmitter))]
		public List<Emitter> Emitters = new List<Emitter>();

		public Emitter this[int index]
		{
			get { return Emitters[index]; }
		}

		/// <summary>
		/// The emitter with this name, or null.
		/// </summary>
		public Emitter this[string name]
		{
			get { return Emitters.Find(e => e.Name == name); }
		}

		public List<Emitter>.Enumerator GetEnumerator()
		{
			return Emitters.GetEnumerator();
		}
	}

	/// <summary>
	/// A named set of emitters that release particles together. Load it through the content
	/// pipeline, then call LoadContent, Initialise, Trigger and Update.
	/// </summary>
	public class ParticleEffect : EmitterCollection
	{
		public string Name;

		/// <summary>
		/// Display units per unit of the trigger positions. The game triggers in its simulation
		/// units while emitters (offsets, lengths, speeds, sizes) and the render transform are in
		/// display units, so Trigger scales the position by this.
		/// </summary>
		public static float PositionScale = 1f;

		public int ActiveParticlesCount
		{
			get
			{
				int count = 0;
				foreach (Emitter e in Emitters)
					count += e.ActiveParticlesCount;
				return count;
			}
		}

		/// <summary>
		/// Loads every emitter's texture by its asset name.
		/// </summary>
		public void LoadContent(ContentManager content)
		{
			foreach (Emitter e in Emitters)
				e.LoadContent(content);
		}

		/// <summary>
		/// Allocates the particle buffers and keeps the loaded release values as the originals.
		/// Later calls change nothing.
		/// </summary>
		public void Initialise()
		{
			foreach (Emitter e in Emitters)
				e.Initialise();
		}

		public void Trigger(Vector2 position)
		{
			Trigger(position, Random.Shared, false);
		}

		/// <summary>
		/// Releases with randomness seeded by the value (the game passes an entity id), so the
		/// same seed gives the same spread.
		/// </summary>
		public void Trigger(Vector2 position, int seed)
		{
			Trigger(position, new Random(seed), false);
		}

		/// <summary>
		/// With randomRotation true each particle starts at a random angle instead of the
		/// emitter's release rotation (for sparks with no set direction).
		/// </summary>
		public void Trigger(Vector2 position, bool randomRotation)
		{
			Trigger(position, Random.Shared, randomRotation);
		}

		private void Trigger(Vector2 position, Random random, bool randomRotation)
		{
			foreach (Emitter e in Emitters)
				e.Trigger(position * PositionScale, random, randomRotation);
		}

		/// <summary>
		/// Ages, moves and modifies the live particles and frees the dead ones.
		/// </summary>
		public void Update(float deltaSeconds)
		{
			foreach (Emitter e in Emitters)
				e.Update(deltaSeconds);
		}
	}
}
