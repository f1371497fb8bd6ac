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

		private float ammo;
		private float fullAmmo;
		private int itemQuantity;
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
		/// The counts keep the HUD label current; ItemUsed and CodeComplete are plain fields, so
		/// whoever sets them refreshes the label.
		/// </summary>
		public float Ammo
		{
			get { return ammo; }
			set { ammo = value; UpdateAmmoLabel(); }
		}

		public float FullAmmo
		{
			get { return fullAmmo; }
			set { fullAmmo = value; UpdateAmmoLabel(); }
		}

		public int ItemQuantity
		{
			get { return itemQuantity; }
			set { itemQuantity = value; UpdateAmmoLabel(); }
		}

		/// <summary>
		/// Refreshes AmmoLabel and AmmoLabelLowAmmo, the count text the HUD draws for this item:
		/// ammo (as a percentage for percent weapons) for weapons, the quantity for items. Ammo
		/// counts as low at a quarter of the full load.
		/// </summary>
		public void UpdateAmmoLabel()
		{
			if (GameObjectClass == null)
				return;

			if (GameObjectClass.Type == GameObjectType.ITEM)
			{
				if (CodeComplete)
					AmmoLabel = "READY";
				else if (ItemUsed)
					AmmoLabel = "ACTIVE";
				else
					AmmoLabel = "x" + itemQuantity;
				AmmoLabelLowAmmo = false;
				return;
			}

			if (GameObjectClass.AmmoAsPercent)
				AmmoLabel = (fullAmmo > 0 ? (int)(ammo / fullAmmo * 100) : 0) + "%";
			else
				AmmoLabel = ((int)ammo).ToString();
			AmmoLabelLowAmmo = fullAmmo > 0 && ammo <= fullAmmo * 0.25f;
		}
	}
}
