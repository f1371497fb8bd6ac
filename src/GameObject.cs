/*
 * Extends Entity with the state of one placed object of a class. Only eight fields of its own
 * reach the XML: Classfile, Trigger, Locked, Sealed, Fixed, FlippedHorizontal, FlipVertical and
 * WaypointIDList; every other field is marked XmlIgnore. The serializer builds each object through
 * the parameterless constructor and then assigns the saved fields, so values in the XML replace
 * the constructor's Type, Layer and Team. Skipped fields keep their initializers, Scale 1 and
 * BoneTargetIndex -1. The class holds data only, and its single method is the constructor.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Nuclex.UserInterface;
using Spine;
using Medusa.Physics.Common;
using Medusa.Physics.Dynamics;
using TexturePackingRuntime;

namespace Medusa
{
	/// <summary>
	/// An entity driven by a game object class: props, doors, systems, stations, projectiles,
	/// lights, hazards, waypoints and the rest. Level files store the class file and the placed
	/// fields; the class and all run-time state are set up by the engine.
	/// </summary>
	[Serializable]
	public class GameObject : Entity
	{
		/// <summary>
		/// Only this string is saved; the Class object is skipped by the serializer, so it is null
		/// on a loaded object until something assigns it.
		/// </summary>
		public string Classfile;
		public string Trigger;
		public bool Locked;
		public bool Sealed;
		// Placed debris that stays where it is (its body is made static).
		public bool Fixed;
		/// <summary>
		/// Skipped by the serializer even though Locked beside it is saved, so after loading it
		/// reads false until assigned.
		/// </summary>
		[XmlIgnore]
		public bool LockedAtStart;
		/// <summary>
		/// The XML element names follow these field names as written, so renaming either field
		/// means level files written with the old name no longer fill it.
		/// </summary>
		public bool FlippedHorizontal;
		public bool FlipVertical;
		/// <summary>
		/// Created empty by its initializer, so a freshly built object holds a list, not null. Only
		/// these long ids are saved; the GameObject list WaypointList is skipped.
		/// </summary>
		public List<long> WaypointIDList = new List<long>();

		[XmlIgnore]
		public GameObjectClass Class;
		/// <summary>
		/// A further EntityFunc hook added by this class alongside those inherited from Entity; it
		/// is null until assigned.
		/// </summary>
		[XmlIgnore]
		public EntityFunc Animation;
		[XmlIgnore]
		public InteractFunc Interact;
		[XmlIgnore]
		public Light Light;

		[XmlIgnore]
		public Texture2D Texture;
		[XmlIgnore]
		public Texture2D TextureSheet;
		[XmlIgnore]
		public TextureBounds NormalmapTextureBounds;
		[XmlIgnore]
		public Texture2D CollisionTexture;
		/// <summary>
		/// Like every other list and array field here except WaypointIDList, this starts null until
		/// assigned.
		/// </summary>
		[XmlIgnore]
		public List<Vertices> VertexArray;
		[XmlIgnore]
		public Vector2 Origin;
		/// <summary>
		/// Starts at 1 rather than 0 and is not saved, so every new or loaded object begins at 1.
		/// </summary>
		[XmlIgnore]
		public float Scale = 1f;
		[XmlIgnore]
		public Color OriginalBeamColor;
		[XmlIgnore]
		public float RefractionAlpha;
		[XmlIgnore]
		public float RefractionAlphaMod;
		[XmlIgnore]
		public float CurrentInteractOutlineAlpha;
		[XmlIgnore]
		public float TargetInteractOutlineAlpha;
		[XmlIgnore]
		public List<MeshEffect> MeshEffects;
		[XmlIgnore]
		public bool DrawShield;
		[XmlIgnore]
		public float FadeOutStart;
		[XmlIgnore]
		public float FadeOutEnd;
		/// <summary>
		/// Timing fields here mix double (RemoveAtTime, NoInteractWithTime, NextAlarm) and float
		/// (FadeOutStart, NextFire); comparing a float with a double converts the float to double
		/// first.
		/// </summary>
		[XmlIgnore]
		public double RemoveAtTime;
		[XmlIgnore]
		public bool OffScreenRemove;
		[XmlIgnore]
		public bool UseSpatialSystem;
		[XmlIgnore]
		public int BoundingBoxUpdateRate;
		[XmlIgnore]
		public bool ForceBoundingBoxUpdate;
		[XmlIgnore]
		public string SectionName;
		[XmlIgnore]
		public bool SectionFlipH;
		[XmlIgnore]
		public bool SectionFlipV;
		[XmlIgnore]
		public float SectionRotated;

		[XmlIgnore]
		public string[] Animations;
		[XmlIgnore]
		public double CustomAnimationTime;
		[XmlIgnore]
		public string FactorySpawnPropAnimation;
		[XmlIgnore]
		public Bone BoneToFollow;
		[XmlIgnore]
		public Entity BoneOwner;
		[XmlIgnore]
		public bool FollowBoneRotation;
		[XmlIgnore]
		public float FollowBoneRotationOffset;
		[XmlIgnore]
		public Bone BoneFollowingSelf;
		[XmlIgnore]
		public bool BoneFollowingSelfRotation;
		[XmlIgnore]
		public float BoneFollowingSelfRotationOffset;
		[XmlIgnore]
		public string[] BoneTargets;
		/// <summary>
		/// Starts at -1, below any valid index into BoneTargets, and is not saved, so a loaded
		/// object also starts there.
		/// </summary>
		[XmlIgnore]
		public int BoneTargetIndex = -1;
		[XmlIgnore]
		public Slot GibSlot;
		[XmlIgnore]
		public List<Vector2> GibParentOffsets;
		[XmlIgnore]
		public Bone VerletPinBone;
		[XmlIgnore]
		public VerletPoint[] VerletPoints;
		[XmlIgnore]
		public float VerletSinOffset;

		[XmlIgnore]
		public Body BodyToFollow;
		[XmlIgnore]
		public Vector2 BodyToFollowLocal;
		[XmlIgnore]
		public Entity EntToFollow;
		[XmlIgnore]
		public Body[] ChildBodies;
		[XmlIgnore]
		public List<GameObject> ExtraLightObjects;

		[XmlIgnore]
		public float Timer;
		[XmlIgnore]
		public float NextHitWallEffect;
		[XmlIgnore]
		public bool CrusherPistonEnabled;
		[XmlIgnore]
		public bool TimerSet;
		[XmlIgnore]
		public bool Used;
		[XmlIgnore]
		public int UsedAmount;
		[XmlIgnore]
		public bool Broken;
		[XmlIgnore]
		public bool ForceKill;
		[XmlIgnore]
		public bool IsOpen;
		[XmlIgnore]
		public bool RotatingWallObject;
		[XmlIgnore]
		public bool HealthRegenEnabled;
		[XmlIgnore]
		public double NextHealthRegen;
		[XmlIgnore]
		public bool InteractDisabled;
		[XmlIgnore]
		public double NoInteractWithTime;
		[XmlIgnore]
		public bool SoundOff;
		/// <summary>
		/// Four separate cue slots, Sound to Sound4, each null until assigned.
		/// </summary>
		[XmlIgnore]
		public Cue Sound;
		[XmlIgnore]
		public Cue Sound2;
		[XmlIgnore]
		public Cue Sound3;
		[XmlIgnore]
		public Cue Sound4;
		[XmlIgnore]
		public double NextAlarm;
		[XmlIgnore]
		public float NextTimerSound;
		[XmlIgnore]
		public double IgnoreHitsTime;
		[XmlIgnore]
		public Character LastAttacker;
		[XmlIgnore]
		public bool DisableExplodeOnRemove;
		[XmlIgnore]
		public bool DisableSpawnOnRemove;
		[XmlIgnore]
		public float DisableEffectsAt;
		[XmlIgnore]
		public bool SpawnOnDamagedUsed;
		[XmlIgnore]
		public float NextParticleEffect;
		[XmlIgnore]
		public float NextDebrisEffect;
		[XmlIgnore]
		public float NextDamage;
		[XmlIgnore]
		public float NextAbility;
		[XmlIgnore]
		public bool ImmuneToSlowExplosions;
		[XmlIgnore]
		public Vector2 FindCharacterLastPosition;
		/// <summary>
		/// Separate from the inherited Focus; writing one leaves the other unchanged.
		/// </summary>
		[XmlIgnore]
		public Vector2 FocusRay;
		[XmlIgnore]
		public bool CanSeeTarget;
		[XmlIgnore]
		public float NextStationaryRayCast;
		[XmlIgnore]
		public float NextFire;
		/// <summary>
		/// One of several muzzle-name arrays. AlarmMuzzleNames, CoreMuzzleNames, FactoryMuzzleNames
		/// and RepairMuzzleNames are kept apart, each null until assigned.
		/// </summary>
		[XmlIgnore]
		public string[] MuzzleNames;
		[XmlIgnore]
		public Entity OwnerOriginal;
		[XmlIgnore]
		public InventoryItem OwnerInventoryItem;
		[XmlIgnore]
		public bool HitShield;
		[XmlIgnore]
		public bool ShieldDeactivating;
		[XmlIgnore]
		public float ShieldShineAt;
		[XmlIgnore]
		public float DisableShieldAt;
		[XmlIgnore]
		public float DeathAnimFinishTime;

		/// <summary>
		/// InteractionCodeProgress below is an int beside this array; with no initializers, the
		/// array starts null and the progress 0.
		/// </summary>
		[XmlIgnore]
		public InteractionCode[] InteractionCodes;
		[XmlIgnore]
		public int InteractionCodeProgress;
		[XmlIgnore]
		public string[] DoorInteractBoneNames;

		[XmlIgnore]
		public string TechPickup;
		[XmlIgnore]
		public float TechPickupAmmo;
		[XmlIgnore]
		public float TechPickupFullAmmo;
		[XmlIgnore]
		public int TechPickupItemQuantity;
		[XmlIgnore]
		public string ArtifactPickup;
		[XmlIgnore]
		public bool HasBeenPickedUp;
		[XmlIgnore]
		public bool CrateContentsSeen;
		[XmlIgnore]
		public bool IsSpraying;

		[XmlIgnore]
		public List<GameObject> WaypointList;
		[XmlIgnore]
		public float WaypointTempDist;
		[XmlIgnore]
		public bool EnemyAIWaypointClosed;
		[XmlIgnore]
		public bool PlayerWaypointClosed;

		[XmlIgnore]
		public bool Projectile;
		[XmlIgnore]
		public InventoryItem ProjectileWeapon;
		[XmlIgnore]
		public Entity ProjectileTarget;
		[XmlIgnore]
		public float ProjectileSpeed;
		[XmlIgnore]
		public Vector2 ProjectileStartVelocity;
		/// <summary>
		/// Starts at 0, not 1, since it has no initializer; a projectile built without setting it
		/// holds 0.
		/// </summary>
		[XmlIgnore]
		public float ProjectileDamageMultiplier;
		[XmlIgnore]
		public bool ProjectileRemoveOnCollision;
		[XmlIgnore]
		public int ProjectileCurrentRicochetCount;
		[XmlIgnore]
		public List<Entity> ProjectileCollidedList;
		[XmlIgnore]
		public float ProjectileSineCurrent;
		[XmlIgnore]
		public float ProjectileNextFollowTargetRotate;
		[XmlIgnore]
		public Vector2 FakeProjectile_Speed;
		[XmlIgnore]
		public Entity ImpactEntity;
		[XmlIgnore]
		public Vector2 ImpactPosition;
		[XmlIgnore]
		public Vector2 ImpactNormal;
		[XmlIgnore]
		public Vector2 CurrentRandTarget;
		[XmlIgnore]
		public float NextNewRandTarget;
		[XmlIgnore]
		public Vector2 LastWeaponTrailParticlePosition;
		[XmlIgnore]
		public bool ActivatePayloadAltPos;
		[XmlIgnore]
		public Vector2 AltPayloadPos;
		[XmlIgnore]
		public int RandStartValue;

		[XmlIgnore]
		public float NextHazardFire;
		[XmlIgnore]
		public float NextHazardFireReload;
		[XmlIgnore]
		public float NextMineDetonate;
		[XmlIgnore]
		public float NextFluidSpray;
		[XmlIgnore]
		public int SprayerCurrentParticleCount;
		[XmlIgnore]
		public int SprayerTotalParticleCount;
		[XmlIgnore]
		public float SlowExplosionRadius;
		[XmlIgnore]
		public float NextSlowExplosionDamage;
		[XmlIgnore]
		public List<Entity> NukeAffectedEnts;
		[XmlIgnore]
		public float NextZapFlail;
		[XmlIgnore]
		public bool CageActive;
		[XmlIgnore]
		public bool CageOpening;
		[XmlIgnore]
		public bool CageClosing;
		[XmlIgnore]
		public Vector2 TripwireEnd;
		[XmlIgnore]
		public float VortexForce;
		[XmlIgnore]
		public float VortexRadius;
		[XmlIgnore]
		public List<Entity> VortexTeleportEntities;

		[XmlIgnore]
		public Entity WarpEntityToSpawn;
		[XmlIgnore]
		public int WarpEntitySeed;
		[XmlIgnore]
		public bool WarpObjectSpawned;
		[XmlIgnore]
		public bool WarpPositionOnWall;
		/// <summary>
		/// Starts at 0, unlike Scale, which its initializer sets to 1.
		/// </summary>
		[XmlIgnore]
		public float WarpSpawnerScale;
		[XmlIgnore]
		public List<Entity> WarpTeleportEntities;
		[XmlIgnore]
		public Entity WarpTeleportLocation;

		[XmlIgnore]
		public bool IsFailsafe;
		[XmlIgnore]
		public double NextSystemAbility;
		[XmlIgnore]
		public int NextSystemAbilityInt;
		[XmlIgnore]
		public GameObject AlarmByPreference;
		[XmlIgnore]
		public GameObject AlarmedByEffects;
		[XmlIgnore]
		public bool AlarmCanSee;
		[XmlIgnore]
		public bool AlarmCanFire;
		[XmlIgnore]
		public bool AlarmCanRotate;
		[XmlIgnore]
		public bool AlarmIsOpen;
		[XmlIgnore]
		public float AlarmCurrentRotation;
		[XmlIgnore]
		public float AlarmPreventCloseUntil;
		[XmlIgnore]
		public string[] AlarmMuzzleNames;
		[XmlIgnore]
		public GameObject ShieldedByPreference;
		[XmlIgnore]
		public GameObject SystemShieldedEffect;
		[XmlIgnore]
		public bool CoreCanFire;
		[XmlIgnore]
		public float CoreStopFiringAt;
		[XmlIgnore]
		public string CoreTurretAnimation;
		[XmlIgnore]
		public string[] CoreMuzzleNames;
		[XmlIgnore]
		public float NextCoreTurretSwitch;
		[XmlIgnore]
		public float AddedTurretRotation;
		[XmlIgnore]
		public bool SentryCanSee;
		[XmlIgnore]
		public bool SentryTrackingAllowed;
		[XmlIgnore]
		public bool SentryIsOpen;
		[XmlIgnore]
		public bool SentryIsCharging;
		[XmlIgnore]
		public bool SentryIsFiring;
		[XmlIgnore]
		public float SentryStartChargingAt;
		[XmlIgnore]
		public float SentryStopFiringAt;
		[XmlIgnore]
		public float SentryCloseSound;
		[XmlIgnore]
		public float SentryCurrentRotation;
		[XmlIgnore]
		public Vector2 SentryLastTargetPos;
		[XmlIgnore]
		public double DeactiveDelay;
		[XmlIgnore]
		public bool FactoryCanFire;
		[XmlIgnore]
		public string[] FactoryMuzzleNames;
		[XmlIgnore]
		public List<SpawnType> FactorySpawnOptions;
		[XmlIgnore]
		public SpawnType FactoryNextSpawnCharacter;
		[XmlIgnore]
		public GameObject FactorySpawnProp;
		[XmlIgnore]
		public bool RepairFireDrone;
		[XmlIgnore]
		public string[] RepairMuzzleNames;
		/// <summary>
		/// Starts at 0, unlike BoneTargetIndex, which starts at -1.
		/// </summary>
		[XmlIgnore]
		public int RepairCurrentMuzzleIndex;
		[XmlIgnore]
		public SwarmGroup RepairCurrentGroup;
		[XmlIgnore]
		public GameObject LastRepairing;
		[XmlIgnore]
		public float RepairedPercentage;
		[XmlIgnore]
		public float DroneRepairNextRegen;
		[XmlIgnore]
		public bool Shuffled;
		[XmlIgnore]
		public float NextShuffle;
		[XmlIgnore]
		public int DoorSystemDoorId;
		[XmlIgnore]
		public bool DoorSystemFailure;
		[XmlIgnore]
		public bool Door1Locked;
		[XmlIgnore]
		public bool Door2Locked;
		[XmlIgnore]
		public bool Door3Locked;
		[XmlIgnore]
		public List<Entity> LocationEntities;

		/// <summary>
		/// Parameterless, which the XmlSerializer needs in order to build objects while loading a
		/// level.
		/// </summary>
		public GameObject()
		{
			// These run before the serializer fills the fields, so Type and Layer from a level
			// file replace OBJECT and GAME. Without this line a new GameObject would have Type
			// NONE, the enum's zero value.
			this.Type = EntityType.OBJECT;
			this.Layer = Layer.GAME;
			// Like walls, objects belong to no team (-1) until the engine puts them on one
			// (systems, enemy hazards), so the player's shots and blades hit doors and targets.
			this.Team = -1;
		}
	}
}
