/*
 * Holds one light's settings: the public fields without XmlIgnore are what XmlSerializer reads
 * from and writes to file, and the XmlIgnore fields are run-time state that starts at its
 * defaults. Both constructors draw a random RandTimeOffset between 0 and 1000, since the copy
 * constructor chains to the parameterless one, so every instance, whether copied or deserialised,
 * gets its own draw.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Spine;

namespace Medusa
{
	/// <summary>
	/// A point or directional light, as read from class, settings and light scheme files. Each
	/// light in play is a copy held by a light game object.
	/// </summary>
	[Serializable]
	public class Light
	{
		public LightType Type;
		/// <summary>
		/// Lights start enabled: XmlSerializer sets only the elements a file contains, so a file
		/// without IsEnabled keeps this true.
		/// </summary>
		public bool IsEnabled = true;
		public Vector3 Position;
		public Vector3 Direction;
		public Vector4 Color;
		public Vector4 SpecularColor;
		public float Shininess;
		public float InnerConeAngle;
		public float OuterConeAngle;

		public float Radius;
		public float MinRadius;
		public float MaxRadius;
		public float RadiusModifier;
		public bool OscillateRadius;
		public float RadiusCycleScale;
		public bool RemoveOnZeroRadius;

		public float Strength;
		public float MinStrength;
		public float MaxStrength;
		public float StrengthModifier;
		public bool OscillateStrength;
		public float StrengthCycleScale;
		public bool RemoveOnZeroStrength;

		public bool UseOwnTime;
		public float TimeOffset;
		public bool DisableRandomTime;

		public string FollowBoneName;
		public bool FollowBoneRotation;
		public bool FollowOwnRotation;

		public bool UseSpatialSystem;
		public int BoundingBoxUpdateRate;

		[XmlIgnore]
		public float Time;
		[XmlIgnore]
		public float RandTimeOffset;
		[XmlIgnore]
		public Vector3 CurrentDirection;
		[XmlIgnore]
		public Rectangle Rect;
		[XmlIgnore]
		public float StartingRadius;
		[XmlIgnore]
		public bool StartingValuesSet;
		[XmlIgnore]
		public Bone FollowBone;
		[XmlIgnore]
		public Entity FollowEntity;

		/// <summary>
		/// XmlSerializer needs this public parameterless constructor to build a Light before it
		/// fills in the fields.
		/// </summary>
		public Light()
		{
			RandTimeOffset = MiscFunc.RandomBetween(0f, 1000f);
		}

		/// <summary>
		/// Copies the settings of a light read from a file; the run-time state starts fresh.
		/// </summary>
		public Light(Light source) : this()
		{
			// RandTimeOffset is not copied: the copy keeps the value its chained constructor just
			// drew, so it does not share the source's offset.
			Type = source.Type;
			IsEnabled = source.IsEnabled;
			// Vector3 and Vector4 are structs, so the copy gets its own values, and later changes
			// to one light leave the other alone.
			Position = source.Position;
			Direction = source.Direction;
			Color = source.Color;
			SpecularColor = source.SpecularColor;
			Shininess = source.Shininess;
			InnerConeAngle = source.InnerConeAngle;
			OuterConeAngle = source.OuterConeAngle;

			Radius = source.Radius;
			MinRadius = source.MinRadius;
			MaxRadius = source.MaxRadius;
			RadiusModifier = source.RadiusModifier;
			OscillateRadius = source.OscillateRadius;
			RadiusCycleScale = source.RadiusCycleScale;
			RemoveOnZeroRadius = source.RemoveOnZeroRadius;

			Strength = source.Strength;
			MinStrength = source.MinStrength;
			MaxStrength = source.MaxStrength;
			StrengthModifier = source.StrengthModifier;
			OscillateStrength = source.OscillateStrength;
			StrengthCycleScale = source.StrengthCycleScale;
			RemoveOnZeroStrength = source.RemoveOnZeroStrength;

			UseOwnTime = source.UseOwnTime;
			TimeOffset = source.TimeOffset;
			DisableRandomTime = source.DisableRandomTime;

			// Only the name is copied; FollowBone and FollowEntity are not, so on the copy they
			// start null.
			FollowBoneName = source.FollowBoneName;
			FollowBoneRotation = source.FollowBoneRotation;
			FollowOwnRotation = source.FollowOwnRotation;

			UseSpatialSystem = source.UseSpatialSystem;
			BoundingBoxUpdateRate = source.BoundingBoxUpdateRate;
		}
	}
}
