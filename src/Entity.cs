/*
 * Defines the common record for placed level objects and the run-time state attached to them. The
 * XmlSerializer writes and reads only the eleven public fields from ID to PrefabOffset, plus those
 * of derived classes. The XmlInclude list lets a serializer declared for Entity handle the six
 * listed subclasses. Every other field carries XmlIgnore, so after loading it holds its type's
 * default or its initializer, such as OffScreen true and AimSpeedFactor 1. Behaviour lives in the
 * EntityFunc delegate fields, which the class never calls itself, and its one method returns
 * Position.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Spine;
using Medusa.Physics.Dynamics;
using TexturePackingRuntime;

namespace Medusa
{
	/// <summary>
	/// Anything placed in a level: the base of characters, game objects, brushes, sound and
	/// particle entities. Level files store the placed fields; everything the engine sets up at
	/// run time is left out of the XML.
	/// </summary>
	[Serializable]
	[XmlInclude(typeof(Character))]
	[XmlInclude(typeof(GameObject))]
	[XmlInclude(typeof(Brush))]
	[XmlInclude(typeof(SoundEffectEnt))]
	[XmlInclude(typeof(ParticleEnt))]
	[XmlInclude(typeof(Collision))]
	public class Entity
	{
		public int ID;
		/// <summary>
		/// Saved with the level, so a loaded entity ends up with the file's value rather than one
		/// set in a constructor. GameObject's constructor sets OBJECT, and the XML value replaces
		/// it after construction.
		/// </summary>
		public EntityType Type;
		public Layer Layer;
		/// <summary>
		/// Saved as a string; it stays null when the file has no element for it, because the
		/// serializer leaves out null strings when writing.
		/// </summary>
		public string Tag;
		public Vector2 Position;
		public float Rotation;
		public float Width;
		public float Height;
		public Color Color;
		/// <summary>
		/// A plain int with no range check here; GameObject starts it at -1.
		/// </summary>
		public int Team;
		public Vector2 PrefabOffset;

		[XmlIgnore]
		public bool Added;
		[XmlIgnore]
		public bool Removed;
		[XmlIgnore]
		public bool ToUpdate;
		[XmlIgnore]
		public bool KeepUpdatingGrid;
		/// <summary>
		/// Entities start off screen; the engine brings those near the camera on screen.
		/// </summary>
		[XmlIgnore]
		public bool OffScreen = true;
		[XmlIgnore]
		public bool NoOffscreen;
		/// <summary>
		/// The body was switched off for being off screen (at level load or on leaving the screen),
		/// so coming on screen switches it on again.
		/// </summary>
		[XmlIgnore]
		public bool BodyCulled;
		[XmlIgnore]
		public float NoOffscreenRemoveUntil;
		/// <summary>
		/// StartTime and RemoveTime are doubles, while timers such as NoOffscreenRemoveUntil are
		/// floats, so mixing them in one expression widens the float to double.
		/// </summary>
		[XmlIgnore]
		public double StartTime;
		[XmlIgnore]
		public double RemoveTime;
		[XmlIgnore]
		public Vector2 StartPosition;
		[XmlIgnore]
		public float StartRotation;
		[XmlIgnore]
		public int OriginalTeam;
		[XmlIgnore]
		public float OriginalDensity;

		/// <summary>
		/// Typed links to subclass objects, each null until assigned. FlakTurretFunc reads
		/// Ent.Character and dereferences it at once, so a flak turret needs it set before its
		/// hooks run.
		/// </summary>
		[XmlIgnore]
		public Character Character;
		[XmlIgnore]
		public GameObject GameObject;
		[XmlIgnore]
		public Brush Brush;
		[XmlIgnore]
		public Entity Owner;
		[XmlIgnore]
		public InventorySlot OwnerSlot;
		[XmlIgnore]
		public Entity Parent;
		/// <summary>
		/// There is no initializer, so it is null on every new or loaded entity until a list is
		/// assigned. The same holds for every other list, array and dictionary field of this class.
		/// </summary>
		[XmlIgnore]
		public List<GameObject> Children;
		[XmlIgnore]
		public Inventory Inventory;
		[XmlIgnore]
		public GameObject Section;
		[XmlIgnore]
		public LevelSection FromLevelSection;
		[XmlIgnore]
		public List<Entity> InSection;

		/// <summary>
		/// Each hook receives its own entity as the argument, so one static method with the
		/// EntityFunc signature, such as FlakTurretFunc.FlakTurretUpdate, can be shared by every
		/// entity of a kind. An unassigned hook is null.
		/// </summary>
		[XmlIgnore]
		public EntityFunc Start;
		[XmlIgnore]
		public EntityFunc Update;
		[XmlIgnore]
		public EntityFunc OffScreenUpdate;
		[XmlIgnore]
		public EntityFunc Draw;
		[XmlIgnore]
		public EntityFunc UpdateGrid;
		[XmlIgnore]
		public EntityFunc AnimationRotate;
		[XmlIgnore]
		public EventDelegate AnimationEvent;

		[XmlIgnore]
		public Body Body;
		[XmlIgnore]
		public CustomBoundingBox BoundingBox;
		[XmlIgnore]
		public AudioEmitter Emitter;
		[XmlIgnore]
		public Texture2D NormalmapTexture;
		[XmlIgnore]
		public TextureBounds TextureBounds;
		[XmlIgnore]
		public bool EmissivesDisabled;
		[XmlIgnore]
		public Zap Zap;

		[XmlIgnore]
		public Skeleton skeleton;
		[XmlIgnore]
		public SkeletonBounds bounds;
		[XmlIgnore]
		public AnimationState AnimationState;
		[XmlIgnore]
		public AnimationStateData AnimationStateData;
		[XmlIgnore]
		public AnimState AnimState;
		[XmlIgnore]
		public Dictionary<string, float> BoneOffsets;
		[XmlIgnore]
		public Dictionary<string, Vector2> BonePosOffsets;
		[XmlIgnore]
		public Bone Bone_Fan;
		[XmlIgnore]
		public Bone Bone_Laser;
		[XmlIgnore]
		public Bone Bone_ParticleEffect;
		[XmlIgnore]
		public bool FacingLeft;
		[XmlIgnore]
		public bool PreviousFacingLeft;
		[XmlIgnore]
		public bool OriginalFlipX;
		[XmlIgnore]
		public bool IsFlashing;
		[XmlIgnore]
		public float NoFlashingUntil;
		[XmlIgnore]
		public bool Teleporting;

		[XmlIgnore]
		public float Health;
		[XmlIgnore]
		public float ShowHealthAlpha;
		[XmlIgnore]
		public float StunTime;
		[XmlIgnore]
		public float HazardDisabledTime;
		[XmlIgnore]
		public double LastHit;
		[XmlIgnore]
		public bool ImmuneToExplosions;
		[XmlIgnore]
		public bool ImmuneToFluid;
		[XmlIgnore]
		public bool ImmuneToProjectiles;
		[XmlIgnore]
		public bool AllowVortexWarp;
		[XmlIgnore]
		public GameObject NukedBy;
		[XmlIgnore]
		public GameObject ShieldedBy;
		[XmlIgnore]
		public GameObject AlarmBy;
		[XmlIgnore]
		public Entity ShieldFollowEntity;
		[XmlIgnore]
		public List<PowerupEffect> PowerupEffects;
		[XmlIgnore]
		public List<Entity> ZappedEntities;

		[XmlIgnore]
		public List<int> ParticlesAffecting;
		[XmlIgnore]
		public int NumSlimeParticles;
		[XmlIgnore]
		public double NextLiquidHurt;

		[XmlIgnore]
		public bool ContinuousInteraction;
		[XmlIgnore]
		public float InteractionDistance;
		[XmlIgnore]
		public Character InteractBy;
		[XmlIgnore]
		public Character LastInteractBy;
		[XmlIgnore]
		public GameObject LightObject;
		[XmlIgnore]
		public bool HasRefractiveItems;

		[XmlIgnore]
		public Vector2 Focus;
		[XmlIgnore]
		public float FocusRotation;
		/// <summary>
		/// Starts at 1, not 0. Since the serializer skips this field, the initializer is the value
		/// every new or loaded entity begins with.
		/// </summary>
		[XmlIgnore]
		public float AimSpeedFactor = 1f;
		[XmlIgnore]
		public Character FindCharacter;
		[XmlIgnore]
		public List<SearchTarget> SearchTargets;
		[XmlIgnore]
		public double NextFindEnemyRayCast;
		[XmlIgnore]
		public double NextRetreatRayCast;
		[XmlIgnore]
		public double AIRetreatTime;
		[XmlIgnore]
		public double NoAIAimingTime;
		[XmlIgnore]
		public double NoFiringTime;
		[XmlIgnore]
		public double NoMovingTime;
		[XmlIgnore]
		public double NoAirControlTime;
		[XmlIgnore]
		public double MovementMultiplyAfterFiringTime;
		[XmlIgnore]
		public float MovementMultiplyAfterFiringAmount;
		[XmlIgnore]
		public Character LastMrFixItHealer;
		[XmlIgnore]
		public double LastMrFixItHealerTime;

		[XmlIgnore]
		public InventoryItem LastItemFired;
		[XmlIgnore]
		public double LastFire;
		[XmlIgnore]
		public string LastMuzzle;
		[XmlIgnore]
		public Vector2 LastRayEnd;
		[XmlIgnore]
		public float NextItemUse;
		[XmlIgnore]
		public string ReleaseSound;
		[XmlIgnore]
		public double ReleaseSoundTime;
		[XmlIgnore]
		public float LaserLength;
		[XmlIgnore]
		public List<GameObject> AimingBeams;
		[XmlIgnore]
		public List<GameObject> FireBeams;

		[XmlIgnore]
		public bool PlayerStartingShip;
		[XmlIgnore]
		public bool EnemyDeactivated;
		[XmlIgnore]
		public bool HighlightNameDirty;
		[XmlIgnore]
		public bool HighlightDescDirty;

		[XmlIgnore]
		public SwarmGroup MemberSwarmGroup;
		[XmlIgnore]
		public bool SwarmBehaviorEnabled;
		[XmlIgnore]
		public Vector2 SwarmPosition;
		[XmlIgnore]
		public Vector2 SwarmVelocity;
		[XmlIgnore]
		public Vector2 SwarmGoal;
		[XmlIgnore]
		public int SwarmCellI;
		[XmlIgnore]
		public int SwarmCellJ;
		/// <summary>
		/// Each neighbour array is paired with the int count field next to it; the arrays start
		/// null, like the lists.
		/// </summary>
		[XmlIgnore]
		public Entity[] SwarmSeparationNeighbors;
		[XmlIgnore]
		public int SwarmSeparationNeighborCount;
		[XmlIgnore]
		public Entity[] SwarmAlignmentNeighbors;
		[XmlIgnore]
		public int SwarmAlignmentNeighborCount;
		[XmlIgnore]
		public Entity[] SwarmCohesionNeighbors;
		[XmlIgnore]
		public int SwarmCohesionNeighborCount;

		/// <summary>
		/// The world position the map screen shows and snaps to for this entity.
		/// </summary>
		public Vector2 GetMapOffset()
		{
			// Returns Position as it is, with no PrefabOffset or Rotation applied: an entity at
			// (120, 40) reports (120, 40).
			return Position;
		}
	}
}
