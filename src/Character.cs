/*
 * Holds a character's saved identity and its runtime state. The class is looked up by name and
 * cached, behaviour comes from delegate hooks held in fields, and the inventory calls pass
 * straight to InventoryFunc and SpineFunc. Of the members declared here, XML serialization writes
 * only Classname, Player, State and AIState; the rest is runtime data. The derived properties read
 * Focus, Position and the inventory on every access rather than storing a result.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using System.Xml.Serialization;
using Medusa.Physics.Dynamics;

namespace Medusa
{
	/// <summary>
	/// A player or enemy character: the entity with a character class, AI state, inventory and
	/// the hooks its class installs (control, movement, animation, death...).
	/// </summary>
	public class Character : Entity
	{
		public string Classname;
		/// <summary>
		/// Cache behind Class; the getter treats it as stale once Classname no longer matches its
		/// Classfile.
		/// </summary>
		private CharacterClass characterClass;

		/// <summary>
		/// The registered class of Classname (the engine only checks that it is registered).
		/// </summary>
		[XmlIgnore]
		public CharacterClass Class
		{
			get
			{
				// The lookup is repeated when nothing is cached or Classname has changed since the
				// cache was filled, so a renamed character gets its new class on the next read. A
				// class whose Classfile differs from the name it is registered under is looked up
				// again on every read.
				if (characterClass == null || characterClass.Classfile != Classname)
					characterClass = Classes.CharacterClasses[Classname];
				return characterClass;
			}
		}
		[XmlIgnore]
		public CharPlayer CharPlayer;
		public bool Player;
		[XmlIgnore]
		public bool PlayerClone;
		[XmlIgnore]
		public int ActivePlayerSlot;
		[XmlIgnore]
		public Character CharHealthSource;
		[XmlIgnore]
		public float MaxHealth;
		[XmlIgnore]
		public bool Dead;
		[XmlIgnore]
		public float DieAt;
		public CharacterState State;
		[XmlIgnore]
		public CharacterState State_Start;

		[XmlIgnore]
		public EntityFunc Control;
		[XmlIgnore]
		public EntityFunc Movement;
		[XmlIgnore]
		public EntityFunc Animation;
		[XmlIgnore]
		public EntityFunc Die;
		[XmlIgnore]
		public BoneRotationFunc BoneRotation;
		[XmlIgnore]
		public HearSoundFunc HearSound;
		[XmlIgnore]
		public InteractFunc Interact;

		public AIState AIState;
		[XmlIgnore]
		public AIState AIStateLast;
		[XmlIgnore]
		public AIState AIState_Start;
		[XmlIgnore]
		public bool AIJukeUp;
		[XmlIgnore]
		public double AINextJukeCheck;
		[XmlIgnore]
		public Vector2 GoalPosition;
		[XmlIgnore]
		public Vector2 PatrolTarget;
		[XmlIgnore]
		public Vector2 RetreatFrom;
		/// <summary>
		/// BomberAI retreats once the target is nearer than half of this, e.g. under 5 for a
		/// distance of 10.
		/// </summary>
		[XmlIgnore]
		public float MinCombatDistance;
		[XmlIgnore]
		public Vector2 FocusRay;
		[XmlIgnore]
		public Vector2 FindCharacterLastPosition;
		[XmlIgnore]
		public double FindCharacterTime;
		[XmlIgnore]
		public double NextStationaryRayCast;
		[XmlIgnore]
		public Entity LastAttacker;
		[XmlIgnore]
		public GameObject LastProjectileHit;
		[XmlIgnore]
		public double LastExplosionHit;
		[XmlIgnore]
		public double IgnoreHitsTime;
		/// <summary>
		/// BlacksuitAI arms this only while it reads 0 and no shield is up, setting it to a quarter
		/// second after a hit.
		/// </summary>
		[XmlIgnore]
		public double DelayTillShield;
		[XmlIgnore]
		public bool CanAlarm;
		/// <summary>
		/// Both default to 1, the neutral factor for a multiplier.
		/// </summary>
		[XmlIgnore]
		public float SpeedForceMultiplier = 1f;
		[XmlIgnore]
		public float SpeedMaxMultiplier = 1f;
		[XmlIgnore]
		public float StartInertia;
		[XmlIgnore]
		public Vector2 MovementRotation;
		[XmlIgnore]
		public Vector2 LastLocalFocus;
		[XmlIgnore]
		public float AimRotationMix;
		[XmlIgnore]
		public Vector2 CamTargetFocusPeek;
		[XmlIgnore]
		public Vector2 CamCurrentFocusPeek;
		[XmlIgnore]
		public bool IsOffscreenTeleporting;
		[XmlIgnore]
		public bool FixOnscreenTailEffects;

		[XmlIgnore]
		public GameObject WaypointStart;
		[XmlIgnore]
		public GameObject WaypointCurrent;
		[XmlIgnore]
		public GameObject WaypointLast;
		[XmlIgnore]
		public List<GameObject> WaypointList;
		[XmlIgnore]
		public Vector2 WaypointGoal;
		[XmlIgnore]
		public Vector2 LastWaypointNeededGoal;
		[XmlIgnore]
		public double LastWaypointSearch;
		[XmlIgnore]
		public double NextWaypointSearch;

		/// <summary>
		/// BlacksuitAI picks each attack from this array uniformly at random.
		/// </summary>
		[XmlIgnore]
		public string[] Animations;
		[XmlIgnore]
		public string CustomAnimation;
		[XmlIgnore]
		public string CustomAnimationLast;
		/// <summary>
		/// A game time compared against Engine.instance.Time. BlacksuitAI starts no new attack
		/// until it has passed and times NextAbility from it.
		/// </summary>
		[XmlIgnore]
		public double CustomAnimationTime;
		[XmlIgnore]
		public bool CustomAnimationLooping;
		[XmlIgnore]
		public bool CustomAnimationAllowMovement;
		[XmlIgnore]
		public bool CustomAnimationNoAttacking;
		[XmlIgnore]
		public bool CustomAnimationNoTarget;
		[XmlIgnore]
		public bool CustomAnimationNoAiming;

		[XmlIgnore]
		public InventoryItem CurrentShield;
		[XmlIgnore]
		public InventoryItem ActiveMeleeWeapon;
		[XmlIgnore]
		public float ForwardPushForceMult;
		[XmlIgnore]
		public float BackwardPushForceMult;
		[XmlIgnore]
		public float NoFireBoneRecoilUntil;
		[XmlIgnore]
		public string FlakCurrentMuzzle;
		[XmlIgnore]
		public bool DamageOnNextContact;
		[XmlIgnore]
		public float DisableDamageOnNextContactAt;
		[XmlIgnore]
		public bool StopGrappleOnLungeEnd;

		[XmlIgnore]
		public InventoryItem GrappleWeapon;
		[XmlIgnore]
		public GameObject GrappleBeam;
		[XmlIgnore]
		public Character GrapplingWith;
		[XmlIgnore]
		public Character GrappledBy;
		[XmlIgnore]
		public float GrappleDamage;
		[XmlIgnore]
		public bool GrappleDamageOnSolidContact;
		[XmlIgnore]
		public float GrappleRange;
		[XmlIgnore]
		public float GrappleRangeModifier;
		[XmlIgnore]
		public float MinGrappleRange;
		[XmlIgnore]
		public float MaxGrappleRange;

		/// <summary>
		/// For a blacksuit, the end of the attack animation plus the class's AbilityDelay: an
		/// animation ending at 12.0 with a delay of 3 allows the next attack at 15.0.
		/// </summary>
		[XmlIgnore]
		public float NextAbility;
		[XmlIgnore]
		public float NextSecondaryAbility;
		[XmlIgnore]
		public float NextParticleEffect;
		[XmlIgnore]
		public double NextRotateSound;
		[XmlIgnore]
		public float SawbladeAttackTime;
		[XmlIgnore]
		public float SawbladeLaunchTime;
		[XmlIgnore]
		public float SawbladeNextAttackTime;
		[XmlIgnore]
		public List<Character> CharsSpawned;
		[XmlIgnore]
		public List<Character> CharsSpawnedToRemove;
		[XmlIgnore]
		public SwarmGroup OwnerSwarmGroup;
		[XmlIgnore]
		public Entity OwnerOriginal;
		[XmlIgnore]
		public GameObject TankerSystemProxy;
		[XmlIgnore]
		public GameObject OriginFactory;
		[XmlIgnore]
		public Entity FindEntity;
		[XmlIgnore]
		public List<Entity> FindEntitiesInRangeResults;
		[XmlIgnore]
		public List<Entity> ValidMrFixitHealTargets;
		[XmlIgnore]
		public bool IsTurretOpen;
		[XmlIgnore]
		public float CloseTurretAt;

		[XmlIgnore]
		public Cue Sound;
		[XmlIgnore]
		public Cue Sound4;
		[XmlIgnore]
		public Cue CharacterAmbientSound;
		[XmlIgnore]
		public Fixture WallHitFixture;
		[XmlIgnore]
		public GameObject ThrusterLight;
		[XmlIgnore]
		public List<GameObject> ExtraLightObjects;

		/// <summary>
		/// The XML serializer also builds characters through this parameterless constructor, so
		/// every instance starts typed as a character on the character layer.
		/// </summary>
		public Character()
		{
			this.Type = EntityType.CHARACTER;
			this.Layer = Layer.CHARACTERS;
		}

		/// <summary>
		/// The vector from the character to the point it aims at.
		/// </summary>
		public Vector2 FocusDistance
		{
			// This vector is not normalized, so its length is the distance to the focus, and it is
			// zero when Focus equals Position. BeeFunc turns the bee by its angle.
			get { return Focus - Position; }
		}

		/// <summary>
		/// True while the melee weapon last swung is striking.
		/// </summary>
		public bool IsLunging
		{
			// With no weapon swung yet, this is false and MeleeStrike is never read.
			get { return ActiveMeleeWeapon != null && ActiveMeleeWeapon.MeleeStrike; }
		}

		/// <summary>
		/// True while the weapon in the second slot is firing.
		/// </summary>
		public bool IsSecondaryFiring
		{
			get
			{
				InventoryItem item;
				// TryGetValue makes an empty second slot read as false instead of failing the
				// lookup.
				return Inventory.Items.TryGetValue(InventorySlot.WEAPON_2, out item) && item.WeaponIsFiring;
			}
		}

		/// <summary>
		/// Only forwards the call; InventoryFunc.AddItem decides what the slot holds and what is
		/// returned.
		/// </summary>
		public InventoryItem AddItem(InventorySlot slot, string classfile, int? quantity = null, int? fullQuantity = null)
		{
			return InventoryFunc.AddItem(this, slot, classfile, quantity, fullQuantity);
		}

		public void RemoveItem(InventorySlot slot)
		{
			InventoryFunc.RemoveItem(this, slot);
		}

		public void SetupLoadoutRendering()
		{
			SpineFunc.SetupLoadoutRendering(this);
		}
	}
}
