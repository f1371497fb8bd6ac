// Replacement for the Mercury particle library (namespace ProjectMercury.Emitters): own minimal code written from the game's calls.
// Emitters: release settings, the particle buffer, and the point, cone and line release shapes.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using ProjectMercury.Modifiers;

namespace ProjectMercury.Emitters
{
	public enum EmitterBlendMode
	{
		Alpha,
		Add
	}

	/// <summary>
	/// Releases particles from a point in every direction. Values with a Variation partner
	/// are drawn from value ± variation / 2.
	/// </summary>
	public class Emitter
	{
		public string Name;
		/// <summary>Most particles alive at once; releases beyond it are dropped.</summary>
		public int Budget = 1000;
		/// <summary>Particle lifetime in seconds.</summary>
		public float Lifetime = 1f;
		public int ReleaseQuantity = 1;
		public float ReleaseSpeed;
		public float ReleaseSpeedVariation;
		public Vector3 ReleaseColour = Vector3.One;
		public float ReleaseOpacity = 1f;
		public float ReleaseScale = 32f;
		public float ReleaseScaleVariation;
		public float ReleaseRotation;
		public float ReleaseRotationVariation;
		/// <summary>Velocity added to every released particle.</summary>
		public Vector2 ReleaseImpulse;
		public string ParticleTextureAssetName;
		public EmitterBlendMode BlendMode;

		[XmlElement("ScaleModifier", typeof(ScaleModifier))]
		public List<Modifier> Modifiers = new List<Modifier>();

		[XmlIgnore]
		public Texture2D ParticleTexture;
		/// <summary>ReleaseImpulse and ReleaseScale as loaded, kept by Initialise.</summary>
		[XmlIgnore]
		public Vector2 ReleaseImpulseOriginal;
		[XmlIgnore]
		public float ReleaseScaleOriginal;
		/// <summary>Scale modifier values as loaded; the game fills these on first scaling.</summary>
		[XmlIgnore]
		public float ScaleModifierInitial;
		[XmlIgnore]
		public float ScaleModifierUltimate;

		internal Particle[] Particles;
		internal int ActiveParticlesCount;

		public void LoadContent(ContentManager content)
		{
			if (!string.IsNullOrEmpty(ParticleTextureAssetName))
				ParticleTexture = content.Load<Texture2D>(ParticleTextureAssetName);
		}

		public void Initialise()
		{
			if (Particles != null)
				return;
			Particles = new Particle[Budget];
			ReleaseImpulseOriginal = ReleaseImpulse;
			ReleaseScaleOriginal = ReleaseScale;
		}

		public void Trigger(Vector2 position, Random random, bool randomRotation)
		{
			if (Particles == null)
				Initialise();
			for (int i = 0; i < ReleaseQuantity && ActiveParticlesCount < Particles.Length; i++)
			{
				Vector2 offset, direction;
				GenerateOffsetAndDirection(random, out offset, out direction);
				ref Particle p = ref Particles[ActiveParticlesCount++];
				p.Position = position + offset;
				p.Velocity = direction * Vary(random, ReleaseSpeed, ReleaseSpeedVariation) + ReleaseImpulse;
				p.Age = 0f;
				p.Scale = Vary(random, ReleaseScale, ReleaseScaleVariation);
				p.Rotation = randomRotation ? (float)random.NextDouble() * MathHelper.TwoPi : Vary(random, ReleaseRotation, ReleaseRotationVariation);
				p.Colour = ReleaseColour;
				p.Opacity = ReleaseOpacity;
			}
		}

		/// <summary>
		/// Where a particle starts relative to the trigger point and its unit direction of travel.
		/// </summary>
		protected virtual void GenerateOffsetAndDirection(Random random, out Vector2 offset, out Vector2 direction)
		{
			offset = Vector2.Zero;
			direction = Util.RotateZ(Vector2.UnitX, (float)random.NextDouble() * MathHelper.TwoPi);
		}

		protected static float Vary(Random random, float value, float variation)
		{
			return value + variation * ((float)random.NextDouble() - 0.5f);
		}

		public void Update(float deltaSeconds)
		{
			int i = 0;
			while (i < ActiveParticlesCount)
			{
				ref Particle p = ref Particles[i];
				p.Age += deltaSeconds;
				if (p.Age >= Lifetime)
				{
					// The last live particle takes the dead one's slot.
					p = Particles[--ActiveParticlesCount];
					continue;
				}
				p.Position += p.Velocity * deltaSeconds;
				i++;
			}
			foreach (Modifier m in Modifiers)
				m.Process(Particles, ActiveParticlesCount, Lifetime);
		}
	}

	/// <summary>
	/// Releases from a point within ConeAngle radians around Direction.
	/// </summary>
	public class ConeEmitter : Emitter
	{
		public float Direction;
		public float ConeAngle;

		protected override void GenerateOffsetAndDirection(Random random, out Vector2 offset, out Vector2 direction)
		{
			offset = Vector2.Zero;
			direction = Util.RotateZ(Vector2.UnitX, Vary(random, Direction, ConeAngle));
		}
	}

	/// <summary>
	/// Releases from random points on a line of Length centred on the trigger point and turned
	/// by Angle, moving off it at a right angle to either side.
	/// </summary>
	public class LineEmitter : Emitter
	{
		public float Angle;
		public float Length;

		protected override void GenerateOffsetAndDirection(Random random, out Vector2 offset, out Vector2 direction)
		{
			Vector2 along = Util.RotateZ(Vector2.UnitX, Angle);
			offset = along * Length * ((float)random.NextDouble() - 0.5f);
			direction = new Vector2(-along.Y, along.X);
			if (random.Next(2) == 0)
				direction = -direction;
		}
	}
}
