using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Medusa.Physics.Dynamics;

namespace Medusa
{
	/// <summary>
	/// A weapon, item, shield or ability held in one slot of an inventory, with its running state.
	/// </summary>
	public class InventoryItem
	{
		public Inventory Inventory;
		public InventorySlot Slot;
		public GameObjectClass GameObjectClass;

		public float Ammo;
		public float FullAmmo;
		public int ItemQuantity;
		public bool ItemUsed;
		public bool CodeComplete;
		public string AmmoLabel = "";
		public bool AmmoLabelLowAmmo;
		public bool ShownLowAmmoWarning;

		public float CurrentItemCharge;
		public bool DepleteCharge;
		public float CurrentChargeBarAlpha;
		public float TargetChargeBarAlpha;
		public float TimeOfNextUse;
		public float StoredHealth;
		public GameObject SpawnedObject;
		public GameObject ShieldObject;
		public GameObject AimingBeam;
		public GameObject ConeObject;

		public float TimeOfNextShot;
		public float NextReloadTime;
		public int NumShotsThisReload;
		public double NextRefill;
		public float AIFiringEndTime;
		public float AIFiringBreakEndTime;
		public float CurrentInaccuracyAddition;
		public float CurrentRateOfFireAddition;
		public float CurrentShakeCameraAddition;
		public float CurrentWeaponCharge;
		public bool IsWeaponCharging;
		public float NextChargingSound;
		public int CurrentAutoFireCount;
		public bool HidingChargeLight;
		public GameObject WeaponChargeLightObj;
		public bool WeaponIsFiring;
		public bool WeaponIsFiringNew;
		public bool WeaponIsReleased;
		public bool ProjectileUseMuzzleAngle;
		public List<GameObject> Projectiles = new List<GameObject>();
		public List<GameObject> ProjectilesToRemove = new List<GameObject>();
		public double NextRaygunImpactEffect;
		public Cue FiringLoop;
		public Cue StartFiring;

		public List<Entity> ZappedEntities;
		public float ClearZappedEntitiesAt;
		public List<MeshEffect> WeaponMeshEffects;

		public bool MeleeStrike;
		public double MeleeStrikeTime;
		public double NextMeleeClear;
		public List<Entity> MeleeHits;
		public Body WeaponHitBody;
		public float WeaponHitBodyCurrentScale;
		public Vector2 WeaponHitBodyLastPosition;

		public float RefractionAlpha;
		public float RefractionMapScale;
		public bool SetRefractionAlpha;

		public InventoryItem(Inventory inventory, InventorySlot slot)
		{
			this.Inventory = inventory;
			this.Slot = slot;
		}

		/// <summary>
		/// Refreshes AmmoLabel and AmmoLabelLowAmmo, the count text the HUD draws for this item.
		/// </summary>
		public void UpdateAmmoLabel()
		{
			throw new NotImplementedException();
		}
	}
}
