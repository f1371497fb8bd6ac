/*
 * Carries out item use for entities, including the type-specific actions: returning to a placed
 * teleporter, firing an alarm trigger, a remote demo bomb, a knockback blast, a shield and a
 * slow-motion toggle. Use resolves the item against its source inventory slot and runs guard
 * checks that return early. It then changes cooldowns, quantity and charge, heals, spawns objects
 * or characters, and applies powerup effects. The powerup helpers keep Entity.PowerupEffects in
 * step with fixture density changes. PowerupsUpdate is meant to run per entity to regenerate
 * health and drop timed effects once they expire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Medusa;
using Medusa.Physics.Dynamics;


using Microsoft.Xna.Framework;

namespace Medusa
{
    public class ItemsFunc
    {
        /// <summary>
        /// Fires an explosion at the user's position with the item class's size and force, pushes
        /// other hit entities outward from that centre, and turns fake projectiles away. The user,
        /// entities immune to explosions and seeker launchers are not pushed, and any bee that is
        /// hit is killed by setting its health to -1.
        /// </summary>
        public static void CauseKnockback(Entity ent, GameObjectClass objClass)
        {
            // The fluid simulation is optional and is only disturbed when one exists.
            if (Engine.instance.FluidSimulation != null)
            {
                Engine.instance.FluidSimulation.HandleExplosion(ent.Position, objClass.ExplodeSize, objClass.ExplodeForce);
            }
            // The loop below reads Explosion.ExplodedOn, keyed by the hit fixture, so the
            // activation has to come first.
            Engine.instance.Explosion.Activate(ent.Position, objClass.ExplodeSize, 0, ent.Body, ent.Team);


            foreach (KeyValuePair<Fixture, List<Vector2>> clExplodedOn in Engine.instance.Explosion.ExplodedOn)
            {
                // The entity is recovered from the hit fixture's body through UserData.
                Entity lEntity = clExplodedOn.Key.Body.UserData;
                if (lEntity != ent && //i.e. target is not me
                    !lEntity.ImmuneToExplosions
                    )
                {
                    if (lEntity.Character == null || lEntity.Character.Class.Type != CharacterType.SeekerLauncher)
                    {
                        if (lEntity.Character != null && lEntity.Character.Class.Type == CharacterType.Bee)
                        {
                            lEntity.Character.Health = -1;
                        }


                        // IgnoreForces is cleared before the push because sawblades set it during
                        // their launch glide, and the force must not be dropped.
                        lEntity.Body.IgnoreForces = false;
                        // The force is 100 × unit direction × ExplodeForce × mass, so every body
                        // gets the same acceleration whatever its mass; for example, ExplodeForce
                        // 2 on a body of mass 3 gives a force of length 600.
                        lEntity.Body.ApplyForce(100 * Vector2.Normalize(lEntity.Position - ent.Position) * objClass.ExplodeForce * lEntity.Body.Mass);
                        
                        // For one second of engine time the entity loses air control;
                        // SawbladeUpdate reads this value to lower its damping so the blade is
                        // thrown.
                        lEntity.NoAirControlTime = Engine.instance.Time + 1;
                    }
                }
            }

            
            //redirect fake projectiles away from the knockback.
            foreach (GameObject lGObj in Engine.instance.ProjectilesList)
            {
                if (lGObj.Class.FakeProjectile)
                {
                    // Only the direction changes, and the speed is kept: a speed of (3,4), length
                    // 5, on a projectile directly to the right of the user becomes (5,0).
                    lGObj.FakeProjectile_Speed = lGObj.FakeProjectile_Speed.Length() * Vector2.Normalize(lGObj.Position - ent.Position);
                }
            }

        }

        /// <summary>
        /// Tries to use Item for Ent. IgnoreDelay skips the per-entity delay check and leaves both
        /// cooldowns untouched. AllowSpaceMode lets items flagged UseInSpace work while the player
        /// is in space mode. The guard checks return before any state is changed; the type-specific
        /// branches then decide whether quantity is used, charge is reset and objects are spawned.
        /// </summary>
        public static void Use(Entity Ent, InventoryItem Item, bool IgnoreDelay = false, bool AllowSpaceMode = false)
        {
            // Set when a teleport happens, so the class's OnUseSound is not played on top of the
            // teleport's own sound.
            bool teleported = false;
            // When the item's inventory has a source inventory, the item in the same slot of that
            // source is the one whose cooldown, quantity and charge are read and changed; if that
            // slot is empty, the passed item is used.
            Inventory laItemInvetory = Item.Inventory.SourceInventory ?? Item.Inventory;


            InventoryItem lClientItem;


            if (laItemInvetory.Items.ContainsKey(Item.Slot))
            {
                lClientItem = laItemInvetory.Items[Item.Slot]; //client padlocked item

            }
            else
            {
                lClientItem = Item;
            }

            // The class is taken from the resolved item before the shield swap below, so the
            // checks that follow use that class even after lClientItem is reset to Item.
            GameObjectClass objClass = lClientItem.GameObjectClass;
            float TotalTime = (float)Engine.instance.Time;


            if (lClientItem.GameObjectClass.ItemType == ItemType.Shield)
            {
                // Shield state such as ShieldObject lives on the passed item, so the shield path
                // works on that item instead of the source copy.
                lClientItem = Item; //shielding is based upon the original item. (Eletric shield.)
            }

            // In space mode a non-passive item is refused if it is not usable in space, and also
            // if it is usable in space but AllowSpaceMode is false.
            if (Ent.Type == EntityType.CHARACTER && Item.GameObjectClass.PassiveItem == false)
            {
                if (Ent.Character.Player == true && Ent.Character.CharPlayer.Spacemode)
                {
                    if (objClass.UseInSpace == true && (AllowSpaceMode == false))
                    {
                        return;
                    }
                    else if (objClass.UseInSpace == false)
                    {
                        return;
                    }
                }
            }

            // NoItemUseTime is compared with Engine.Time, the same clock as NextItemUse.
            if (Ent.Type == EntityType.CHARACTER && Ent.Character.Player == true && Ent.Character.CharPlayer.NoItemUseTime > TotalTime) //this prevents e.g. shield collectables from being used immediately
            {
                return;
            }

            // The per-item cooldown runs on TotalGameTime, a different clock from the per-entity
            // delay checked below; both are set further down.
            if (lClientItem.TimeOfNextUse > Engine.instance.TotalGameTime) return;


            // A recharging item can only be used at full charge: with MaxCharge 100 and
            // CurrentItemCharge 99 the use is refused.
            if (lClientItem.GameObjectClass.ItemRecharges && lClientItem.CurrentItemCharge < lClientItem.GameObjectClass.MaxCharge)  return;
            

            if (IgnoreDelay == false && Ent.NextItemUse > TotalTime) return; //can't use another item yet...

           

            // Running out of quantity only blocks player characters; other entities carry on
            // whatever their quantity is. No message is shown for passive items or for a class
            // shown as "None".
            if (Ent.Type == EntityType.CHARACTER && Ent.Character.Player && lClientItem.ItemQuantity <= 0)
            {
                if (objClass.PassiveItem == false && objClass.Displayname != "None")
                {
                    Engine.instance.AddConsoleText("No more " + objClass.Displayname + " in slot", true);
                }

                return;

            }

            // A healing item is refused at full health. The health pool is CharHealthSource when
            // set, and the heal step below resolves it the same way.
            if (Ent.Type == EntityType.CHARACTER && objClass.InstantHealAmount > 0)
            {
                Character lHealEntity = Ent.Character.CharHealthSource ?? Ent.Character;
                if (lHealEntity.Health >= lHealEntity.MaxHealth)
                {
                    Engine.instance.AddConsoleText("Hull Strength full", true);
                    return;
                }
            }


            // UseQuantity decides whether one unit is taken. SkipObjects must be true for the
            // spawn step below to run. RestoreBool lets a recharging item's charge be reset to
            // zero.
            bool UseQuantity = true;
            bool SkipObjects = true;

            bool RestoreBool = true;

            if (objClass.ItemType == ItemType.Teleporter)
            {
                // If no placed teleporter owned by this slot is found, nothing is used up, the
                // spawn step runs instead, and the item stays marked ItemUsed.
                UseQuantity = false;
                lClientItem.ItemUsed = true;
                lClientItem.UpdateAmmoLabel();


                for (int i = 0; i < Engine.instance.GameObjectsList.Count; i++)
                {
                    GameObject Obj = Engine.instance.GameObjectsList[i];

                    if (Obj.OwnerSlot == lClientItem.Slot && Obj.Class.Type == GameObjectType.TELEPORTER)
                    {
                        // This callback is handed to TeleportPlayer and puts a shockwave object, a
                        // sound and particles at the teleporter's position.
                        Action action = delegate ()
                        {
                            GameObject lGObj = new GameObject();
                            lGObj.Position = Obj.Position;
                            lGObj.Classfile = @"Refractions\shockwave_2";
                            Engine.instance.AddEntity(lGObj);

                            Engine.instance.PlaySound("FX_M_Teleport", Ent, Obj.Position);
                            Particles.GameParticles["_new_explosion_teleport"].Trigger(Obj.Position, Ent.ID);
                        };



                        // The loop does not break, so every matching teleporter is removed and
                        // starts its own teleport; the closure still reads Obj.Position after the
                        // removal.
                        Engine.instance.RemoveEntity(Obj, false);
                        Particles.GameParticles["_new_explosion_teleport"].Trigger(Ent.Body.Position);

                        CryptarkGame.instance_crypt.TeleportPlayer(Ent.Character, Obj.Position, 0f, 20f, action);

                        UseQuantity = true;
                        SkipObjects = false;
                        teleported = true; //prevent original sound.
                    }
                }
            }
            else if (objClass.ItemType == ItemType.AlarmTrigger)
            {
                // This follows the teleporter pattern. With no owned alarm trigger placed, the
                // spawn step runs. When one is found, an alarm is raised at its position, the
                // trigger is removed and quantity is used. ItemUsed is then cleared, so the item
                // reads as ready to place again.
                UseQuantity = false;
                lClientItem.ItemUsed = true;
                lClientItem.UpdateAmmoLabel();

                for (int i = 0; i < Engine.instance.GameObjectsList.Count; i++)
                {
                    GameObject Obj = Engine.instance.GameObjectsList[i];
                    if (Obj.OwnerSlot == lClientItem.Slot && Obj.Class.Type == GameObjectType.ALARMTRIGGER)
                    {
                        OFunc.ObjectAlarm(Obj, Obj.Position, 5);

                        Engine.instance.RemoveEntity(Obj, false);
                        UseQuantity = true;
                        SkipObjects = false;
                        lClientItem.ItemUsed = false;
                        lClientItem.UpdateAmmoLabel();
                    }
                }

            }
            else if (objClass.ItemType == ItemType.DemoBombRemote)
            {
                // This follows the same pattern for a remote demo bomb.
                UseQuantity = false;
                lClientItem.ItemUsed = true;
                lClientItem.UpdateAmmoLabel();

                for (int i = 0; i < Engine.instance.GameObjectsList.Count; i++)
                {
                    GameObject Obj = Engine.instance.GameObjectsList[i];

                    if (Obj.OwnerSlot == lClientItem.Slot && Obj.Class.Type == GameObjectType.DEMO_BOMB_REMOTE)
                    {
                        // If a placed bomb's timer is not set, the whole use stops here, with no
                        // cooldown and no quantity taken, while ItemUsed stays true.
                        if (Obj.TimerSet == false)
                        {
                            Engine.instance.AddConsoleText("Remote Demo Bomb not activated", true);
                            return;
                        }

                        // Removing the owned bomb uses one unit and skips spawning another.
                        Engine.instance.RemoveEntity(Obj, false);
                        UseQuantity = true;
                        SkipObjects = false;
                        lClientItem.ItemUsed = false;
                        lClientItem.UpdateAmmoLabel();
                    }
                }
            }
            else if (objClass.ItemType == ItemType.KnockBack)
            {
                // Knockback keeps the default flags, so quantity is used and the spawn step runs.
                CauseKnockback(Ent, objClass);

            }
            else if (objClass.ItemType == ItemType.Shield)
            {

                // Only one shield can be active at a time. While one is up, a use takes no
                // quantity but still starts the cooldowns and runs the spawn step.
                if (Ent.Character.CurrentShield == null)
                {
                    WeaponsFunc.ActivateShield(Ent.Character, lClientItem);
                    // ActivateShield is called first because this line reads the ShieldObject it
                    // leaves on the item; a new shield's next ability is set DisableAfter seconds
                    // from now.
                    lClientItem.ShieldObject.NextAbility = (TotalTime + lClientItem.ShieldObject.Class.DisableAfter);
                }
                else
                {
                    UseQuantity = false;
                }


            }
            else if (objClass.ItemType == ItemType.Slowmo)
            {
                // Slow motion is a toggle: each use flips SlowmoOn and DepleteCharge, takes no
                // quantity, spawns nothing and leaves the charge as it is.
                UseQuantity = false;
                SkipObjects = false;

                RestoreBool = false;

                if (Ent.Character.CharPlayer.SlowmoOn == false)
                {
                    lClientItem.DepleteCharge = true;
                    Ent.Character.CharPlayer.SlowmoOn = true;
                }
                else
                {
                    lClientItem.DepleteCharge = false;
                    Ent.Character.CharPlayer.SlowmoOn = false;
                }
            }




            // A recharging item never uses quantity, whichever branch ran; it only pays with its
            // charge.
            if (objClass.ItemRecharges) UseQuantity = false; //only uses charge...


            if (IgnoreDelay == false)
            {
                // With RateOfUse 2 at TotalGameTime 10, the item can next be used at 12. The
                // entity-wide delay is a fixed 0.25 seconds on Engine.Time.
                lClientItem.TimeOfNextUse = (float)Engine.instance.TotalGameTime + objClass.RateOfUse;

                Ent.NextItemUse = TotalTime + 0.25f;
            }
            // InfiniteItemQuantity is checked on the resolved item's class.
            if (UseQuantity && !lClientItem.GameObjectClass.InfiniteItemQuantity) lClientItem.ItemQuantity--;

            if (objClass.ItemRecharges)
            {
                if (RestoreBool)
                {
                    // The charge is reset on the source inventory's copy in this slot and also on
                    // lClientItem, so both stay at zero even after the shield swap.
                    if (Item.Inventory.SourceInventory != null && Item.Inventory.SourceInventory.Items.ContainsKey(lClientItem.Slot))
                    {
                        Item.Inventory.SourceInventory.Items[lClientItem.Slot].CurrentItemCharge = 0;
                    }
                    lClientItem.CurrentItemCharge = 0;
                }
            }

            if (Ent.Type == EntityType.CHARACTER && objClass.InstantHealAmount > 0)
            {
                Character lHealEntity = Ent.Character.CharHealthSource ?? Ent.Character;
                // Healing is clamped to MaxHealth: health 80, MaxHealth 100 and a heal of 50 give
                // 100.
                lHealEntity.Health = Math.Min(lHealEntity.Health + objClass.InstantHealAmount, lHealEntity.MaxHealth);

                if (lHealEntity.Player)
                {
                    ScreenManager.instance.PlayUIVoiceSound("HullRepaired");
                }

                // Using a repair kit permanently fails any "no repair kits" objective for this
                // run (a level opened from the command line has no enemy and no objectives).
                if (ScreenManager.instance.LastEnemyOption != null)
                foreach (AdditionalObjective clpObjective in ScreenManager.instance.LastEnemyOption.Objectives)
                {
                    if (clpObjective.ObjectiveType == ObjectiveType.NoRepairKits)
                    {
                        clpObjective.Complete = false;
                        clpObjective.CanBeComplete = false;
                    }
                }
            }

            if (SkipObjects)
            {
                if (!string.IsNullOrEmpty(objClass.SpawnOnItemUse))
                {
                    // The spawned object records its owner, slot and inventory item. The
                    // teleporter, alarm and demo bomb branches later find it by OwnerSlot.
                    GameObject lGObj = new GameObject();
                    lGObj.Position = Ent.Position;
                  
                    lGObj.Classfile = objClass.SpawnOnItemUse;
                    lGObj.Owner = Ent;
                    lGObj.OwnerOriginal = Ent;
                    lGObj.OwnerSlot = lClientItem.Slot;
                    lGObj.OwnerInventoryItem = lClientItem;
                    
                    lGObj.Team = Ent.Team;

                    Engine.instance.AddEntity(lGObj);

                    lClientItem.SpawnedObject = lGObj;
                }

                if (!string.IsNullOrEmpty(objClass.SpawnCharacterOnItemUse))
                {
                    // The spawned character records its owner and slot; its Class is read only
                    // after it has been added to the engine.
                    Character lChar = new Character()
                    {
                        Position = Ent.Position,
                        Classname = objClass.SpawnCharacterOnItemUse,
                        Owner = Ent,
                        OwnerOriginal = Ent,
                        OwnerSlot = lClientItem.Slot
                    };
                    
                
                    Engine.instance.AddEntity(lChar);


                    if (lChar.Class.Swarmer)
                    {
                        if (Ent.Type == EntityType.CHARACTER) //add parent to swarm group. If has master should be there already
                        {
                            // The owner's swarm group is created on the first swarmer spawn and
                            // reused for later ones.
                            if (Ent.Character.OwnerSwarmGroup == null) Ent.Character.OwnerSwarmGroup = SwarmManager.Instance.CreateGroup(50);

                            SwarmManager.Instance.AddEntityToGroup(Ent.Character.OwnerSwarmGroup, lChar);
                        }
                    }

                    // A stored health above zero overrides the new character's health; zero keeps
                    // its default.
                    if (lClientItem.StoredHealth > 0)
                    {
                        lChar.Health = lClientItem.StoredHealth;
                    }

                }
            }

            // A two-player powerup used by a player is applied to every player; otherwise the
            // effects go only to the user.
            if (objClass.TwoPlayerPowerup && Ent.Type == EntityType.CHARACTER && Ent.Character.Player == true)
            {
                foreach (Character lPlayer in Engine.instance.Players)
                {
                    foreach (PowerupEffectClass lPowerupEffect in objClass.PowerupEffects)
                    {
                         ItemsFunc.ApplyPowerup(lPlayer, lPowerupEffect);
                    }
                }
            }
            else
            {
                foreach (PowerupEffectClass lPowerupEffect in objClass.PowerupEffects)
                {
                    ItemsFunc.ApplyPowerup(Ent, lPowerupEffect);
                }
            }

            if (!string.IsNullOrEmpty(objClass.ParticleEffect))
            {
                Microsoft.Xna.Framework.Vector2 lPosition;
                // The particles come from the named bone when one is given, else from the entity's
                // position.
                if (!string.IsNullOrEmpty(objClass.ParticleEffectBone))
                {
                    lPosition = SpineFunc.GetBonePosition(Ent, objClass.ParticleEffectBone);
                }
                else
                {
                    lPosition = Ent.Position;
                }
                Particles.GameParticles[objClass.ParticleEffect].Trigger(lPosition);


                // A character drawing health from another also shows the effect at that source's
                // position.
                if (Ent.Type == EntityType.CHARACTER && Ent.Character.CharHealthSource != null)
                {
                    Particles.GameParticles[objClass.ParticleEffect].Trigger(Ent.Character.CharHealthSource.Position);
                }

            }

            // The use sound is skipped after a teleport, because the teleport callback plays its
            // own sound.
            if (!string.IsNullOrEmpty(objClass.OnUseSound) && !teleported)
            {
                Engine.instance.PlaySound(objClass.OnUseSound, Ent, 45f, false);
            }

        }

        /// <summary>
        /// Builds a PowerupEffect from its class and adds it to the entity. With OverwritesSameType
        /// set, only the first existing effect of that type is removed first. A Duration above zero
        /// gives an expiry on Engine.Time; zero or less keeps the effect until it is removed.
        /// DensityMod adds Amount to the density of each fixture on the body.
        /// </summary>
        public static void ApplyPowerup(Entity ent, PowerupEffectClass effectClass)
        {
            PowerupEffect lPowerupEffect = new PowerupEffect();
            lPowerupEffect.Class = effectClass;


            if (effectClass.OverwritesSameType && HasPowerup(ent, effectClass.Type))
            {
                RemovePowerup(ent, effectClass.Type);
            }

            if (effectClass.Duration > 0)
            {
                lPowerupEffect.HasDuration = true;
                lPowerupEffect.TimeToExpire = (float)Engine.instance.Time + (effectClass.Duration);
            }

            if (effectClass.Type == PowerupEffectType.DensityMod)
            {
                foreach (Fixture lFixture in ent.Body.FixtureList)
                {
                    // The density change is added here and subtracted again in RemovePowerupEffect,
                    // when the effect is removed or expires.
                    lFixture.Shape.Density += effectClass.Amount;
                }
            }

            ent.PowerupEffects.Add(lPowerupEffect);
        }

        /// <summary>
        /// Returns whether this entity has the provided powerup.
        /// </summary>
        public static bool HasPowerup(Entity ent, PowerupEffectType type)
        {
            // In the editor every entity reports no powerups.
            if (Engine.instance.GameType == GameType.Editor) return false; //it uses the editor for the menu.

            if (ent == null) return false;
            if (ent.PowerupEffects == null) return false;

            foreach (PowerupEffect lPowerupEffect in ent.PowerupEffects)
            {
                if (lPowerupEffect.Class.Type == type) return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first effect of the given type and sets effect to null when none is found;
        /// unlike HasPowerup, it does not check PowerupEffects for null.
        /// </summary>
        public static bool TryGetPowerup(Entity ent, PowerupEffectType type, out PowerupEffect effect)
        {
            effect = null;
            if (Engine.instance.GameType == GameType.Editor) return false; //it uses the editor for the menu.

            if (ent == null) return false;

            foreach (PowerupEffect lPowerupEffect in ent.PowerupEffects)
            {
                if (lPowerupEffect.Class.Type == type)
                {
                    effect = lPowerupEffect;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes the powerup from the entity.
        /// </summary>
        /// <param name="type"></param>
        public static void RemovePowerup(Entity ent, PowerupEffectType type)
        {
            // Only the first effect of the type is removed. It is found first and removed after
            // the loop, so the list is not changed while it is being enumerated.
            PowerupEffect lPowerupEffect = null;
            foreach (PowerupEffect lPowerupEffect2 in ent.PowerupEffects)
            {
                if (lPowerupEffect2.Class.Type == type)
                {
                    lPowerupEffect = lPowerupEffect2;
                    break;
                }
            }

            if (lPowerupEffect != null)
            {
                RemovePowerupEffect(ent, lPowerupEffect);
            }
        }

        /// <summary>
        /// Subtracts the same Amount that ApplyPowerup added to each fixture's density, then drops
        /// the effect from the list.
        /// </summary>
        private static void RemovePowerupEffect(Entity ent, PowerupEffect lPowerupEffect)
        {
            if (lPowerupEffect.Class.Type == PowerupEffectType.DensityMod)
            {
                foreach (Fixture lFixture in ent.Body.FixtureList)
                {
                    lFixture.Shape.Density -= lPowerupEffect.Class.Amount;
                }
            }

            ent.PowerupEffects.Remove(lPowerupEffect);
        }

        /// <summary>
        /// Manages the character powerups (e.g. invincibility) and removes them when their time is up.
        /// </summary>
        public static void PowerupsUpdate(Entity Ent)
        {
            // Advances each effect once per call. HealthRegen adds HealthRegenAmount, clamped to
            // MaxHealth, each time NextHealthRegen passes, then schedules the next tick
            // HealthRegenRate seconds later. Effects with a duration are removed once Engine.Time
            // reaches TimeToExpire.
            float TotalTime = (float)Engine.instance.Time;
            for (int i = 0; i < Ent.PowerupEffects.Count; i++)
            {
                PowerupEffect lPowerupEffect = Ent.PowerupEffects[i];

                if (lPowerupEffect.Class.Type == PowerupEffectType.HealthRegen) //add health
                {
                    if (lPowerupEffect.NextHealthRegen < TotalTime)
                    {
                        if (Ent.Type == EntityType.CHARACTER)
                        {
                            Character lChar = Ent.Character;
                            // A character below full health has its health bar shown at full alpha
                            // and is registered once in ShowHealthEntities.
                            if (lChar.Health < lChar.MaxHealth)
                            {
                                lChar.ShowHealthAlpha = 5f;
                                if (Engine.instance.ShowHealthEntities.Contains(lChar) == false)
                                {
                                    Engine.instance.ShowHealthEntities.Add(lChar);
                                }
                            }

                            lChar.Health = Math.Min(lChar.Health + lPowerupEffect.Class.HealthRegenAmount, lChar.MaxHealth);
                        }

                        // The regen timer advances for non-character entities as well, even though
                        // their health is not changed.
                        lPowerupEffect.NextHealthRegen = TotalTime + lPowerupEffect.Class.HealthRegenRate;
                    }
                }

                // Effects without a duration never expire here.
                if (lPowerupEffect.HasDuration == false) continue;
                if (Engine.instance.Time < lPowerupEffect.TimeToExpire) continue;

                RemovePowerupEffect(Ent, lPowerupEffect);
                // The index steps back after the removal so the element that moved into slot i is not
                // skipped.
                i--;

            }
        }
    }
}
