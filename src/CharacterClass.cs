/*
 * Holds the settings that all characters of one kind share, as plain public fields. XmlSerializer
 * fills them when Classes.LoadCharacterFile reads Content\Characters\<key>.xml. The loader then
 * stores the result in Classes.CharacterClasses under that key. Comments group the fields into
 * player suit, body, look and sound, weapons and contact damage, AI and movement, and abilities.
 * The class has no logic of its own, so any rule about these values is kept by the code that reads
 * them.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using TexturePackingRuntime;

namespace Medusa
{
	/// <summary>
	/// A character class as read from its class file: the data every character of that kind shares.
	/// </summary>
	[Serializable]
	public class CharacterClass
	{
		/// <summary>
		/// Classes.LoadCharacterFile sets this to the registry key it loaded the file under (for
		/// example "Players\Gunhead"). That replaces any value the XML gave, so it always matches
		/// the dictionary key.
		/// </summary>
		public string Classfile;
		public CharacterType Type;
		public PlayerType PlayerType;
		public string DisplayName;
		public string Description;
		public bool DevOnly;
		public int ArtifactCost;

		// Player suits
		public int StartHull;
		public int MaxHull;
		public List<string> StartLoadOut;
		public List<int> StartLoadOutAmounts;
		public List<string> StartLoadOutBase;
		public List<string> StartItemLoadOut;
		public List<string> PassiveItems;
		public List<SkinAtlas> SkinAtlases;

		// Body
		public float Health;
		public float Width;
		public float Height;
		public float Density;
		public float Inertia;
		public bool RectangleBody;
		public bool Static;
		public float WallFixtureScale;
		public float LinearDamping;
		public float AngularDamping;
		/// <summary>
		/// When the XML leaves out one of these elements, the field keeps its initializer. These
		/// multipliers, like the other fields below that start at 1f, then leave the value they
		/// scale unchanged rather than zeroing it.
		/// </summary>
		public float LinearDampingNoAirControlMultiply = 1f;
		public float AngularDampingNoAirControlMultiply = 1f;
		public float InertiaNoAirControlMultiply = 1f;
		public float HealthBarScale;
		public float InteractionDistance;
		public bool NoOffscreen;
		public bool IgnoreAllCollision;
		public bool IgnoreBrushCollision;
		public bool IgnoreSystemCollision;
		public bool IgnoreSameTeamCollision;
		public bool IgnoreFluid;
		public bool NonBoundingBoxCollisionsEnabled;
		public string HitBox;
		public bool AllowGrapple;
		public EntityHazardType HazardType;

		// Look and sound
		public string SpineAnimation;
		public string SpineAnimationSkin;
		public float SpineAnimationScale = 1f;
		public string SpineAtlas;
		public Vector2 AnimationOffset;
		public string DeathAnimation;
		public string CharacterAmbientSound;
		public Light Light;
		public Light AimingLight;
		public Light ThrusterLight;
		public List<TailEffect> TailEffects;
		/// <summary>
		/// XmlIgnore keeps this texture out of the class file, so a newly deserialized class has it
		/// null.
		/// </summary>
		[XmlIgnore]
		public TextureBounds SidebarTexture;

		// Weapons and contact damage
		public string Weapon1;
		public string Weapon2;
		public string Weapon3;
		public string Weapon4;
		public bool Weapon1FireDisabled;
		public bool ShieldedTurret;
		public float DamageOnContact;
		public float DamageOnContactForce;
		public float DamageOnContactNoAirControlTime;
		public float MinFireBoneRecoilDelay;
		public float AimSpeedRestore;
		public float BodyRotateToFocusPercent;
		public string AimingBeamClassfile;
		public string OnFireBeamClassfile;
		public float LaserGrowth;
		public float AlarmDistance;

		// AI and movement
		public float MinCombatDistance;
		public float FieldOfVision;
		public float FieldOfVisionClose;
		public float AI_AimSpeed;
		public float AI_SearchTime;
		public float AI_SearchTimeAlarmMultiply = 1f;
		public bool AI_DisableFindEnemy;
		public bool AI_DisableReturn;
		public bool AIJukeCombatMovement;
		public bool DisableOffscreenAI;
		public float BaseMovementForce;
		public float ForceMultiply_Fly = 1f;
		public float ForceMultiply_Fly_Offscreen = 1f;
		public float Maxspeed_Fly;
		public float Maxspeed_Fly_Offscreen;
		public float WanderSpeedMod = 1f;
		public float ToWaypointTimeMultiply = 1f;
		public bool Swarmer;
		public bool SwarmDisableSetGoal;
		public float SwarmFireRate;

		// Abilities
		public float AbilityDelay;
		public float SecondaryAbilityDelay;
		public float HealAmount;
		public float HealDelay;
		public float HealRange;
		public int NumCharsToSpawn;
		public bool DroneFactory;
		public bool SentryFactory;
		public int FactoryAmount;
		public float SawbladeLaunchDelay;
		public float SawbladeLaunchForce;
		public float SawbladeSpinAmount;
		public float SawbladeMaxSpin;
		public float DieAfter;
		public float RandDieAfter;
		public bool RecoverItemOnInteract;
		public bool StoreHealthOnRecover;
	}
}
