/*
 * Gives an entity an inventory of items and runs the items every update. AddItem creates the
 * Inventory the first time it is called for an entity and hooks UpdateInventory onto the entity's
 * Update event. It then builds an InventoryItem from the GameObjectClass registered under the
 * classfile and attaches whatever that class asks for: shield entities, a melee hit body, mesh
 * effects or an aiming beam. On each update, UpdateInventory walks the Items dictionary to prune
 * projectiles, decay temporary bonuses, refill ammo, auto-fire, and drive charge lights, chain
 * beams and the aiming beam. RemoveItem and OnEntityRemove take the created side entities out of
 * the engine again.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Medusa.Physics.Dynamics;
using Medusa.Physics.Factories;
using Spine;

namespace Medusa
{
	class InventoryFunc
	{
		
		/// <summary>
		/// Turns a zero-based weapon index into its slot; for example, index 2 gives WEAPON_3.
		/// </summary>
		public static InventorySlot[] IndexedWeaponSlots = new InventorySlot[] { InventorySlot.WEAPON_1, InventorySlot.WEAPON_2, InventorySlot.WEAPON_3, InventorySlot.WEAPON_4 };
		
		/// <summary>
		/// Returns the new item, or null when the target slot in Items is already occupied. In that
		/// case the item built here is dropped, and the class's StartItemQuantity may have been
		/// stacked onto the existing item instead.
		/// </summary>
		public static InventoryItem AddItem(Entity Ent, InventorySlot InventorySlot, string Classfile, int? quantity = null, int? fullQuantity = null)
		{
			// Because of this null check, the Update subscription happens once per entity;
			// subscribing on every add would run UpdateInventory several times per tick.
			if(Ent.Inventory == null) {
				Ent.Inventory = new Inventory(Ent);
				
				Ent.Update += UpdateInventory;
			}
			
			Inventory Inventory = Ent.Inventory;
			
			var item = new InventoryItem(Inventory, InventorySlot);
			GameObjectClass gameObjectClass = Classes.GameObjectClasses[Classfile];
			item.GameObjectClass = gameObjectClass;
			
			// A key picked up into some other slot while a KEYS item exists adds the class's
			// StartItemQuantity, not the passed quantity, to that KEYS item. This runs before the
			// occupied-slot check below, so the count is added even when that check then returns
			// null.
			if(gameObjectClass.ItemType == ItemType.Key && quantity.HasValue && quantity != 0 && InventorySlot != InventorySlot.KEYS && Inventory.Items.ContainsKey(InventorySlot.KEYS)) {
				Inventory.Items[InventorySlot.KEYS].ItemQuantity += gameObjectClass.StartItemQuantity;
				item.ItemQuantity = 0;
			}
			
			// An occupied slot is an error only for classes with a StartItemQuantity of zero;
			// stackable classes add StartItemQuantity to the item already there.
			if (Inventory.Items.ContainsKey(InventorySlot)) {
				if (gameObjectClass.StartItemQuantity == 0) {
					Engine.instance.AddDevConsoleText("Couldn't add item: slot already taken.");
				} else {
					Inventory.Items[InventorySlot].ItemQuantity += gameObjectClass.StartItemQuantity;
				}
				
				return null;
			}
			
			if (gameObjectClass.Type == GameObjectType.WEAPON) {
				// The quantity argument is the starting ammo, and fullQuantity is the capacity,
				// which defaults to the starting ammo: quantity 30 with no fullQuantity gives Ammo
				// 30 and FullAmmo 30, while neither argument gives 0 and 0.
				item.Ammo = quantity.HasValue ? quantity.Value : 0;
				item.FullAmmo = fullQuantity.HasValue ? fullQuantity.Value : item.Ammo;
				
			} else if (gameObjectClass.Type == GameObjectType.SHIELD) {
				// A shield weapon spawns a world object of the same classfile that follows the
				// owner and points back at this item. Its body is switched off straight after
				// AddEntity.
				var obj = new GameObject();
				
				item.Ammo = quantity.HasValue ? quantity.Value : 0;
				item.FullAmmo = fullQuantity.HasValue ? fullQuantity.Value : item.Ammo;
				
				obj.Type = EntityType.OBJECT;
				obj.Classfile = Classfile;
				obj.Position = Ent.Position;
				obj.Owner = Ent;
				obj.OwnerInventoryItem = item;
				obj.ShieldFollowEntity = Ent;
				Engine.instance.AddEntity(obj);
				obj.Body.Enabled = false;
				item.ShieldObject = obj;
			}
			else if (gameObjectClass.Type == GameObjectType.ITEM) {
				// Items take the passed quantity, or else the class's StartItemQuantity, and items
				// that recharge start at MaxCharge.
				item.ItemQuantity = quantity.HasValue ? quantity.Value : gameObjectClass.StartItemQuantity;
				if (gameObjectClass.ItemRecharges) {
					item.CurrentItemCharge = gameObjectClass.MaxCharge;
				}
	
				// A shield-type item spawns the class's CustomObjectSpawn rather than its own
				// classfile. A player's shield gets NoOffscreen.
				if (gameObjectClass.ItemType == ItemType.Shield) {
					var obj = new GameObject();
					
					item.Ammo = quantity.HasValue ? quantity.Value : 0;
					item.FullAmmo = fullQuantity.HasValue ? fullQuantity.Value : item.Ammo;
					
					item.ShieldObject = obj;
					
					obj.Type = EntityType.OBJECT;
					obj.Classfile = gameObjectClass.CustomObjectSpawn;
					obj.Position = Ent.Position;
					obj.Owner = Ent;
					obj.OwnerInventoryItem = item;
					obj.ShieldFollowEntity = Ent;
					
					if (Ent.Character != null && Ent.Character.Player) {
						obj.NoOffscreen = true;
					}
	
					Engine.instance.AddEntity(obj);
					obj.Body.Enabled = false;
				}
			}
			// The melee hit body is a rectangle from MeleeHitScaleVector when that vector is
			// non-zero, or else a square of side MeleeHitScale; scale 2 with a zero vector gives a
			// 2 by 2 body. It starts disabled, carries the owner as UserData, and gets the
			// collision handler only for player characters. The CHARACTER test comes first so
			// Ent.Character is read only for characters.
			if (gameObjectClass.MeleeHitScale != 0)
			{
				item.MeleeHits = new List<Entity>();
				
				item.WeaponHitBodyCurrentScale = gameObjectClass.MeleeHitScale;
				
				if (gameObjectClass.MeleeHitScaleVector != Vector2.Zero) {
					item.WeaponHitBody = BodyFactory.CreateRectangle(Engine.instance.World, gameObjectClass.MeleeHitScaleVector.X, gameObjectClass.MeleeHitScaleVector.Y, 1.0f);
				} else {
					item.WeaponHitBody = BodyFactory.CreateRectangle(Engine.instance.World, gameObjectClass.MeleeHitScale, gameObjectClass.MeleeHitScale, 1.0f);
				}
				
				item.WeaponHitBody.Enabled = false;
				item.WeaponHitBody.BodyType = BodyType.Dynamic;
				item.WeaponHitBody.FixedRotation = true;
				item.WeaponHitBody.IsBullet = true;
				item.WeaponHitBody.IsMelee = true;
				item.WeaponHitBody.IgnoreGravity = true;
				item.WeaponHitBody.SleepingAllowed = false;
				item.WeaponHitBody.UserData = Ent;
				item.WeaponHitBody.CollisionCategories = Category.All;
				if (Ent.Type == EntityType.CHARACTER && Ent.Character.Player)
					item.WeaponHitBody.OnCollision += CFunc.WeaponHitOnCollision;
			}
			
			if (gameObjectClass.WeaponMeshEffects != null)
			{
				// One mesh effect is created per listed name, each loaded from the MeshEffects
				// folder.
				item.WeaponMeshEffects = new List<MeshEffect>();
				foreach (string effect in gameObjectClass.WeaponMeshEffects)
				{
					item.WeaponMeshEffects.Add(ScreenManager.instance.ScreenEffects.MeshEffects.CreateEffect(Ent, "MeshEffects\\" + effect));
				}
			}
			
			// The list exists only for chaining weapons. UpdateInventory clears it whenever
			// ClearZappedEntitiesAt is set, so that timer needs this list.
			if (gameObjectClass.ZapChainAmount > 0) {
				item.ZappedEntities = new List<Entity>();
			}
			
			if (!string.IsNullOrEmpty(gameObjectClass.AimingBeamClassfile)) {
				item.AimingBeam = WeaponsFunc.CreateBeam(gameObjectClass.AimingBeamClassfile, Ent.Position, Ent.Position);
			}
			
			// PASSIVES items go into a list, so several can be held at once; every other slot
			// holds one item keyed by slot in Items. UpdateInventory, RemoveItem and
			// OnEntityRemove iterate Items only.
			if(InventorySlot == InventorySlot.PASSIVES) {
				Inventory.PassiveItems.Add(item);
			} else {
				Inventory.Items.Add(InventorySlot, item);
			}
			
			// Powerups are applied here only for passive items, while RemoveItem removes powerup
			// types for any item whose class lists them.
			if (gameObjectClass.PassiveItem && gameObjectClass.PowerupEffects != null) {
				foreach (var effect in gameObjectClass.PowerupEffects) {
					ItemsFunc.ApplyPowerup(Ent, effect);
				}
			}
			
			if (gameObjectClass.RefractionMap != null) {
				// The flag is only raised here.
				Ent.HasRefractiveItems = true;
			}
			
			return item;
		}
		
		/// <summary>
		/// Does nothing when the slot is empty, and expects ent.Inventory to exist. Both kinds of
		/// shield, the weapon shield and the shield-type item, have their spawned object removed.
		/// Powerups are removed by effect type before the item leaves the dictionary.
		/// </summary>
		public static void RemoveItem(Entity ent, InventorySlot slot)
		{
			Inventory Inventory = ent.Inventory;
			
			if(Inventory.Items.ContainsKey(slot)) {
				var item = Inventory.Items[slot];
				var obj = item.GameObjectClass;
				
				if(obj.Type == GameObjectType.SHIELD || (obj.Type == GameObjectType.ITEM && obj.ItemType == ItemType.Shield)) {
					Engine.instance.RemoveEntity(item.ShieldObject);
				}
				
				if (item.GameObjectClass.PowerupEffects != null) {
					foreach (PowerupEffectClass effect in item.GameObjectClass.PowerupEffects) {
						ItemsFunc.RemovePowerup(ent, effect.Type);
					}
				}
				
				if (item.AimingBeam != null) {
					Engine.instance.RemoveEntity(item.AimingBeam);
				}
				
				Inventory.Items.Remove(slot);
			}
		}
		
		/// <summary>
		/// Does one pass per item in Items. WeaponIsReleased is reset to true at the end of each
		/// item's pass, so a weapon counts as held in the next pass only if it is set false again
		/// before then.
		/// </summary>
		public static void UpdateInventory(Entity ent)
		{
			float time = (float)Engine.instance.Time;
			
			// Inventory
			foreach (var item in ent.Inventory.Items.Values)
			{
				// Removed projectiles are queued rather than deleted in place, because removing
				// from the list while walking it by index would shift later entries. When a class
				// sets EarlierProjectileMaxDistance and a projectile is farther than that from the
				// one before it, all earlier projectiles are removed. For example, with a limit of
				// 50 and projectile 2 lying 80 from projectile 1, projectiles 0 and 1 go.
				for (int i = 0; i < item.Projectiles.Count; i++)
				{
					var proj = item.Projectiles[i];
					
					if (proj.Removed) {
						item.ProjectilesToRemove.Add(proj);
						
					}
					
					if (proj.Class.EarlierProjectileMaxDistance > 0 && i > 0) {
						var prevPos = item.Projectiles[i-1].Position;
						var position = proj.Position;
						
						if (Vector2.Distance(prevPos, position) > proj.Class.EarlierProjectileMaxDistance) {
							for (int j = 0; j < i; j++) {
								Engine.instance.RemoveEntity(item.Projectiles[j]);
								
								item.ProjectilesToRemove.Add(item.Projectiles[j]);
							}	
						}
						
					}
				}
				
				// A projectile can be queued twice; List.Remove on one that has already gone just
				// returns false.
				foreach(var proj in item.ProjectilesToRemove) {
					item.Projectiles.Remove(proj);
				}
				
				item.ProjectilesToRemove.Clear();
				
				// Inaccuracy
				if(item.GameObjectClass.InaccuracyAdditionCoolDown > 0) {
					// Each temporary addition moves toward zero by cooldown × ElapsedTime of what
					// remains; a cooldown of 5 at 0.016 s removes 8% per update.
					item.CurrentInaccuracyAddition = MathHelper.Lerp(item.CurrentInaccuracyAddition, 0f, item.GameObjectClass.InaccuracyAdditionCoolDown * Engine.instance.ElapsedTime);
				}
				
				if(item.GameObjectClass.RateOfFireAdditionCoolDown > 0) {
					item.CurrentRateOfFireAddition = MathHelper.Lerp(item.CurrentRateOfFireAddition, 0f, item.GameObjectClass.RateOfFireAdditionCoolDown * Engine.instance.ElapsedTime);
				}
				
				if(item.GameObjectClass.ShakeCameraAdditionCoolDown > 0) {
					item.CurrentShakeCameraAddition = MathHelper.Lerp(item.CurrentShakeCameraAddition, 0f, item.GameObjectClass.ShakeCameraAdditionCoolDown * Engine.instance.ElapsedTime);
				}
				
				// NextRefill is not advanced here, so once its time has passed ammo rises by
				// RefillRate on every update until it is full: 28 plus 5 is capped at a FullAmmo
				// of 30.
				if(item.NextRefill < Engine.instance.Time && item.GameObjectClass.RefillRate > 0 && 
				   item.GameObjectClass.AmmoBoxQuantity != 0 && item.Ammo < item.FullAmmo) {
					item.Ammo = Math.Min(item.Ammo + 
					                     item.GameObjectClass.RefillRate, item.FullAmmo);
				}
				
				// A burst counts down only when Fire reports a shot, so a shot that fails is
				// retried on the next update; running out of ammo cancels the rest of the burst.
				if (item.CurrentAutoFireCount > 0) {
					if (item.Ammo <= 0)
						item.CurrentAutoFireCount = 0;
					else {
						if (WeaponsFunc.Fire(ent, item))
							item.CurrentAutoFireCount--;
					}
				}
				
				if (item.IsWeaponCharging) {
					// Charge grows by RechargeRate × ElapsedTime up to MaxCharge, and clearing
					// HidingChargeLight lets the light code below show the charge.
					item.CurrentWeaponCharge = Math.Min(item.CurrentWeaponCharge + item.GameObjectClass.RechargeRate * Engine.instance.ElapsedTime, item.GameObjectClass.MaxCharge);
					
					item.HidingChargeLight = false;
						
					// The beep is scheduled every 0.25 s but plays only if the previous slot was
					// within the last 0.5 s. At time 10 with NextChargingSound at 9.8 it beeps and
					// schedules 10.25; with a stale value of 2 it only reschedules.
					if (item.GameObjectClass.HasChargeSound && item.NextChargingSound < Engine.instance.Time) {
						if (item.NextChargingSound > Engine.instance.Time - 0.5) {
							Engine.instance.PlaySound("Combat_GrenadeLauncher_Beep", ent);
						}
						
						item.NextChargingSound = (float)Engine.instance.Time + 0.25f;
					}	
					
					var fx = item.GameObjectClass.ChargeParticleEffect;
							
					if (!string.IsNullOrEmpty(fx)) {
						// Charge particles are emitted at the muzzle bone on every update while
						// charging.
						var weaponBonePosition = SpineFunc.GetBonePosition(ent, WeaponsFunc.GetMuzzleName(ent));
						Particles.GameParticles[fx].Trigger(weaponBonePosition, ent.ID);
					}
				}
				
				if (item.GameObjectClass.ItemRecharges && item.CurrentItemCharge < item.GameObjectClass.MaxCharge) {
					item.CurrentItemCharge = Math.Min(item.CurrentItemCharge + item.GameObjectClass.RechargeRate * Engine.instance.ElapsedTime, item.GameObjectClass.MaxCharge);
				}
				
				// The charge light is created once per item, then follows the owner's body and
				// muzzle bone.
				if (item.GameObjectClass.OnWeaponChargeLight != null && item.WeaponChargeLightObj == null) {
					
					var close = ScreenManager.instance.ScreenEffects.Bumpmapping.CreateLightObject(new Light(item.GameObjectClass.OnWeaponChargeLight), ent.Position);
					
					close.BodyToFollow = ent.Body;
					
					item.WeaponChargeLightObj = close;
					
					item.WeaponChargeLightObj.Light.FollowEntity = ent;
					item.WeaponChargeLightObj.Light.FollowBoneName = WeaponsFunc.GetMuzzleName(ent);
					item.WeaponChargeLightObj.Light.FollowBoneRotation = true;
				}	
				
				if (item.WeaponChargeLightObj != null) {
					// The light has three states. While hiding, it fades radius, and strength too
					// when MaxStrength is above zero, toward 0 by falloff × SlowMo until the
					// radius drops to 0.01. While charging, it is sized by the charge fraction.
					// Otherwise it is switched off.
					if (item.WeaponChargeLightObj.Light.Radius > 0.01f && item.HidingChargeLight) {
						item.WeaponChargeLightObj.Light.IsEnabled = true;
						item.WeaponChargeLightObj.Light.Radius = MathHelper.Lerp(item.WeaponChargeLightObj.Light.Radius, 0, item.GameObjectClass.WeaponChargeLightFalloff * Engine.instance.World.SlowMo);
						if (item.WeaponChargeLightObj.Light.MaxStrength > 0)
							item.WeaponChargeLightObj.Light.Strength = MathHelper.Lerp(item.WeaponChargeLightObj.Light.Strength, 0, item.GameObjectClass.WeaponChargeLightFalloff * Engine.instance.World.SlowMo);
					}
					else if (!item.HidingChargeLight && item.IsWeaponCharging) {
						
						// A charge of 30 with a MaxCharge of 60 gives half of MaxRadius; a
						// MaxCharge of 0 keeps the full radius.
						float chargeScale = 1;
						
						if (item.GameObjectClass.MaxCharge > 0) {
							chargeScale = item.CurrentWeaponCharge / item.GameObjectClass.MaxCharge;
						}
						
						if (!item.WeaponChargeLightObj.Light.IsEnabled) {
							// The bone name is refreshed only when the light was off, that is,
							// when a new charge starts.
							item.WeaponChargeLightObj.Light.FollowBoneName = WeaponsFunc.GetMuzzleName(ent, item);
						}
						item.WeaponChargeLightObj.Light.IsEnabled = true;
						item.WeaponChargeLightObj.Light.Radius = item.WeaponChargeLightObj.Light.MaxRadius * chargeScale;
						if (item.WeaponChargeLightObj.Light.MaxStrength > 0)
							item.WeaponChargeLightObj.Light.Strength = item.WeaponChargeLightObj.Light.MaxStrength * chargeScale;
					}
					else {
						item.WeaponChargeLightObj.Light.IsEnabled = false;
					}		
				}
				
				
				// A positive NextReloadTime marks a pending reload; once it passes, the sound
				// plays and the timer and shot counter are reset.
				if (item.NextReloadTime > 0f && item.NextReloadTime < Engine.instance.Time) {
					
					if (!string.IsNullOrEmpty(item.GameObjectClass.ReloadSound)) {
						Engine.instance.PlaySound(item.GameObjectClass.ReloadSound, ent);
					}
					
					item.NextReloadTime = 0;
					item.NumShotsThisReload = 0;
				}
				
				if (item.WeaponHitBody != null)
					CFunc.WeaponHitBodyUpdate(item);
				
				if (item.WeaponMeshEffects != null)
				{
					var MeshEffects = ScreenManager.instance.ScreenEffects.MeshEffects;
					foreach (var effect in item.WeaponMeshEffects)
					{
						// The chain starts at the muzzle only while the weapon is held, has ammo,
						// and the owner is neither dashing nor shielding. It then runs through the
						// projectiles newest first, so ChainPoints must have room for every
						// projectile plus one.
						if (effect.Type == MeshEffectType.SmoothChainBeam)
						{
							int numPoints = 0;
							int i = 0;
							
							bool dashBlock = false;
							bool shieldBlock = false;
							if (ent.Type == EntityType.CHARACTER) {
								// CharPlayer is read only when the character is a player.
								if (ent.Character.Player && ent.Character.CharPlayer.DashTime > Engine.instance.Time) {
									dashBlock = true;
								}
								
								if (ent.Character.CurrentShield != null) {
									shieldBlock = true;
								}
							}
							
							if (!item.WeaponIsReleased && item.Ammo > 0 && !dashBlock && !shieldBlock) {
								effect.ChainPoints[i++] = SpineFunc.GetBonePosition(ent, WeaponsFunc.GetMuzzleName(ent, item));
								numPoints ++;
							}
							
							numPoints += item.Projectiles.Count;
							
							for (int j = item.Projectiles.Count - 1; j > -1; j--)
							{
								effect.ChainPoints[i++] = item.Projectiles[j].Position;
							}
							
							effect.NumChainPoints = numPoints;
							
							// Two points are needed to draw a chain: muzzle plus one projectile
							// shows the effect, while one projectile with no ammo hides it.
							if (!effect.Enabled && numPoints > 1)
								MeshEffects.EnableEffect(effect);
							else if (effect.Enabled && numPoints < 2) {
								MeshEffects.DisableEffect(effect);
							}
						}
					}
				}
				
				// A non-zero ClearZappedEntitiesAt is a pending timer; when it passes, the zapped
				// list is emptied and the ChainBeam effects are hidden and reset to no points.
				if (item.ClearZappedEntitiesAt != 0 && item.ClearZappedEntitiesAt < time) {
					item.ZappedEntities.Clear();
					item.ClearZappedEntitiesAt = 0;
					
						if (item.WeaponMeshEffects != null)
						{
							foreach (var effect in item.WeaponMeshEffects)
							{
								if (effect.Type == MeshEffectType.ChainBeam)
								{
									ScreenManager.instance.ScreenEffects.MeshEffects.DisableEffect(effect);
									effect.NumChainPoints = 0;
								}
							}
						}
				}
				
				if (item.SpawnedObject != null && item.SpawnedObject.InteractionCodes != null && item.SpawnedObject.InteractionCodes.Length > 0) {
					// The code is complete when every code has been entered, for example progress
					// 3 of 3.
					item.CodeComplete = item.SpawnedObject.InteractionCodeProgress == item.SpawnedObject.InteractionCodes.Length;
					item.UpdateAmmoLabel();
				}
				
				// The looping fire sound is cut only for weapons with a finite capacity (FullAmmo
				// above 0) that have run dry.
				if (item.FiringLoop != null && item.FiringLoop.IsPlaying && item.Ammo <= 0 && item.FullAmmo > 0)
				{
					item.FiringLoop.Stop(AudioStopOptions.Immediate);
					item.FiringLoop = null;
				}
				
				if (item.AimingBeam != null) {
					// A beam left off screen while its owner is on screen is moved back to the
					// owner and re-registered on the grid.
					if (item.AimingBeam.OffScreen && !ent.OffScreen) {
						item.AimingBeam.Position = ent.Position;
						item.AimingBeam.UpdateGrid(item.AimingBeam);
					}
					
					// Players in Spacemode get no aiming beam. For everyone else, the beam starts
					// at the muzzle bone for the facing side and points 500 units toward Focus.
					// The raycast then cuts it short at the first hit.
					if (ent.Type != EntityType.CHARACTER || !ent.Character.Player || !ent.Character.CharPlayer.Spacemode) {
						var muzzle = "muzzle1";
						if (ent.FacingLeft) {
							muzzle = "muzzle3";
						}
						
						var bonePosition = SpineFunc.GetBonePosition(ent, muzzle);
						
						var diff = ent.Focus - bonePosition;
						var distance = diff.Length();
						var angle = (float)Math.Atan2(diff.Y, diff.X);
						var end = bonePosition + new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * 500;
						
						var endPos = Vector2.Zero;
						
						if ((bonePosition - end).Length() > 0) {
							WeaponsFunc.CollectRaycastTargets(bonePosition, end, true, out endPos, null);
							
							// The beam fades in with the distance to the focus point: 10 or less
							// is invisible, 15 gives half, and 20 or more is full colour.
							float multiplier = MathHelper.Clamp((distance - 10.0f) / 10.0f, 0.0f, 1.0f);
							
							item.AimingBeam.Width = (bonePosition - endPos).Length();
							item.AimingBeam.Position = bonePosition;
							item.AimingBeam.Rotation = angle;
							item.AimingBeam.Color = item.AimingBeam.OriginalBeamColor * multiplier;
						} else {
							item.AimingBeam.Width = 0;
							item.AimingBeam.Color = Color.Transparent;
						}
						
					} else {
						item.AimingBeam.Width = 0;
						item.AimingBeam.Color = Color.Transparent;
					}
				}
				
				if (item.GameObjectClass.ItemType == ItemType.Slowmo) {
					if (item.DepleteCharge) {
						// Slowmo charge drains at RechargeRate × SlowMo × DepleteChargeMult,
						// floored at 0, while in use, and otherwise refills at RechargeRate ×
						// SlowMo up to MaxCharge.
						item.CurrentItemCharge = Math.Max(item.CurrentItemCharge - item.GameObjectClass.RechargeRate * Engine.instance.World.SlowMo * item.GameObjectClass.DepleteChargeMult, 0);
					} else {
						item.CurrentItemCharge = Math.Min(item.CurrentItemCharge + item.GameObjectClass.RechargeRate * Engine.instance.World.SlowMo, item.GameObjectClass.MaxCharge);
					}
					
					// Running dry ends slowmo on the owner, which assumes the owner is a player
					// character.
					if (item.CurrentItemCharge == 0 && item.DepleteCharge) {
						// Out of charge! Out of charge!
						item.DepleteCharge = false;
						ent.Character.CharPlayer.SlowmoOn = false;
					}
					
					// The bar shows while charge is being spent or is refilling, and hides once it
					// is full and idle.
					if (item.DepleteCharge && item.CurrentItemCharge > 0) {
						item.TargetChargeBarAlpha = 1.0f;
					}
					else if (!item.DepleteCharge && item.CurrentItemCharge < item.GameObjectClass.MaxCharge) {
						item.TargetChargeBarAlpha = 1.0f;
					}
					else {
						item.TargetChargeBarAlpha = 0.0f;
					}
					
					// Alpha steps 0.05 × SlowMo toward its target and is clamped to the 0 to 1
					// range.
					if (item.CurrentChargeBarAlpha < item.TargetChargeBarAlpha) {
						item.CurrentChargeBarAlpha += 0.05f * Engine.instance.World.SlowMo;
					}
					else if (item.CurrentChargeBarAlpha > item.TargetChargeBarAlpha) {
						item.CurrentChargeBarAlpha -= 0.05f * Engine.instance.World.SlowMo;
					}
					
					item.CurrentChargeBarAlpha = MathHelper.Clamp(item.CurrentChargeBarAlpha, 0.0f, 1.0f);
				}
				
				item.WeaponIsReleased = true;
			}
		}
		
		
		/// <summary>
		/// Removes each item's charge light, cone, aiming beam and any shield object not already
		/// removed.
		/// </summary>
		public static void OnEntityRemove(Entity Ent)
		{
			Inventory Inventory = Ent.Inventory;
			foreach (var item in Inventory.Items.Values)
			{
				if (item.WeaponChargeLightObj != null) {
					Engine.instance.RemoveEntity(item.WeaponChargeLightObj);
				}
				
				if (item.ConeObject != null) {
					Engine.instance.RemoveEntity(item.ConeObject);
				}
				
				if (item.ShieldObject != null && !item.ShieldObject.Removed) {
					Engine.instance.RemoveEntity(item.ShieldObject);
				}
				
				if (item.AimingBeam != null) {
					Engine.instance.RemoveEntity(item.AimingBeam);
				}
			}
		}
		
	}
}
