/*
 * Handles weapon firing, projectile flight, hit resolution and personal shields for characters and
 * objects. Fire turns one trigger pull into ray hits, zaps, a cone, fluid particles or projectile
 * entities built by CreateProjectile. ProjectileUpdate and FakeProjectileUpdate then move and
 * steer those projectiles each frame. Physics contacts pass through
 * OnProjectileCollisionGameObject, which decides whether a contact counts and queues
 * OnProjectileCollisionResult on Engine.instance.OnCollision; body-less projectiles have their
 * result applied at once instead. The result step applies force, damage, sticking, ricochet and
 * removal, and sends shield hits to HitShield. Shields are switched on by ActivateShield, kept on
 * their owner by ShieldUpdate and switched off by DeactivateShield through DisableShieldAt, with
 * the shield item's Ammo acting as its charge.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ProjectMercury;
using ProjectMercury.Emitters;
using ProjectMercury.Renderers;
using ProjectMercury.Modifiers;
using Medusa.Physics;
using Medusa.Physics.Dynamics;
using Medusa.Physics.Factories;
using Medusa.Physics.Common;
using Medusa.Physics.Collision;
using Medusa.Physics.Dynamics.Contacts;
using Spine;

namespace Medusa
{
    internal class WeaponsFunc
    {
        public const float MAX_INACCURACY_ANGLE = 1f;

        /// <summary>
        /// Spends charge on character C's active shield for one hit. A hit within 0.05 s of the
        /// last charged hit is ignored entirely, so one impact that touches the shield over several
        /// fixtures or frames does not drain it repeatedly. Ammo is the shield's charge and is
        /// clamped at zero, and NextRefill pushes regeneration back by the class delay.
        /// NoShieldDamage classes skip the drain and the ignore window but still get the sound and
        /// sparks.
        /// </summary>
        public static void HitShield(Character C, float Damage, Vector2 Position, Vector2 Norm)
        {
            if (C.CurrentShield == null) return;

            if (C.CurrentShield.ShieldObject.IgnoreHitsTime > Engine.instance.Time) return;

            if (!C.CurrentShield.GameObjectClass.NoShieldDamage)
            {
                C.CurrentShield.NextRefill = Engine.instance.Time + C.CurrentShield.GameObjectClass.NextRefillTime;
                C.CurrentShield.Ammo -= Damage;
                C.CurrentShield.ShieldObject.IgnoreHitsTime = Engine.instance.Time + 0.05f;
                if (C.CurrentShield.Ammo < 0f)
                {
                    C.CurrentShield.Ammo = 0f;
                }
            }
            Engine.instance.PlaySound("Combat_M_Shield_Hit", C, Position);
            Emitter e = Particles.GameParticles["_new_hit_spark"]["sparks"];
            // The spark emitter taken from the shared effect table gets its impulse set before
            // Trigger, so the sparks fly back against the hit normal; a unit normal gives an
            // impulse of 100.
            e.ReleaseImpulse = Norm * -100f;
            Particles.GameParticles["_new_hit_spark"].Trigger(Position, C.ID);
        }

        /// <summary>
        /// Drives the 3D sound cues of a weapon from its fire flags, checked in priority order:
        /// released, newly firing, still firing. Cues are stored on the InventoryItem, and a new
        /// cue is only made when the stored one is missing or no longer playing, which keeps a
        /// fresh loop from stacking on top of a running one on every call.
        /// </summary>
        public static void WeaponSounds(Character C, InventoryItem weapon)
        {
            if (weapon.WeaponIsReleased)
            {
                if (weapon.FiringLoop != null)
                {
                    if (weapon.FiringLoop.IsPlaying)
                    {
                        // Only a loop that is still playing is stopped and dropped; a loop that
                        // has already ended stays stored until firing starts again and replaces
                        // it.
                        weapon.FiringLoop.Stop(AudioStopOptions.Immediate);
                        weapon.FiringLoop = null;
                    }
                }
                if (weapon.StartFiring != null)
                {
                    if (weapon.StartFiring.IsPlaying)
                    {
                        weapon.StartFiring.Stop(AudioStopOptions.Immediate);
                    }
                }
                if (!string.IsNullOrEmpty(weapon.GameObjectClass.ReleaseFiringSound))
                {
                    Engine.instance.PlaySound(weapon.GameObjectClass.ReleaseFiringSound, C);
                }
            }
            else if (weapon.WeaponIsFiringNew)
            {
                if (!string.IsNullOrEmpty(weapon.GameObjectClass.FiringLoop))
                {
                    if (weapon.FiringLoop == null || weapon.FiringLoop.IsStopped)
                    {
                        weapon.FiringLoop = ScreenManager.instance.SoundBank.GetCue(weapon.GameObjectClass.FiringLoop);
                        // Apply3D binds the cue to the listener and the character's emitter before
                        // Play, so it starts out positioned.
                        weapon.FiringLoop.Apply3D(Engine.instance.listener, C.Emitter);
                        weapon.FiringLoop.Play();
                    }
                }
                if (!string.IsNullOrEmpty(weapon.GameObjectClass.StartFiringSound))
                {
                    if (weapon.StartFiring == null || !weapon.StartFiring.IsPlaying)
                    {
                        weapon.StartFiring = ScreenManager.instance.SoundBank.GetCue(weapon.GameObjectClass.StartFiringSound);
                        weapon.StartFiring.Apply3D(Engine.instance.listener, C.Emitter);
                        weapon.StartFiring.Play();
                    }
                }
            }
            else if (weapon.WeaponIsFiring)
            {
                // While the loop runs, only its 3D position is refreshed so it tracks the moving
                // character; the return skips the follow-up check below.
                if (weapon.FiringLoop != null && weapon.FiringLoop.IsPlaying)
                {
                    weapon.FiringLoop.Apply3D(Engine.instance.listener, C.Emitter);
                    return;
                }
                // The follow-up loop waits until the start sound has finished, so a weapon with a
                // start sound plays it first and then FiringLoopAfterStartFiringSound. Example:
                // with a 0.5 s start cue, calls during that half second do nothing, and the first
                // call after it ends starts the loop.
                if (weapon.StartFiring == null || !weapon.StartFiring.IsPlaying)
                {
                    if (!string.IsNullOrEmpty(weapon.GameObjectClass.FiringLoopAfterStartFiringSound))
                    {
                        if (weapon.FiringLoop == null || weapon.FiringLoop.IsStopped)
                        {
                            weapon.FiringLoop = ScreenManager.instance.SoundBank.GetCue(weapon.GameObjectClass.FiringLoopAfterStartFiringSound);
                            weapon.FiringLoop.Apply3D(Engine.instance.listener, C.Emitter);
                            weapon.FiringLoop.Play();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Physics contact callback for a projectile body, where the projectile is the object on
        /// FixtureA's body. The bool it returns is the contact filter: false makes the physics skip
        /// the contact.
        /// </summary>
        public static bool OnProjectileCollision(Fixture FixtureA, Fixture FixtureB, Contact Contact)
        {
            GameObject gameObjectA = FixtureA.Body.UserData as GameObject;
            return OnProjectileCollisionGameObject(gameObjectA, FixtureA, FixtureB, Contact);
        }
        /// <summary>
        /// Decides whether a projectile contact counts and, if so, applies or queues its effect.
        /// FixtureA and Contact are null for body-less projectiles moved by FakeProjectileUpdate.
        /// The return value only controls the physical response: a hit can be recorded and still
        /// return false, which lets reflected, piercing and cone projectiles pass through while
        /// their effect still runs.
        /// </summary>
        public static bool OnProjectileCollisionGameObject(GameObject gameObjectA, Fixture FixtureA, Fixture FixtureB, Contact Contact)
        {
            GameObject gameObjectB = FixtureB.Body.UserData as GameObject;
            Entity entityB = FixtureB.Body.UserData as Entity;

            // Owner, shared-owner and parent checks keep a projectile from hitting its shooter,
            // projectiles of the same owner and objects parented to the shooter.
            if (gameObjectA.Owner == entityB) return false;

            // A projectile that has already struck a shield ignores every later contact, so one
            // shot cannot drain a shield and then also hit what is behind it.
            if (gameObjectA.HitShield) return false;

            if (gameObjectB != null)
            {
                if (gameObjectA.Owner == gameObjectB.Owner) return false;
                if (gameObjectB.Parent != null && gameObjectA.Owner == gameObjectB.Parent) return false;
                // Projectiles pass through each other unless either class opts in to
                // projectile-on-projectile collision.
                if (gameObjectB.Projectile && !gameObjectA.Class.AllowProjectileOnProjectileCollision && !gameObjectB.Class.AllowProjectileOnProjectileCollision) return false;
                if (gameObjectB.Class.IgnoreWeaponCollision) return false;
            }

            if (gameObjectA.Class.IgnoreBrushCollision && entityB.Type == EntityType.BRUSH) return false;

            if (entityB.Type == EntityType.CHARACTER)
            {
                // Flame projectiles meeting a character with the fire-resistance powerup collide
                // physically but return before any result is queued, so they deal nothing.
                // Otherwise a character is only hit when the class collides with characters or is
                // set to be removed by them.
                if (gameObjectA.Class.DecalType == DecalType.Flame && ItemsFunc.HasPowerup(entityB, PowerupEffectType.ResistFire))
                {
                    return true;
                }
                else if (!gameObjectA.Class.CharacterCollide && !gameObjectA.Class.ProjectileRemoveOnCharacterCollision) return false;
            }

            if (gameObjectA.Owner != null)
            {
                // An owner on team -1 is exempt from this filter; any other owner's projectiles
                // ignore entities on the same team.
                if (gameObjectA.Owner.Team != -1 && gameObjectA.Owner.Team == entityB.Team) return false;
            }

            if (gameObjectB != null)
            {
                if (gameObjectB.Class.IgnoreProjectileCollision) return false;
            }
            // Classes limited to shields ignore every other game object; entityB.GameObject is
            // only read once entityB is known to be an OBJECT.
            if (gameObjectA.Class.IgnoreNonShieldGameobjectCollision && entityB.Type == EntityType.OBJECT && entityB.GameObject.Class.Type != GameObjectType.SHIELD) return false;
            if (gameObjectB != null)
            {
                if (gameObjectB.Class.IgnoreGameobjectCollision) return false;
            }

            if (gameObjectA.Class.ProjectilePiercing)
            {
                // A piercing projectile hits each entity at most once: the result step records
                // every entity it hits in ProjectileCollidedList, and later contacts with those
                // entities are dropped here.
                if (gameObjectA.ProjectileCollidedList != null && gameObjectA.ProjectileCollidedList.Contains(entityB)) return false;

                // Shields stop piercing projectiles: this instance flag forces removal in the
                // result step and overrides the piercing rule there. ProjectileAttachToDoors
                // classes are exempt so they can stick to the shield instead.
                if (gameObjectB != null && gameObjectB.Class.Type == GameObjectType.SHIELD && !gameObjectA.Class.ProjectileAttachToDoors)
                {
                    gameObjectA.ProjectileRemoveOnCollision = true;
                }
            }

            Vector2 Norm = Vector2.Zero;
            FixedArray2<Vector2> points;
            if (FixtureA != null)
            {
                // The normal is flipped when the projectile is the contact's second fixture, so
                // Norm has the same sense relative to the projectile whichever order the contact
                // lists the two fixtures in.
                Contact.GetWorldManifold(out Norm, out points);
                if (FixtureA != Contact.FixtureA) Norm *= -1f;

                // A zero first contact point is treated as missing and replaced by the projectile
                // body's position, so the effect still has a place to happen.
                if (points[0] == Vector2.Zero)
                {
                    points[0] = FixtureA.Body.Position;
                }
            }
            else
            {
                // Body-less projectiles have no manifold: the hit point is the projectile's
                // position and the normal is its normalized travel direction.
                points = new FixedArray2<Vector2>();
                points[0] = gameObjectA.Position;
                Norm = Vector2.Normalize(gameObjectA.FakeProjectile_Speed);
            }

            if (entityB.Type == EntityType.CHARACTER)
            {
                // For characters whose skeleton has bounding boxes, a contact point outside their
                // combined box is rejected, so only hits on the drawn shape count; the point is
                // converted to display units because the bounds are tested in those units.
                // Characters with NonBoundingBoxCollisionsEnabled, or with no boxes at all, skip
                // this test.
                if (!entityB.Character.Class.NonBoundingBoxCollisionsEnabled)
                {
                    Character C = entityB as Character;
                    Vector2 displayPos = ConvertUnits.ToDisplayUnits(points[0]);
                    if (C.bounds.BoundingBoxes.Count > 0 && !C.bounds.AabbContainsPoint(displayPos.X, displayPos.Y))
                    {
                        return false;
                    }
                }
            }

            if (FixtureA == null)
            {
                // Body-less hits are resolved at once. Physics hits are appended to
                // Engine.instance.OnCollision with OnProjectileCollisionResult as the callback,
                // carrying the fixtures, point and normal found here.
                OnProjectileCollisionResultGameObject(gameObjectA, null, FixtureB, points[0], Norm);
            }
            else
            {
                Engine.instance.OnCollision.Add(new OnCollision()
                {
                    ResultFunction = OnProjectileCollisionResult,
                    fixA = FixtureA, fixB = FixtureB, Position = points[0], Norm = Norm
                });
            }

            // After the hit has been recorded, these returns make reflecting objects, piercing
            // projectiles (except against brushes) and cones pass through physically; every other
            // counted hit gets a normal contact response.
            if (entityB.Type == EntityType.OBJECT && gameObjectB.Class.ReflectProjectiles) return false;

            if (gameObjectA.Class.ProjectilePiercing && entityB.Type != EntityType.BRUSH) return false;

            if (gameObjectA.Class.ProjectileIsCone) return false;

            return true;
        }
        /// <summary>
        /// Callback run from the collision queue; it recovers the projectile from FixtureA's body
        /// and hands over to the shared result routine.
        /// </summary>
        public static void OnProjectileCollisionResult(Fixture FixtureA, Fixture FixtureB, Vector2 Position, Vector2 Norm)
        {
            GameObject gameObjectA = FixtureA.Body.UserData as GameObject;
            OnProjectileCollisionResultGameObject(gameObjectA, FixtureA, FixtureB, Position, Norm);
        }
        /// <summary>
        /// Applies a counted projectile hit to entityB. Local flags collect decisions step by step:
        /// reflection and team swap, push, damage by target type, debris, sticking, removal rules,
        /// ricochet, stun, decal, and finally whether the projectile is removed. Order matters
        /// because later rules override earlier ones: piercing clears removal, the shield flag set
        /// in the filter forces it again, ricochet decides on its own, and the boost window cancels
        /// it last.
        /// </summary>
        public static void OnProjectileCollisionResultGameObject(GameObject gameObjectA, Fixture FixtureA, Fixture FixtureB, Vector2 Position, Vector2 Norm)
        {
            GameObject gameObjectB = FixtureB.Body.UserData as GameObject;
            Entity entityB = FixtureB.Body.UserData as Entity;

            bool DoRemoveEntity = true;
            bool IsStickProjectile = false;
            bool TakeDamage = true;
            bool DoDebris = true;
            bool IsReflectProjectile = false;

            // The target may have been removed between the contact and this call; nothing is
            // applied to it then.
            if (entityB.Removed) return;

            // Entities are recorded here rather than in the filter, so only hits that reach the
            // result step block repeat contacts with the same entity.
            if (gameObjectA.Class.ProjectilePiercing)
            {
                if (gameObjectA.ProjectileCollidedList == null)
                {
                    gameObjectA.ProjectileCollidedList = new List<Entity>();
                }
                gameObjectA.ProjectileCollidedList.Add(entityB);
            }

            // The impact velocity is read before any reflection below changes it, so the push uses
            // the incoming direction.
            Vector2 CurrentProjVelocity = Vector2.Zero;
            if (gameObjectA.Body == null)
            {
                CurrentProjVelocity = gameObjectA.FakeProjectile_Speed;
            }
            else
            {
                CurrentProjVelocity = gameObjectA.Body.LinearVelocity;
            }

            // Reflection sends the projectile back along -Norm with unchanged speed, for both body
            // and body-less projectiles. Example: speed 20 and Norm (1,0) give a new velocity of
            // (-20,0). Sine-wave projectiles also get their base velocity reset, because
            // ProjectileUpdate rebuilds their velocity from ProjectileStartVelocity every frame
            // and would otherwise undo the bounce.
            if (entityB.Type == EntityType.OBJECT && gameObjectB.Class.ReflectProjectiles && !gameObjectA.Class.IgnoreProjectileRefectTeamSwitch)
            {
                if (gameObjectA.Class.FakeProjectile)
                {
                    gameObjectA.FakeProjectile_Speed = -Norm * gameObjectA.FakeProjectile_Speed.Length();
                    if (gameObjectA.Class.ProjectileSineFrequency > 0f)
                    {
                        gameObjectA.ProjectileStartVelocity = gameObjectA.FakeProjectile_Speed;
                    }
                }
                else
                {
                    float vel_length = gameObjectA.Body.LinearVelocity.Length();
                    gameObjectA.Body.LinearVelocity = -Norm * vel_length;
                    if (gameObjectA.Class.ProjectileSineFrequency > 0f)
                    {
                        gameObjectA.ProjectileStartVelocity = gameObjectA.Body.LinearVelocity;
                    }
                }
                DoRemoveEntity = false;
                IsReflectProjectile = true;
            }

            // Team swap only toggles teams 0 and 1, and ownership moves to the hit object's owner,
            // or to the object itself when it has none, so later owner and team checks treat the
            // returned shot as theirs.
            if (entityB.Type == EntityType.OBJECT && gameObjectB.Class.SwapProjectileTeamOnContact && !gameObjectA.Class.IgnoreProjectileRefectTeamSwitch)
            {
                if (gameObjectA.Team == 0)
                {
                    gameObjectA.Team = 1;
                }
                else if (gameObjectA.Team == 1)
                {
                    gameObjectA.Team = 0;
                }

                if (entityB.Owner != null)
                {
                    gameObjectA.Owner = entityB.Owner;
                }
                else
                {
                    gameObjectA.Owner = entityB;
                }
            }

            // Three push modes in priority order: a force along the incoming velocity when the
            // projectile moves and has HitForce, otherwise a distance-scaled cone push, otherwise
            // a knockback impulse. Hits on an owned shield push the shield's owner rather than the
            // shield body. HitForce is multiplied by 100, so HitForce 5 applies 500 along the unit
            // direction.
            if (CurrentProjVelocity.Length() > 0f && gameObjectA.Class.HitForce > 0f)
            {
                if (entityB.Type == EntityType.OBJECT && entityB.GameObject.Class.Type == GameObjectType.SHIELD && entityB.Owner != null)
                {
                    entityB.Owner.Body.ApplyForce(Vector2.Normalize(CurrentProjVelocity) * gameObjectA.Class.HitForce * 100f);
                }
                else
                {
                    entityB.Body.ApplyForce(Vector2.Normalize(CurrentProjVelocity) * gameObjectA.Class.HitForce * 100f, Position);
                }
            }
            else if (gameObjectA.Class.ProjectileIsCone)
            {
                Vector2 toEnt = entityB.Position - gameObjectA.Position;
                Vector2 toEntNorm = Vector2.Normalize(toEnt);
                // The cone push fades linearly to zero at ConeRadius: with radius 10 and the
                // target 4 away the factor is 0.6, and beyond the radius it is clamped to 0.
                // Targets that are projectiles are pushed with 75 times their mass instead of the
                // flat 100.
                float falloffFactor = Math.Max((1f - (toEnt.Length() / gameObjectA.Class.ConeRadius)), 0f);
                float hitForceMult = 100f;
                if (gameObjectB != null && gameObjectB.Projectile)
                {
                    hitForceMult = 75f * gameObjectB.Body.Mass;
                }

                entityB.Body.ApplyForce(toEntNorm * gameObjectA.Class.HitForce * hitForceMult * falloffFactor, Position);
                TakeDamage = false;
                // Damage from a cone is gated to one tick per second through the cone's
                // NextDamage, while the push happens on every contact. NextDamage belongs to the
                // cone, so one tick is shared by everything inside it.
                if (gameObjectA.NextDamage < Engine.instance.Time)
                {
                    TakeDamage = true;
                    gameObjectA.NextDamage = (float)Engine.instance.Time + 1f;
                }
                // The target loses its own air control for 0.1 s after each cone push.
                entityB.NoAirControlTime = Engine.instance.Time + 0.1f;
            }
            else if (gameObjectA.Class.ProjectileDoesKnockback)
            {
                Body apply_body = entityB.Body;
                Vector2 apply_dir = Vector2.Normalize(entityB.Position - gameObjectA.Position);
                if (entityB.Type == EntityType.OBJECT && entityB.GameObject.Class.Type == GameObjectType.SHIELD && entityB.Owner != null)
                {
                    apply_body = entityB.Owner.Body;
                }
                apply_body.ApplyLinearImpulse(apply_dir * gameObjectA.Class.KnockbackForce);
                // Knockback takes away the target's air control for KnockbackTime seconds.
                entityB.NoAirControlTime = Engine.instance.Time + gameObjectA.Class.KnockbackTime;
            }

            // Immunity and zero-damage classes turn damage off here, but a hit on a character's
            // named hit box below turns it back on.
            if (entityB.ImmuneToProjectiles)
            {
                TakeDamage = false;
            }

            if (gameObjectA.Class.DamagePerShot == 0f)
            {
                TakeDamage = false;
            }

            // A hit inside the character's HitBox attachment forces damage on, even for targets
            // immune to projectiles or for cone contacts between ticks.
            if (entityB.Character != null)
            {
                if (!String.IsNullOrEmpty(entityB.Character.Class.HitBox))
                {
                    Vector2 displayPos = ConvertUnits.ToDisplayUnits(Position);
                    BoundingBoxAttachment bba = null;
                    BoundingBoxAttachment result = (bba = entityB.bounds.ContainsPoint(displayPos.X, displayPos.Y));
                    if (result != null && bba.Name == entityB.Character.Class.HitBox)
                    {
                        TakeDamage = true;
                    }
                }
            }

            // Health before damage lets the debris step below tell whether the hit hurt anything.
            float PreHealth = entityB.Health;
            bool PlayDebrisSound = true;

            if (TakeDamage)
            {
                // Damage is DamagePerShot times the multiplier stored on the projectile at
                // creation, and times its scale for ScaleDamage classes. Example: 10 × 1.5 × scale
                // 2 gives 30.
                float damage_dealt = gameObjectA.Class.DamagePerShot * gameObjectA.ProjectileDamageMultiplier;
                if (gameObjectA.Class.ScaleDamage)
                {
                    damage_dealt = damage_dealt * gameObjectA.Scale;
                }
                if (entityB.Type == EntityType.CHARACTER)
                {
                    Character C = entityB as Character;

                    // A player hit by a projectile they originally fired takes half, so 30 becomes
                    // 15. OwnerOriginal is not changed by a team swap, so a player's own reflected
                    // shot still counts here.
                    if (C.Player && gameObjectA.OwnerOriginal == C) {
                        damage_dealt *= 0.5f;
                    }

                    CFunc.Hurt(C, gameObjectA.Owner, Position, damage_dealt, Norm, false);
                    // MarkTarget classes record themselves as the last projectile to hit the
                    // character.
                    if (gameObjectA.Class.MarkTarget) {
                        C.LastProjectileHit = gameObjectA;
                    }
                    if (C.Player) {
                        // A player's camera shakes by HitForce / 50 with a 0.75 second value, so
                        // HitForce 100 shakes by 2.
                        Engine.instance.Camera.Shake(gameObjectA.Class.HitForce / 50f, 0.75f);
                    }

                    if (gameObjectA.Class.PowerupEffects != null)
                    {
                        foreach (PowerupEffectClass ec in gameObjectA.Class.PowerupEffects)
                        {
                            ItemsFunc.ApplyPowerup(entityB, ec);
                        }
                    }
                }
                else if (entityB.Type == EntityType.OBJECT && entityB.GameObject.Class.Type == GameObjectType.SHIELD_FOR_SYSTEMS)
                {
                    // Shields guarding systems only play the shield-hit sound; no damage is dealt
                    // and the debris sound is skipped.
                    PlayDebrisSound = false;
                    Engine.instance.PlaySound("Combat_M_Shield_Hit", entityB, Position);
                }
                else if (entityB.Type == EntityType.OBJECT && gameObjectB.Class.Type == GameObjectType.SHIELD)
                {
                    // Marks the projectile so the filter ignores its further contacts; reflected
                    // and piercing shots keep flying and are not marked.
                    if (!IsReflectProjectile && !gameObjectA.Class.ProjectilePiercing)
                    {
                        gameObjectA.HitShield = true;
                    }
                    // The damage is charged to the owning character's active shield through
                    // HitShield.
                    HitShield(entityB.Owner.Character, damage_dealt, Position, Norm);
                    PlayDebrisSound = false;
                }
                else if (entityB.Type == EntityType.OBJECT)
                {
                    // Damage goes to the hit object when it has health or forces damage, else to a
                    // parent object with health, else straight to a parent character through Hurt.
                    // Example: a child part with no health on a parent object with 50 health
                    // passes the damage to the parent. DESTROYABLE objects are excluded from the
                    // ObjectDamage call.
                    GameObject gameObject = null;
                    if (entityB.GameObject.Class.Health > 0f)
                    {
                        gameObject = entityB.GameObject;
                    }
                    else if (entityB.GameObject.Class.ForceTakeDamage)
                    {
                        gameObject = entityB.GameObject;
                    }
                    else if (entityB.Parent != null && entityB.Parent.Type == EntityType.OBJECT && entityB.Parent.GameObject.Class.Health > 0f)
                    {
                        gameObject = entityB.Parent.GameObject;
                    }
                    else if (entityB.Parent != null && entityB.Parent.Type == EntityType.CHARACTER)
                    {
                        CFunc.Hurt(entityB.Parent.Character, gameObjectA.Owner, Position, damage_dealt, Norm, false);
                    }
                    if (gameObject != null && entityB.GameObject.Class.Type != GameObjectType.DESTROYABLE)
                    {
                        OFunc.ObjectDamage(gameObject, damage_dealt, Position, Norm, false, gameObjectA.Class);
                    }
                }
            }

            // Debris sparks and sound play only when the hit changed no health, so damaging hits
            // do not spark here; each projectile makes at most one debris effect every 0.5 s.
            if (PreHealth == entityB.Health && !gameObjectA.Class.NoDebrisOnHit)
            {
                if (DoDebris && gameObjectA.NextDebrisEffect < Engine.instance.Time)
                {
                    Particles.GameParticles["_new_hit_spark"].Trigger(Position, gameObjectA.ID);
                    if (PlayDebrisSound)
                    {
                        Engine.instance.PlaySound("Debris_Medium", gameObjectA, Position);
                    }
                    gameObjectA.NextDebrisEffect = (float)Engine.instance.Time + 0.5f;
                }
            }

            // Sticking depends on the target type: characters and brushes by their flags, systems
            // and system children by the systems flag, doors, shields and tripwires by the doors
            // flag, and targets whenever the shot does not pierce.
            if (entityB.Type == EntityType.CHARACTER)
            {
                if (gameObjectA.Class.ProjectileAttachToCharacters)
                {
                    IsStickProjectile = true;
                }
            }
            else if (entityB.Type == EntityType.BRUSH)
            {
                if (gameObjectA.Class.ProjectileAttachToBrushes)
                {
                    IsStickProjectile = true;
                }
            }
            else if (entityB.Type == EntityType.OBJECT)
            {
                if (gameObjectA.Class.ProjectileAttachToSystems && (gameObjectB.Class.System || gameObjectB.Class.Type == GameObjectType.SYSTEM_CHILD))
                {
                    IsStickProjectile = true;
                }
                else if (gameObjectA.Class.ProjectileAttachToDoors && gameObjectB.Class.Type == GameObjectType.DOOR)
                {
                    IsStickProjectile = true;
                }
                else if (gameObjectA.Class.ProjectileAttachToDoors && gameObjectB.Class.Type == GameObjectType.SHIELD)
                {
                    IsStickProjectile = true;
                }
                else if (gameObjectA.Class.ProjectileAttachToDoors && gameObjectB.Class.Type == GameObjectType.TRIPWIRE)
                {
                    IsStickProjectile = true;
                }
                else if (gameObjectB.Class.Type == GameObjectType.TARGET && !gameObjectA.Class.ProjectilePiercing)
                {
                    IsStickProjectile = true;
                }
            }

            // Removal rules for shots that were not reflected: start from the class default, then
            // each type-specific flag can force removal and a target flagged
            // DontRemoveOtherProjectileOnCollision cancels it. Reflected shots skip all of this
            // and stay alive.
            if (!IsReflectProjectile)
            {
                if (!gameObjectA.Class.ProjectileRemoveOnCollision)
                {
                    DoRemoveEntity = false;
                }
                if (gameObjectA.Class.ProjectileRemoveOnBrushCollision && entityB.Type == EntityType.BRUSH)
                {
                    DoRemoveEntity = true;
                }
                if (gameObjectA.Class.ProjectileRemoveOnCharacterCollision && entityB.Type == EntityType.CHARACTER)
                {
                    DoRemoveEntity = true;
                }
                if (gameObjectA.Class.ProjectileRemoveOnGameObjectCollision && entityB.Type == EntityType.OBJECT && entityB.GameObject.Class.Type != GameObjectType.SHIELD)
                {
                    DoRemoveEntity = true;
                }
                if (gameObjectA.Class.ProjectileRemoveOnShieldCollision && entityB.Type == EntityType.OBJECT && gameObjectB.Class.Type == GameObjectType.SHIELD)
                {
                    DoRemoveEntity = true;
                }
                // A projectile that clears others removes the hit projectile here, whatever
                // happens to itself.
                if (gameObjectA.Class.ProjectileRemovesOtherProjectiles && entityB.Type == EntityType.OBJECT && entityB.GameObject.Projectile && entityB.GameObject.Class.AllowOtherProjectilesToRemove)
                {
                    Engine.instance.RemoveEntity(entityB, false);
                }
                if (entityB.Type == EntityType.OBJECT && entityB.GameObject.Class.DontRemoveOtherProjectileOnCollision)
                {
                    DoRemoveEntity = false;
                }
            }
            // Piercing keeps the projectile alive except on brushes, and the shield flag set by
            // the filter then overrides piercing.
            if (gameObjectA.Class.ProjectilePiercing && entityB.Type != EntityType.BRUSH)
            {
                DoRemoveEntity = false;
            }
            if (gameObjectA.ProjectileRemoveOnCollision)
            {
                DoRemoveEntity = true;
            }

            // Ricochet counts bounces off solid brushes and doors and decides removal on its own
            // for those hits. With ProjectileRicochetCount 3, the first two such hits raise the
            // counter to 1 and 2 and keep the projectile; on the third the counter 2 reaches 3 - 1
            // and it is removed.
            if (gameObjectA.Class.ProjectileRicochetCount > 0)
            {
                bool IsRicochetable = false;
                if (entityB.Type == EntityType.BRUSH && ((Brush)entityB).Solid)
                {
                    IsRicochetable = true;
                }
                else if (entityB.Type == EntityType.OBJECT)
                {
                    if (gameObjectB.Class.Type == GameObjectType.DOOR || gameObjectB.Class.Type == GameObjectType.SYSTEM_DOOR)
                    {
                        IsRicochetable = true;
                    }
                }

                if (IsRicochetable)
                {
                    if (gameObjectA.ProjectileCurrentRicochetCount >= gameObjectA.Class.ProjectileRicochetCount - 1)
                    {
                        DoRemoveEntity = true;
                    }
                    else
                    {
                        ++gameObjectA.ProjectileCurrentRicochetCount;
                        DoRemoveEntity = false;
                    }
                }
            }

            // Stun applies to every target except doors; StunTime is stored as an absolute game
            // time.
            if (gameObjectA.Class.StunTime > 0f)
            {
                bool ApplyStunTime = true;
                if (entityB.Type == EntityType.OBJECT && entityB.GameObject.Class.Type == GameObjectType.DOOR)
                {
                    ApplyStunTime = false;
                }
                if (ApplyStunTime)
                {
                    entityB.StunTime = (float)Engine.instance.Time + gameObjectA.Class.StunTime;
                }
            }
            // Each impact asks the fluid simulation to check for ignition within radius 2 of the
            // hit point.
            if (Engine.instance.FluidSimulation != null)
            {
                Engine.instance.FluidSimulation.CheckAreaForIgnite(Position, 2f);
            }

            // Sticking happens once, only while BodyToFollow is empty. The impact point is stored
            // in the target body's local frame so the projectile rides along as that body moves
            // and turns, and collisions between the two bodies are switched off so the stuck
            // projectile stops hitting its host. RecoverAmmoInteract is hooked so the shot can be
            // picked back up.
            if (IsStickProjectile && gameObjectA.BodyToFollow == null)
            {
                gameObjectA.BodyToFollow = entityB.Body;
                gameObjectA.BodyToFollowLocal = entityB.Body.GetLocalPoint(gameObjectA.Position);
                if (gameObjectA.Body != null)
                {
                    entityB.Body.IgnoreCollisionWith(gameObjectA.Body);
                }
                if (gameObjectA.Class.RecoverAmmoAfterAttach)
                {
                    gameObjectA.Interact += RecoverAmmoInteract;
                }
                if (gameObjectA.Class.ProjectileTurnStaticOnAttach && gameObjectA.Body != null)
                {
                    gameObjectA.Body.IsStatic = true;
                }
            }

            // Impact data is kept on the projectile; brush hits by bullet or flame decal classes
            // also leave a decal at the impact point.
            gameObjectA.ImpactNormal = Norm;
            gameObjectA.ImpactPosition = Position;
            gameObjectA.ImpactEntity = entityB;
            if (entityB.Type == EntityType.BRUSH)
            {
                DecalType currentdecaltype = gameObjectA.Class.DecalType;
                if (currentdecaltype == DecalType.Bullet || currentdecaltype == DecalType.Flame)
                {
                    CreateDecal(gameObjectA.Class, gameObjectA.ImpactPosition, gameObjectA.ImpactNormal, gameObjectA.Scale);
                }
            }

            // Hits on a system child of a core protected by ShieldedBy are counted on the game
            // instance; from the sixth such hit on, the campaign trigger is added again on every
            // hit.
            if (entityB.Type == EntityType.OBJECT && entityB.GameObject.Class.Type == GameObjectType.SYSTEM_CHILD && entityB.GameObject.Parent != null && entityB.GameObject.Parent.Type == EntityType.OBJECT && entityB.GameObject.Parent.GameObject.Class.Type == GameObjectType.CORE && entityB.GameObject.Parent.GameObject.ShieldedBy != null)
            {
                CryptarkGame.instance_crypt.CoreHitsToTriggerShieldedDialog++;
                if (CryptarkGame.instance_crypt.CoreHitsToTriggerShieldedDialog > 5)
                {
                    ScreenManager.instance.CurrentCampaign.AddTrigger("core_shielded");
                }
            }

            // During the first ProjectileBoostStart seconds after StartTime a hit never removes
            // the projectile. Example: BoostStart 0.5 and fired at t = 10, so a hit at t = 10.3
            // keeps it.
            if (gameObjectA.Class.ProjectileBoostStart > 0 && gameObjectA.StartTime > (Engine.instance.Time - gameObjectA.Class.ProjectileBoostStart))
            {
                DoRemoveEntity = false;
            }

            if (DoRemoveEntity)
            {
                Engine.instance.RemoveEntity(gameObjectA, false);
            }
        }

        /// <summary>
        /// Adds a randomly chosen bullet decal texture at an impact point, and does nothing when no
        /// decal textures are loaded. The decal list is trimmed from the front once it holds more
        /// than 100, so the oldest decal goes first and the count settles at 101. The position is
        /// nudged a random 0 to 1 units along the normal, and a zero normal means no nudge. Scale
        /// follows the projectile only for ScaleDamage classes, as damage does.
        /// </summary>
        public static void CreateDecal(GameObjectClass objClass, Vector2 ImpactPosition, Vector2 ImpactNormal, float scale = 1f)
        {
            if (CryptarkGame.instance_crypt.BulletDecals == null) return;

            float FinalBulletDecalScale = objClass.DecalScale;
            if (objClass.ScaleDamage)
            {
                FinalBulletDecalScale = FinalBulletDecalScale * scale;
            }

            var element = MiscFunc.RandomElement(CryptarkGame.instance_crypt.BulletDecals);

            if (Engine.instance.Decals.Count > 100)
            {
                Engine.instance.Decals.RemoveAt(0);
            }

            Vector2 pos = ImpactPosition;
            if (ImpactNormal != Vector2.Zero)
            {
                pos += ImpactNormal * MiscFunc.RandomBetween(0f, 1f);
            }

            Engine.instance.Decals.Add(new Decal
            {
                Texture = element,
                Position = pos,
                Rotation = MiscFunc.RandomBetween(-(float)Math.PI, (float)Math.PI),
                Scale = FinalBulletDecalScale,
                Time = Engine.instance.Time
            });
        }

        /// <summary>
        /// Returns the force that would turn the body's velocity into one along target at
        /// ProjectileSpeed within one frame: the velocity change times mass over elapsed seconds,
        /// scaled by control. Only the direction of target matters because it is normalized.
        /// Example: mass 1, dt 1/60, velocity (10,0), target (0,1), speed 10 and control 1 give a
        /// change of (-10,10) and a force of (-600,600); control 0.05 asks for 5% of that each
        /// frame, a gradual turn.
        /// </summary>
        public static Vector2 GetForceToTarget(GameObject gameObject, Vector2 target, float control = 1)
        {
            Vector2 toTarget = Vector2.Normalize(target);
            Vector2 currentVelocity = gameObject.Body.LinearVelocity;
            Vector2 destinationVelocity = toTarget * gameObject.ProjectileSpeed;
            Vector2 change = control * (destinationVelocity - currentVelocity);
            return change * (gameObject.Body.Mass / (float)Engine.instance.GameTime.ElapsedGameTime.TotalSeconds);
        }

        /// <summary>
        /// Per-frame behaviour of a projectile entity, run in a fixed order: trail particles, range
        /// limit, sine weave, random wander, boost, target or aim following, target-found removal,
        /// periodic area damage and mesh effect radius. Most steps apply forces and so add up
        /// through the physics step; turn homing, aim following and the homing speed cap write
        /// velocity directly.
        /// </summary>
        public static void ProjectileUpdate(Entity Ent)
        {
            GameObject gameObject = Ent.GameObject;
            
            // Trail bursts are spaced by distance, one every 4 units of travel and only while
            // faster than 1, so slow or stuck projectiles do not pile up particles.
            if (!String.IsNullOrEmpty(gameObject.Class.WeaponTrailEffect))
            {
                Vector2 vel = gameObject.Body.LinearVelocity;
                if (vel.Length() > 1f)
                {
                    if (Vector2.Distance(gameObject.Body.Position, gameObject.LastWeaponTrailParticlePosition) > 4f)
                    {
                        var ef = Particles.GameParticles[gameObject.Class.WeaponTrailEffect];
                        var em = ef["Basic Emitter"];
                        em.ReleaseRotation = (float)gameObject.Body.Rotation;
                        ef.Trigger(gameObject.Position, gameObject.ID);
                        gameObject.LastWeaponTrailParticlePosition = gameObject.Body.Position;
                    }
                }
            }

            // Range is the straight distance from StartPosition, not the length of the path
            // travelled.
            if (gameObject.Class.ProjectileRange > 0f)
            {
                if (Vector2.Distance(gameObject.Position, gameObject.StartPosition) > gameObject.Class.ProjectileRange)
                {
                    Engine.instance.RemoveEntity(Ent, false);
                }
            }
            
            // The velocity is the starting velocity rotated by sin(phase) ×
            // ProjectileSineStrength, and the phase advances by frequency × elapsed time. With
            // strength 0.3 and the starting phase of π/2 set at creation, the first frame is
            // turned by 0.3 rad, then the heading swings to -0.3 and back. Body projectiles reach
            // it through a GetForceToTarget force; body-less ones take the velocity directly.
            if (gameObject.Class.ProjectileSineFrequency > 0f)
            {
                Vector2 newVelocity = Vector2.Transform(gameObject.ProjectileStartVelocity, Matrix.CreateRotationZ((float)Math.Sin(gameObject.ProjectileSineCurrent) * gameObject.Class.ProjectileSineStrength));
                if (gameObject.Class.FakeProjectile)
                {
                    gameObject.FakeProjectile_Speed = newVelocity;
                }
                else
                {
                    Vector2 force = GetForceToTarget(gameObject, newVelocity);
                    gameObject.Body.ApplyForce(force);
                }
                gameObject.ProjectileSineCurrent += (float)Engine.instance.ElapsedTime * gameObject.Class.ProjectileSineFrequency;
            }

            // Random wander starts only after the boost window. A new target inside
            // ±RandTargetRange on each axis is picked after a random delay between the class
            // minimum and maximum, and steering uses 5% control so the drift is gentle.
            if (gameObject.Class.MaxNewRandTargetDelay > 0)
            {
                if (gameObject.Class.ProjectileBoostStart <= 0 || gameObject.StartTime <= (Engine.instance.Time - gameObject.Class.ProjectileBoostStart))
                {
                    if (gameObject.NextNewRandTarget <= Engine.instance.Time)
                    {
                        gameObject.CurrentRandTarget = new Vector2(MiscFunc.RandomBetween(-1f, 1f), MiscFunc.RandomBetween(-1f, 1f)) * gameObject.Class.RandTargetRange;
                        gameObject.NextNewRandTarget = (float)Engine.instance.Time + MiscFunc.RandomBetween(gameObject.Class.MinNewRandTargetDelay, gameObject.Class.MaxNewRandTargetDelay);
                    }

                    gameObject.Body.ApplyForce(GetForceToTarget(gameObject, gameObject.CurrentRandTarget, 0.05f));
                }
            }

            // Boosting pushes along the current heading until ProjectileBoostMaxSpeed once the
            // boost delay has passed; ProjectileSpeed is updated to the new speed so the homing
            // cap and GetForceToTarget use it. A stationary projectile gets no push since it has
            // no heading.
            if (gameObject.Class.ProjectileBoostForce > 0f)
            {
                Vector2 vel = gameObject.Body.LinearVelocity;
                if (vel.Length() < gameObject.Class.ProjectileBoostMaxSpeed && gameObject.StartTime < (Engine.instance.Time - gameObject.Class.ProjectileBoostStart))
                {
                    if (gameObject.Body.LinearVelocity != Vector2.Zero)
                    {
                        gameObject.Body.ApplyForce(gameObject.Class.ProjectileBoostForce * Vector2.Normalize(gameObject.Body.LinearVelocity));
                    }
                    gameObject.ProjectileSpeed = gameObject.Body.LinearVelocity.Length();
                }
            }

            // A missing or removed target is replaced by the closest damageable entity within
            // ProjectileTargetSeekRange that has a clear line of sight.
            if (gameObject.Class.ProjectileFollowTarget || gameObject.Class.RemoveOnProjectileTargetFound || gameObject.Class.ProjectileFollowAim)
            {
                if (gameObject.Class.ProjectileFollowTarget || gameObject.Class.RemoveOnProjectileTargetFound)
                {
                    if (gameObject.ProjectileTarget == null || gameObject.ProjectileTarget.Removed)
                    {
                        bool SeekTarget = false;
                        if (Ent.Owner != null)
                        {
                            SeekTarget = true;
                        }
                        if (SeekTarget)
                        {
                            gameObject.ProjectileTarget = FindClosestDamagableEntity(gameObject, gameObject.Class.ProjectileTargetSeekRange);
                        }
                        else
                        {
                            gameObject.ProjectileTarget = Ent.Owner != null ? Ent.Owner.FindCharacter : null;
                        }
                    }
                }
                // Force homing pulls toward the target and then caps speed at ProjectileSpeed, so
                // once at full speed the pull can only turn the projectile.
                if (gameObject.Class.ProjectileFollowTarget && gameObject.Class.ProjectileFollowTargetForce > 0f && gameObject.ProjectileTarget != null)
                {
                    Vector2 toEnt = Vector2.Normalize(gameObject.ProjectileTarget.Position - gameObject.Position);
                    gameObject.Body.ApplyForce(toEnt * gameObject.Class.ProjectileFollowTargetForce);
                    if (gameObject.Body.LinearVelocity.Length() > gameObject.ProjectileSpeed)
                    {
                        gameObject.Body.LinearVelocity = Vector2.Normalize(gameObject.Body.LinearVelocity) * gameObject.ProjectileSpeed;
                    }
                }
                else if (gameObject.Class.ProjectileFollowTarget && gameObject.ProjectileTarget != null && gameObject.ProjectileNextFollowTargetRotate <= Engine.instance.Time)
                {
                    // Turn homing rotates the velocity once per ProjectileFollowTargetRotateDelay.
                    // The dot with the velocity's perpendicular is the sine of the angle to the
                    // target; it is used as the turn in radians and clamped to
                    // ±ProjectileFollowTargetMaxRotate. Example: a target straight to the side
                    // gives 1, clamped to a maximum of 0.2, so each step turns 0.2 rad.
                    Vector2 toEnt = Vector2.Normalize(gameObject.ProjectileTarget.Position - gameObject.Position);
                    Vector2 currentVelocity = Vector2.Zero;
                    if (gameObject.Class.FakeProjectile)
                    {
                        currentVelocity = gameObject.FakeProjectile_Speed;
                    }
                    else
                    {
                        currentVelocity = gameObject.Body.LinearVelocity;
                    }

                    Vector2 right = Vector2.Normalize(new Vector2(-currentVelocity.Y, currentVelocity.X));
                    float rotAngle = Vector2.Dot(toEnt, right);
                    if (rotAngle < 0f)
                    {
                        rotAngle = Math.Max(rotAngle, -gameObject.Class.ProjectileFollowTargetMaxRotate);
                    }
                    else
                    {
                        rotAngle = Math.Min(rotAngle, gameObject.Class.ProjectileFollowTargetMaxRotate);
                    }

                    Vector2 newVelocity = Vector2.Transform(currentVelocity, Matrix.CreateRotationZ(rotAngle));
                    // Normalizing a zero velocity yields NaN in XNA; this check keeps such a
                    // result from being written back.
                    if (!float.IsNaN(newVelocity.X))
                    {
                        if (gameObject.Class.FakeProjectile)
                        {
                            gameObject.FakeProjectile_Speed = newVelocity;
                        }
                        else
                        {
                            gameObject.Body.LinearVelocity = newVelocity;
                        }
                    }

                    gameObject.ProjectileNextFollowTargetRotate = (float)Engine.instance.Time + gameObject.Class.ProjectileFollowTargetRotateDelay;

                }
                else if (gameObject.Class.ProjectileFollowAim && gameObject.ProjectileNextFollowTargetRotate <= Engine.instance.Time)
                {
                    // Aim following steers toward the owner's FocusRotation in the same clamped
                    // way, and waits while the owner has no focus point.
                    if (Ent.Owner.Focus != Vector2.Zero)
                    {
                        Vector2 shooterFocus = new Vector2((float)Math.Cos(Ent.Owner.FocusRotation), (float)Math.Sin(Ent.Owner.FocusRotation));
                        Vector2 right = Vector2.Normalize(new Vector2(-gameObject.Body.LinearVelocity.Y, gameObject.Body.LinearVelocity.X));
                        float rotAngle = Vector2.Dot(shooterFocus, right);
                        if (rotAngle < 0f)
                        {
                            rotAngle = Math.Max(rotAngle, -gameObject.Class.ProjectileFollowTargetMaxRotate);
                        }
                        else
                        {
                            rotAngle = Math.Min(rotAngle, gameObject.Class.ProjectileFollowTargetMaxRotate);
                        }

                        Vector2 newVelocity = Vector2.Transform(gameObject.Body.LinearVelocity, Matrix.CreateRotationZ(rotAngle));
                        if (!float.IsNaN(newVelocity.X))
                        {
                            gameObject.Body.LinearVelocity = newVelocity;
                        }

                        gameObject.ProjectileNextFollowTargetRotate = (float)Engine.instance.Time + gameObject.Class.ProjectileFollowTargetRotateDelay;
                    }
                }
                // The projectile is removed as soon as it has a target, or removal is scheduled
                // once when a delay is set; RemoveAtTime 0 means nothing is scheduled yet.
                if (gameObject.Class.RemoveOnProjectileTargetFound && gameObject.ProjectileTarget != null)
                {
                    if (gameObject.Class.RemoveOnProjectileTargetFoundDelay > 0f)
                    {
                        if (gameObject.RemoveAtTime == 0.0)
                        {
                            gameObject.RemoveAtTime = Engine.instance.Time + gameObject.Class.RemoveOnProjectileTargetFoundDelay;
                        }
                    }
                    else
                    {
                        Engine.instance.RemoveEntity(gameObject, false);
                    }
                }
            }

            // Area damage ticks every DamageRate seconds: a zap to every enemy in the radius when
            // ProjectileZapDamage is set, otherwise the object's own area damage.
            if (gameObject.Class.DamageRate > 0f && gameObject.Class.DamageAreaRadius > 0f && gameObject.NextDamage < Engine.instance.Time)
            {
                if (gameObject.Class.ProjectileZapDamage > 0f)
                {
                    ZapArea(gameObject.Owner, gameObject.Position, gameObject.Class.DamageAreaRadius, gameObject.Class.ProjectileZapDamage, false, gameObject.Class.ZapTTL);
                }
                else
                {
                    OFunc.DamageArea(gameObject);
                }
                gameObject.NextDamage = (float)Engine.instance.Time + gameObject.Class.DamageRate;
            }
            // Mesh effects are reset to the class radius each frame.
            if (gameObject.MeshEffects != null)
            {
                foreach (MeshEffect meshEffect in gameObject.MeshEffects)
                {
                    meshEffect.Radius = gameObject.Class.MeshEffectRadius;
                }
            }
        }

        /// <summary>
        /// Per-frame upkeep of a shield object: keeps it on its character, shows its charge and
        /// runs timed deactivation. The character followed is ShieldFollowEntity's character when
        /// there is one, else the owner's. The body is kept static and placed by SetTransform, so
        /// it follows the bone or the owner instead of being moved by physics.
        /// </summary>
        public static void ShieldUpdate(Entity ent)
        {
            GameObject shield = ent.GameObject;
            if (ent.Owner == null)
            {
                return;
            }
            Character owner = (ent.ShieldFollowEntity != null ? ent.ShieldFollowEntity.Character : null) ?? ent.Owner.Character;
            if (owner == null)
            {
                return;
            }

            shield.Body.IsStatic = true;

            // An empty shield with a nonzero capacity has its body disabled so it stops blocking;
            // a shield with FullAmmo 0 is never disabled here.
            if (shield.OwnerInventoryItem.Ammo <= 0f && shield.OwnerInventoryItem.FullAmmo != 0f) {
                shield.Body.Enabled = false;
            }

            foreach (var s in shield.skeleton.Slots)
            {
                // Every skeleton slot gets the charge fraction in CustomA, for example 30 of 120
                // gives 0.25; a capacity of zero or less shows 1.
                if (shield.OwnerInventoryItem.FullAmmo > 0) {
                    s.CustomA = shield.OwnerInventoryItem.Ammo / shield.OwnerInventoryItem.FullAmmo;
                } else {
                    s.CustomA = 1;
                }
            }
            if (Engine.instance.StartedGame)
            {
                Vector2 pos;
                if (!string.IsNullOrEmpty(shield.Class.ShieldFollowBone))
                {
                    pos = SpineFunc.GetBonePosition(owner, shield.Class.ShieldFollowBone);
                }
                else
                {
                    pos = owner.Body.Position;
                }
                // A disabled body only has its position tracked so it is in place when it is
                // enabled again; an enabled body gets both position and rotation from the bone or
                // from the owner's aim.
                if (!shield.Body.Enabled)
                {
                    shield.Body.Position = pos;
                }
                else
                {
                    float rot;
                    if (!string.IsNullOrEmpty(shield.Class.ShieldFollowBone))
                    {
                        rot = SpineFunc.GetBoneRotation(owner, shield.Class.ShieldFollowBone);
                    }
                    else
                    {
                        rot = owner.FocusRotation;
                    }

                    shield.Body.SetTransform(pos, rot);
                }
            }

            // NextAbility is an optional switch-off time; once it passes the shield deactivates
            // and the timer is cleared.
            if (shield.NextAbility != 0 && shield.NextAbility < Engine.instance.Time)
            {
                DeactivateShield(shield);
                shield.NextAbility = 0f;
            }

            // Running out of charge starts deactivation once: DisableShieldAt of 0 means none is
            // pending, which keeps this from restarting it on every frame of the animation.
            if (ent.Owner.Character.CurrentShield != null && shield.OwnerInventoryItem.Ammo <= 0 && shield.OwnerInventoryItem.FullAmmo > 0f && shield.DisableShieldAt == 0f)
            {
                DeactivateShield(shield);
            }

            // When the deactivation time is reached the shield is detached from its owner and
            // hidden.
            if (shield.DisableShieldAt != 0f && Engine.instance.Time >= shield.DisableShieldAt)
            {
                ent.Owner.Character.CurrentShield = null;
                shield.DisableShieldAt = 0f;
                shield.DrawShield = false;
                if (shield.Body.Enabled)
                {
                    shield.Body.Enabled = false;
                }
            }

            // An active shield shimmers at random 2 to 4 s intervals on animation track 1, leaving
            // the state animation on track 0 running.
            if (ent.Owner.Character.CurrentShield != null && shield.ShieldShineAt != 0f && shield.ShieldShineAt < Engine.instance.Time)
            {
                Engine.instance.PlaySound("Combat_M_Shield_Shimmer", shield);
                shield.AnimationState.SetAnimation(1, "shine", false);
                shield.ShieldShineAt = (float)Engine.instance.Time + MiscFunc.RandomBetween(2f, 4f);
            }
        }

        /// <summary>
        /// Fires one trigger pull of Weapon from Ent. Each early exit returns false: a character
        /// animation or NoFiringTime lock, the cooldown, a full reload counter, a player with no
        /// ammo in a refillable weapon, an AI burst pause or a NaN aim. Past the gates it sets
        /// cooldown and spends ammo, spawns each shot by weapon kind (ray, fluid, zap, cone or
        /// projectile), then adds recoil, shake, casings and powerup cleanup. Reaching the end
        /// returns true.
        /// </summary>
        public static bool Fire(Entity Ent, InventoryItem Weapon)
        {
            Character C = null;
            if (Ent.Type == EntityType.CHARACTER)
            {
                C = Ent as Character;
                if (C.AnimState == AnimState.CUSTOM && C.CustomAnimationNoAttacking) return false;
                if (C.NoFiringTime > Engine.instance.Time) return false;
            }

            // The muzzle is chosen once here and reused for the flash light; some characters
            // alternate muzzles on every GetMuzzleName call.
            string muzzleName = GetMuzzleName(Ent);

            Bone muzzle = Ent.skeleton.FindBone(muzzleName);
            Vector2 Position = SpineFunc.GetBonePosition(Ent, muzzle);

            Vector2 focusDirection = Ent.Focus - Position;
            float angle = Weapon.GameObjectClass.ProjectileSpread;
            int numShots = Weapon.GameObjectClass.ProjectilesPerShot;
            Vector2 FinalHitPosition = Vector2.Zero;
            float elTime = Engine.instance.ElapsedTime;
            InventoryItem SourceWeapon = null;
            bool DoShootGun = true;
            float currentTime = (float)Engine.instance.Time;
            bool DidGrapple = false;

            // The base angle comes, in this order of preference, from the muzzle bone's rotation,
            // the shooter's movement direction, or the line from the muzzle to the focus point.
            float baseAngle;
            if (Weapon.ProjectileUseMuzzleAngle || Weapon.GameObjectClass.ProjectileUseMuzzleAngle)
            {
                baseAngle = SpineFunc.GetBoneRotation(Ent, muzzle);
            }
            else if (Weapon.GameObjectClass.ProjectileUseMovementAngle)
            {
                baseAngle = (float)Math.Atan2(Ent.Body.LinearVelocity.Y, Ent.Body.LinearVelocity.X);
            }
            else
            {
                baseAngle = (float)Math.Atan2(focusDirection.Y, focusDirection.X);
            }

            // A weapon in a linked inventory spends and refills the ammo of the same slot in
            // SourceInventory instead of its own.
            if (Weapon.Inventory.SourceInventory != null)
            {
                SourceWeapon = Weapon.Inventory.SourceInventory.Items[Weapon.Slot];
            }

            // The three additions ramp each call by rate × elapsed time toward their limit:
            // positive rates up to it, negative ones down to it. They run before the cooldown
            // check, so every call while the trigger is held keeps ramping, even on calls that
            // fire nothing. Example: InaccuracyAddition 0.5, dt 0.1 and limit 0.3 give 0.05, 0.10
            // and so on, stopping at 0.3.
            if (Weapon.GameObjectClass.InaccuracyAddition != 0) {
                if (Weapon.GameObjectClass.InaccuracyAddition > 0) {
                    Weapon.CurrentInaccuracyAddition = Math.Min(Weapon.CurrentInaccuracyAddition + (Weapon.GameObjectClass.InaccuracyAddition * elTime), Weapon.GameObjectClass.InaccuracyAdditionLimit);
                } else {
                    Weapon.CurrentInaccuracyAddition = Math.Max(Weapon.CurrentInaccuracyAddition + (Weapon.GameObjectClass.InaccuracyAddition * elTime), Weapon.GameObjectClass.InaccuracyAdditionLimit);
                }
            }

            if (Weapon.GameObjectClass.RateOfFireAddition != 0) {
                if (Weapon.GameObjectClass.RateOfFireAddition > 0) {
                    Weapon.CurrentRateOfFireAddition = Math.Min(Weapon.CurrentRateOfFireAddition + (Weapon.GameObjectClass.RateOfFireAddition * elTime), Weapon.GameObjectClass.RateOfFireAdditionLimit);
                } else {
                    Weapon.CurrentRateOfFireAddition = Math.Max(Weapon.CurrentRateOfFireAddition + (Weapon.GameObjectClass.RateOfFireAddition * elTime), Weapon.GameObjectClass.RateOfFireAdditionLimit);
                }
            }

            if (Weapon.GameObjectClass.ShakeCameraAddition != 0) {
                if (Weapon.GameObjectClass.ShakeCameraAddition > 0) {
                    Weapon.CurrentShakeCameraAddition = Math.Min(Weapon.CurrentShakeCameraAddition + (Weapon.GameObjectClass.ShakeCameraAddition * elTime), Weapon.GameObjectClass.ShakeCameraAdditionLimit);
                } else {
                    Weapon.CurrentShakeCameraAddition = Math.Max(Weapon.CurrentShakeCameraAddition + (Weapon.GameObjectClass.ShakeCameraAddition * elTime), Weapon.GameObjectClass.ShakeCameraAdditionLimit);
                }
            }

            // Aim speed falls by AimSpeedModifier × elapsed time but stays at or above
            // MinAimSpeedFactor; StopGrapple resets it to 1.
            if (Weapon.GameObjectClass.AimSpeedModifier != 0) {
                Ent.AimSpeedFactor = Math.Max(Ent.AimSpeedFactor = Ent.AimSpeedFactor + (Weapon.GameObjectClass.AimSpeedModifier * elTime), Weapon.GameObjectClass.MinAimSpeedFactor);
            }
            // A weapon with no projectile class, no fluid and no zap fires zero shots, so only the
            // side effects below run.
            if (string.IsNullOrEmpty(Weapon.GameObjectClass.ProjectileClassfile) && !Weapon.GameObjectClass.CreateFluidOnFire) {
                if (!Weapon.GameObjectClass.ZapGun) {
                    numShots = 0;
                }
            }

            if (Weapon.TimeOfNextShot > Engine.instance.Time)
            {
                return false;
            }
            // A weapon whose reload counter has reached NumShotsPerReload refuses to fire; the
            // counter is raised near the end of this method.
            if (Weapon.GameObjectClass.NumShotsPerReload > 0 && Weapon.NumShotsThisReload == Weapon.GameObjectClass.NumShotsPerReload)
            {
                return false;
            }
            // Only players are stopped by empty ammo, and only for weapons that use ammo boxes;
            // the out-of-ammo notice is throttled by the game instance's LastNoAmmoText time.
            if (Ent.Type == EntityType.CHARACTER && (Ent.Character).Player)
            {
                if ((SourceWeapon == null && Weapon.Ammo <= 0) || (SourceWeapon != null && SourceWeapon.Ammo <= 0))
                {
                    if ((SourceWeapon != null && SourceWeapon.GameObjectClass.AmmoBoxQuantity > 0) || (SourceWeapon == null && Weapon.GameObjectClass.AmmoBoxQuantity > 0))
                    {
                        if (CryptarkGame.instance_crypt.LastNoAmmoText < Engine.instance.Time)
                        {
                            PlayerFunc.NoAmmo(Ent.Character, Weapon);
                        }
                        return false;
                    }
                }
            }
            // AI burst timing: a weapon fires for AIFiringTime, then rests until
            // AIFiringBreakEndTime. Example: AIFiringTime 2 and AINextFiringTime 1 starting at t =
            // 10 fire until 12, refuse and clear WeaponIsFiring until 13, then begin a new burst.
            if (Weapon.GameObjectClass.AIFiringTime > 0f || Weapon.GameObjectClass.AIMaxRandNextFiringTime > 0f)
            {
                if (currentTime > Weapon.AIFiringEndTime && currentTime < Weapon.AIFiringBreakEndTime)
                {
                    if (Ent.Type == EntityType.CHARACTER)
                    {
                        Weapon.WeaponIsFiring = false;
                    }
                    return false;
                }
                if (currentTime > Weapon.AIFiringEndTime && currentTime > Weapon.AIFiringBreakEndTime)
                {
                    Weapon.AIFiringEndTime = currentTime + Weapon.GameObjectClass.AIFiringTime;
                    if (Weapon.GameObjectClass.AINextFiringTime > 0f)
                    {
                        Weapon.AIFiringBreakEndTime = Weapon.AIFiringEndTime + Weapon.GameObjectClass.AINextFiringTime;
                    }
                    else if (Weapon.GameObjectClass.AIMaxRandNextFiringTime > 0f)
                    {
                        Weapon.AIFiringBreakEndTime = Weapon.AIFiringEndTime + MiscFunc.RandomBetween(Weapon.GameObjectClass.AIMinRandNextFiringTime, Weapon.GameObjectClass.AIMaxRandNextFiringTime);
                    }
                }
            }
            // The flash is placed one unit ahead along the aim and rotated to the base angle plus
            // π/2 unless the class turns rotation off.
            if (!String.IsNullOrEmpty(Weapon.GameObjectClass.MuzzleFlashEffect))
            {
                ParticleEffect pe = Particles.GameParticles[Weapon.GameObjectClass.MuzzleFlashEffect];
                if (!Weapon.GameObjectClass.NoMuzzleFlashRotation) {
                    MiscFunc.RotateEffect(pe, baseAngle + (float)(Math.PI * 0.5));
                }
                pe.Trigger(Position + Util.RotateZ(new Vector2(1f, 0f), baseAngle), false);
            }
            if (Weapon.GameObjectClass.NoFiringTime != 0f)
            {
                Ent.NoFiringTime = Engine.instance.Time + Weapon.GameObjectClass.NoFiringTime;
            }
            // The muzzle light follows the muzzle bone, including its rotation.
            if (Weapon.GameObjectClass.OnFireMuzzleLight != null)
            {
                Light l = new Light(Weapon.GameObjectClass.OnFireMuzzleLight);
                l.FollowEntity = Ent;
                l.FollowBoneName = muzzleName;
                l.FollowBoneRotation = true;
                ScreenManager.instance.ScreenEffects.Bumpmapping.CreateLightObject(l, Position, Ent);
            }

            if (!string.IsNullOrEmpty(Weapon.GameObjectClass.AttackAnimation) && Ent.Type == EntityType.CHARACTER)
            {
                CFunc.SetCustomAnimation(Ent.Character, Weapon.GameObjectClass.AttackAnimation, false, false, false, (C.Class.Type != CharacterType.Player), false);
            }
            // Melee weapons open a strike window and become the character's active melee weapon.
            // GrappleOnFire grabs the nearest grappleable character in range, and releasing the
            // trigger while holding one lets go. The previous active melee weapon's strike state
            // and MeleeHits are cleared only once the 0.1 s NextMeleeClear interval has passed.
            if (Weapon.GameObjectClass.Melee && Weapon.GameObjectClass.MeleeStrikeTime > 0f)
            {
                Weapon.MeleeStrikeTime = Engine.instance.Time + Weapon.GameObjectClass.MeleeStrikeTime;
            }
            if (Weapon.GameObjectClass.Melee && Ent.Type == EntityType.CHARACTER)
            {
                if (Weapon.GameObjectClass.GrappleOnFire)
                {
                    if ((Ent as Character).GrapplingWith == null)
                    {
                        TryGrappleArea((Ent as Character), Weapon.GameObjectClass.MaxGrappleRange, Weapon.GameObjectClass.SwapTeamDuringGrapple);
                    }
                    else if (Weapon.WeaponIsReleased && (Ent as Character).GrapplingWith != null)
                    {
                        StopGrapple(Ent as Character);
                    }
                }
                if (Weapon.GameObjectClass.StopGrappleOnLungeEnd)
                {
                    (Ent as Character).StopGrappleOnLungeEnd = true;
                }
                if (Weapon.GameObjectClass.GrappleDamageOnSolidContact)
                {
                    (Ent as Character).GrappleDamageOnSolidContact = true;
                }
                if (Weapon.GameObjectClass.GrappleDamage != 0f)
                {
                    (Ent as Character).GrappleDamage = Weapon.GameObjectClass.GrappleDamage;
                }
                if (Weapon.NextMeleeClear < Engine.instance.Time && Ent.Character.ActiveMeleeWeapon != null && Ent.Character.ActiveMeleeWeapon.MeleeHits != null)
                {
                    Weapon.NextMeleeClear = Engine.instance.Time + 0.1f;
                    Ent.Character.ActiveMeleeWeapon.MeleeStrike = false;
                    Ent.Character.ActiveMeleeWeapon.MeleeHits.Clear();
                    Ent.Character.ActiveMeleeWeapon = null;
                }
                Ent.Character.ActiveMeleeWeapon = Weapon;
                Weapon.SetRefractionAlpha = true;
            }
            // Last-fire bookkeeping; players also store the slot, which GetMuzzleName and the bone
            // recoil below read.
            Ent.LastFire = Engine.instance.Time;
            Ent.LastItemFired = Weapon;
            if (Ent.Type == EntityType.CHARACTER && (Ent as Character).CharPlayer != null)
            {
                (Ent as Character).CharPlayer.LastWeaponFired = Weapon.Slot;
            }
            if (!String.IsNullOrEmpty(Weapon.GameObjectClass.FireSound))
            {
                Engine.instance.PlaySound(Weapon.GameObjectClass.FireSound, Ent);
            }
            // For players the fire noise builds up in CharPlayer.FireNoise and that running total
            // is the radius of the sound circle; other shooters use the class radius. Example: two
            // shots with radius 5 give a circle of 10 on the second shot.
            float noiseRadius = Weapon.GameObjectClass.FireNoiseRadius;
            if (Ent.Character != null)
            {
                if (Ent.Character.Player)
                {
                    (Ent as Character).CharPlayer.FireNoise += noiseRadius;
                    noiseRadius = (Ent as Character).CharPlayer.FireNoise;
                }
            }
            Engine.instance.CreateSoundCircle(Weapon.GameObjectClass.FireSound, Ent, Position, noiseRadius, false);
            // A release sound is scheduled on the shooter to play ReleaseSoundDelay seconds later.
            if (!string.IsNullOrEmpty(Weapon.GameObjectClass.ReleaseSound))
            {
                Ent.ReleaseSound = Weapon.GameObjectClass.ReleaseSound;
                Ent.ReleaseSoundTime = Engine.instance.Time + Weapon.GameObjectClass.ReleaseSoundDelay;
            }
            // The post-fire aiming, movement, retreat and standstill locks are stored as absolute
            // times on the shooter.
            if (Weapon.GameObjectClass.NoAimAfterFiring > 0)
            {
                Ent.NoAIAimingTime = Engine.instance.Time + Weapon.GameObjectClass.NoAimAfterFiring;
            }
            if (Weapon.GameObjectClass.MovementMultiplyAfterFiringTime > 0)
            {
                Ent.MovementMultiplyAfterFiringTime = Engine.instance.Time + Weapon.GameObjectClass.MovementMultiplyAfterFiringTime;
                Ent.MovementMultiplyAfterFiringAmount = Weapon.GameObjectClass.MovementMultiplyAfterFiringAmount;
            }

            if (Weapon.GameObjectClass.RetreatAfterFiringTime > 0f)
            {
                Ent.AIRetreatTime = Engine.instance.Time + Weapon.GameObjectClass.RetreatAfterFiringTime;
            }

            if (Weapon.GameObjectClass.StationaryAfterFiring > 0)
            {
                Ent.NoMovingTime = Engine.instance.Time + Weapon.GameObjectClass.StationaryAfterFiring;
            }

            // Firing postpones ammo regeneration for refillable weapons, and the linked source
            // slot gets the same delay.
            if (Weapon.GameObjectClass.RefillRate != 0f && Weapon.GameObjectClass.AmmoBoxQuantity != 0f) {
                Weapon.NextRefill = Engine.instance.Time + Weapon.GameObjectClass.NextRefillTime;
                if (SourceWeapon != null) {
                    SourceWeapon.NextRefill = Weapon.NextRefill;
                }
            }
            // Multi-shot spacing: the start point first moves back by half the total width across
            // FocusRotation, and each shot after the first steps forward by one spacing in the
            // projectile branch. Example: spacing 0.2 with 3 shots moves back 0.2, then shots
            // leave at -0.2, 0 and +0.2.
            if (Weapon.GameObjectClass.ProjectileSpacing > 0f && numShots > 1)
            {
                Position -= Util.RotateZ(new Vector2(0, Weapon.GameObjectClass.ProjectileSpacing * (numShots - 1) / 2f), Ent.FocusRotation);
            }

            // Powerup modifiers start at 1 and add each matching effect's Amount, so two +0.25
            // damage effects give 1.5.
            float effectRateOfFireMod = 1f;
            float effectDamageMod = 1f;
            float effectPrecisionMod = 1f;
            float effectSpeedMod = 1f;
            if (Ent.PowerupEffects != null) {
                foreach (PowerupEffect pe in Ent.PowerupEffects) {
                    if (pe.Class.Type == PowerupEffectType.RateOfFireMod) {
                        effectRateOfFireMod += pe.Class.Amount;
                    } else if (pe.Class.Type == PowerupEffectType.DamageMod) {
                        effectDamageMod += pe.Class.Amount;
                    } else if (pe.Class.Type == PowerupEffectType.PrecisionMod) {
                        effectPrecisionMod += pe.Class.Amount;
                    } else if (pe.Class.Type == PowerupEffectType.ProjectileSpeedMod) {
                        effectSpeedMod += pe.Class.Amount;
                    }
                }
            }

            // Scatter width in radians is 1 − clamp((ProjectilePrecision − inaccuracy) × modifier,
            // 0, 1), and each shot scatters uniformly within ±half of it. Example: precision 0.9
            // and inaccuracy 0.1 give width 0.2, so ±0.1 rad.
            float precision = (1f - MathHelper.Clamp((Weapon.GameObjectClass.ProjectilePrecision - Weapon.CurrentInaccuracyAddition) * effectPrecisionMod, 0f, 1f)) * 1f;
            // RateOfFire is a delay: the next shot is allowed at now + (RateOfFire + addition) ×
            // modifier, so (0.2 + 0.05) × 1 allows it 0.25 s later.
            Weapon.TimeOfNextShot = (float)Engine.instance.Time + ((Weapon.GameObjectClass.RateOfFire + Weapon.CurrentRateOfFireAddition) * effectRateOfFireMod);

            // Ammo is spent once per trigger pull, not per projectile, and cannot go below 0.
            if (SourceWeapon != null)
            {
                SourceWeapon.Ammo = Math.Max(SourceWeapon.Ammo - Weapon.GameObjectClass.AmmoPerShot, 0f);
            }
            else
            {
                Weapon.Ammo = Math.Max(Weapon.Ammo - Weapon.GameObjectClass.AmmoPerShot, 0f);
            }

            for (int p = 0; p < numShots; p++)
            {
                // The fan offset of shot p is angle × (p − numShots / 2): angle 0.1 with 3 shots
                // gives -0.15, -0.05 and 0.05.
                float projAngle = -angle * numShots * 0.5f + (angle * p);
                float spreadAngle = MiscFunc.RandomBetween(-precision * 0.5f, precision * 0.5f);

                float finalAngle = baseAngle + projAngle + spreadAngle;
                Vector2 AimDir = new Vector2((float)Math.Cos(finalAngle), (float)Math.Sin(finalAngle));
                if (float.IsNaN(AimDir.X))
                {
                    Engine.instance.AddDevConsoleText("NaN Error");
                    return false;
                }

                // A charged shot uses the charge value as its multiplier, replacing the powerup
                // damage modifier.
                float DamageMultiplier = 1f * effectDamageMod;
                if (Weapon.CurrentWeaponCharge > 0f)
                {
                    DamageMultiplier = Weapon.CurrentWeaponCharge;
                }
                // Ray weapons hit instantly along the aim up to ProjectileRange, using the
                // projectile class only for its numbers.
                if (Weapon.GameObjectClass.RayGun)
                {
                    GameObjectClass rayProj = Classes.GameObjectClasses[Weapon.GameObjectClass.ProjectileClassfile];
                    // With nothing held, the character found by RaycastToCharacter is grabbed at
                    // its hit distance and the weapon's grapple limits are copied to the shooter;
                    // a miss shows the fire beam to the ray end. While holding, ThrowGrappled lets
                    // go and throws the held character along the aim, and that character deals
                    // damage on its next contact within 2 s.
                    if (Weapon.GameObjectClass.ProjectileGrappleOnHit)
                    {
                        if ((Ent as Character).GrapplingWith == null)
                        {
                            Character grappled = RaycastToCharacter(Ent, Position, Position + AimDir * Weapon.GameObjectClass.ProjectileRange, out FinalHitPosition, true, true);
                            if (grappled != null)
                            {
                                GrappleWith(Ent.Character, grappled, (FinalHitPosition - Position).Length(), true);

                                Ent.Character.GrappleRangeModifier = Weapon.GameObjectClass.GrappleRangeModifier;
                                Ent.Character.MinGrappleRange = Weapon.GameObjectClass.MinGrappleRange;
                                Ent.Character.MaxGrappleRange = Weapon.GameObjectClass.MaxGrappleRange;
                                Ent.Character.GrappleWeapon = Weapon;
                                DidGrapple = true;
                                if (!string.IsNullOrEmpty(Weapon.GameObjectClass.OnGrappleBeamClassfile)) {
                                    if (Ent.Character.GrappleBeam == null) {
                                        Ent.Character.GrappleBeam = CreateBeam(Weapon.GameObjectClass.OnGrappleBeamClassfile, Vector2.Zero, Vector2.Zero);
                                    }
                                }
                            }
                            else if (!String.IsNullOrEmpty(Weapon.GameObjectClass.OnFireBeamClassfile)) {
                                CreateBeam(Weapon.GameObjectClass.OnFireBeamClassfile, Position, FinalHitPosition);
                            }
                        }
                        else
                        {
                            if (Weapon.GameObjectClass.ThrowGrappled)
                            {
                                Character grappled = Ent.Character.GrapplingWith;
                                StopGrapple(Ent as Character);
                                grappled.Body.ApplyLinearImpulse(AimDir * Weapon.GameObjectClass.ThrowForce);
                                grappled.NoAIAimingTime = currentTime + 2f;
                                grappled.DisableDamageOnNextContactAt = currentTime + 2f;
                                grappled.DamageOnNextContact = true;
                                grappled.GrappleDamage = Weapon.GameObjectClass.GrappleDamage;
                                FinalHitPosition = grappled.Position;
                                DidGrapple = true;
                            }
                        }
                    }
                    else
                    {
                        // Normal rays collect every target up to the first blocker, ignoring the
                        // shooter's own body, then push and damage each one that is not a
                        // team-mate unless friendly fire is allowed. Shields with no health take
                        // the damage through their owner's HitShield.
                        List<Entity> HitEnts = CollectRaycastTargets(Position, Position + AimDir * Weapon.GameObjectClass.ProjectileRange, true, out FinalHitPosition, rayProj.Classfile, Ent.Body);
                        Ent.LastRayEnd = FinalHitPosition;
                        foreach (Entity e in HitEnts)
                        {
                            if (e.Team != Ent.Team || Weapon.GameObjectClass.AllowFriendlyFire)
                            {
                                if (!e.ImmuneToProjectiles)
                                {
                                    Body apply_body = e.Body;

                                    if (e.Type == EntityType.OBJECT && e.GameObject.Class.Type == GameObjectType.SHIELD)
                                    {
                                        if (e.Owner != null)
                                        {
                                            apply_body = e.Owner.Body;
                                        }
                                    }

                                    apply_body.ApplyForce(AimDir * rayProj.HitForce);
                                    if (e.Type == EntityType.CHARACTER)
                                    {
                                        CFunc.Hurt(e.Character, Ent, e.Position, rayProj.DamagePerShot, AimDir, false);
                                    }
                                    else if (e.Type == EntityType.OBJECT)
                                    {
                                        if (e.GameObject.Health > 0f)
                                        {
                                            OFunc.ObjectDamage(e.GameObject, rayProj.DamagePerShot, e.Position, AimDir, false, rayProj);
                                        }
                                        else if(e.GameObject.Class.Type == GameObjectType.SHIELD)
                                        {
                                            HitShield(e.Owner.Character, rayProj.DamagePerShot, FinalHitPosition, AimDir);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Impact light, particles and decal are limited to once per 0.1 s per weapon,
                    // and the light is turned to point along the ray.
                    if (Weapon.NextRaygunImpactEffect < Engine.instance.Time)
                    {
                        Vector2 finalEndNorm = Vector2.Normalize(FinalHitPosition - Position);
                        if (Weapon.GameObjectClass.RaygunImpactLight != null)
                        {
                            Light l = new Light(Weapon.GameObjectClass.RaygunImpactLight);
                            float l_angle = (float)Math.Atan2((float)finalEndNorm.Y, (float)finalEndNorm.X);
                            Vector3 l_direction = Vector3.Transform(l.Direction, Matrix.CreateRotationZ(l_angle));
                            l.Direction = l_direction;
                            ScreenManager.instance.ScreenEffects.Bumpmapping.CreateLightObject(l, FinalHitPosition, null);
                        }
                        if (!String.IsNullOrEmpty(Weapon.GameObjectClass.RaygunImpactParticleEffect))
                        {
                            Particles.GameParticles[Weapon.GameObjectClass.RaygunImpactParticleEffect].Trigger(FinalHitPosition);
                        }

                        if (Weapon.GameObjectClass.DecalType == DecalType.Bullet)
                        {
                            CreateDecal(Weapon.GameObjectClass, FinalHitPosition, Vector2.Zero, 1f);
                        }

                        Weapon.NextRaygunImpactEffect = Engine.instance.Time + 0.1f;
                    }

                    // The ray's particle line runs from the named bone, or the muzzle, to the hit
                    // point.
                    if (!String.IsNullOrEmpty(rayProj.ParticleEffect))
                    {
                        Vector2 StartingPos;
                        if (!string.IsNullOrEmpty(rayProj.ParticleEffectBone))
                        {
                            StartingPos = SpineFunc.GetBonePosition(Ent, rayProj.ParticleEffectBone);
                        }
                        else
                        {
                            StartingPos = Position;
                        }

                        Particles.TriggerLine(Ent, Particles.GameParticles[rayProj.ParticleEffect], StartingPos, FinalHitPosition);
                    }
                }
                else if (Weapon.GameObjectClass.CreateFluidOnFire)
                {
                    // Fluid weapons emit one particle per shot at 0.75 × FluidForceMultiply along
                    // the aim.
                    if (Engine.instance.FluidSimulation != null)
                    {
                        Engine.instance.FluidSimulation.CreateParticle(Weapon.GameObjectClass.FluidType, Position, AimDir * .75f
                            * Weapon.GameObjectClass.FluidForceMultiply, 1, Ent);
                    }
                }
                else if (Weapon.GameObjectClass.ZapGun)
                {
                    // Chain zaps gather up to ZapChainAmount targets hop by hop into
                    // Weapon.ZappedEntities, then draw the chain and damage each link.
                    if (Weapon.GameObjectClass.ZapChainAmount > 0)
                    {
                        float minDistance = 2f;
                        float maxDistance = 5f;
                        List<Vector2> ChainPositions = new List<Vector2>();

                        GetChainZapTargets(Weapon, Position, AimDir, Weapon.GameObjectClass.MaxChainAngle);

                        // The chain path starts at the muzzle and passes through each zapped
                        // target; with no target it is a 30-unit line along the aim so the effect
                        // still shows.
                        if (Weapon.ZappedEntities.Count > 0)
                        {
                            ChainPositions.Add(Position);
                            foreach (Entity e in Weapon.ZappedEntities)
                            {
                                ChainPositions.Add(e.Position);
                            }
                        }
                        else
                        {
                            ChainPositions.Add(Position);
                            ChainPositions.Add(Position + AimDir * 30f);
                        }

                        // Segments longer than maxDistance are split: a point goes 2 to 5 units
                        // along the segment with a sideways jitter of up to 0.8 of that step, and
                        // the scan resumes from the new point. Example: a 12-unit segment gets a
                        // point about 3 along, and the remaining part from that point is split
                        // again. The 150-point limit bounds the loop.
                        bool DoBreak = false;
                        int lastStartIdx = 0;
                        while (!DoBreak)
                        {
                            bool DidInsert = false;
                            Vector2 insertVec = Vector2.Zero;
                            for (int n = lastStartIdx; n < ChainPositions.Count - 1; n++)
                            {
                                Vector2 v1 = ChainPositions[n];
                                Vector2 v2 = ChainPositions[n + 1];

                                Vector2 diff = v2 - v1;
                                float dLength = diff.Length();

                                if (dLength > maxDistance)
                                {
                                    Vector2 dNorm = Vector2.Normalize(diff);
                                    Vector2 dPerp = new Vector2(dNorm.Y, -dNorm.X);

                                    float offsetAmount = MiscFunc.RandomBetween(minDistance, maxDistance);

                                    DidInsert = true;
                                    lastStartIdx = n + 1;
                                    insertVec = v1 + dNorm * offsetAmount + dPerp * MiscFunc.RandomBetween(-1f, 1f) * offsetAmount * 0.8f;
                                    break;
                                }
                            }

                            if (DidInsert)
                            {
                                ChainPositions.Insert(lastStartIdx, insertVec);
                            }
                            else
                            {
                                DoBreak = true;
                            }

                            if (ChainPositions.Count > 150)
                            {
                                DoBreak = true;
                            }
                        }

                        // Each weapon mesh effect is enabled if needed and loaded with the chain
                        // points, and NumChainPoints tells it how many of them are valid.
                        foreach (MeshEffect meshEffect in Weapon.WeaponMeshEffects)
                        {
                            int idx = 0;
                            if (!meshEffect.Enabled)
                            {
                                ScreenManager.instance.ScreenEffects.MeshEffects.EnableEffect(meshEffect);
                            }
                            foreach (Vector2 pos in ChainPositions)
                            {
                                meshEffect.ChainPoints[idx++] = pos;
                            }
                            meshEffect.NumChainPoints = idx;
                        }

                        var projTemplate = Classes.GameObjectClasses[Weapon.GameObjectClass.ProjectileClassfile];
                        // Damage fades along the chain as 1 − (index / count)²: with 4 targets
                        // they take 1, 0.9375, 0.75 and 0.4375 of DamagePerShot. The push
                        // direction is random.
                        for (int p2 = 0; p2 < Weapon.ZappedEntities.Count; p2++)
                        {
                            Entity zap_ent = Weapon.ZappedEntities[p2];
                            Vector2 randDir = Util.RotateZ(new Vector2(0f, 1f), MiscFunc.RandomBetween(-(float)Math.PI, (float)Math.PI));
                            float attenuationMult = (float)p2 / (float)Weapon.ZappedEntities.Count;
                            float attenuationVal = 1f - (attenuationMult * attenuationMult);
                            if (zap_ent.Type == EntityType.OBJECT)
                            {
                                OFunc.ObjectDamage(zap_ent.GameObject, projTemplate.DamagePerShot * attenuationVal, zap_ent.Position, randDir, false, null);
                            }
                            else if (zap_ent.Type == EntityType.CHARACTER)
                            {
                                CFunc.Hurt(zap_ent.Character, Ent, zap_ent.Position, projTemplate.DamagePerShot * attenuationVal, randDir, false);
                            }
                        }
                        // ZappedEntities is scheduled to be cleared 0.25 s later.
                        Weapon.ClearZappedEntitiesAt = currentTime + 0.25f;
                    }
                    else
                    {
                        // Without chaining, ZapArea's default single zap hits only the first enemy
                        // found within range.
                        ZapArea(Ent, Position, Weapon.GameObjectClass.ProjectileRange, Weapon.GameObjectClass.DamagePerShot);
                    }
                }
                else if (Weapon.GameObjectClass.ConeGun)
                {
                    // The cone object and its mesh effect are made once per weapon and reused on
                    // every shot.
                    if (Weapon.ConeObject == null)
                    {
                        MeshEffects meshEffects = ScreenManager.instance.ScreenEffects.MeshEffects;
                        GameObjectClass meshTemplate = Classes.GameObjectClasses[Classes.GameObjectClasses[Weapon.GameObjectClass.ProjectileClassfile].ConeEffectClassfile];
                        Weapon.ConeObject = CreateCone(Ent, Weapon.GameObjectClass.ProjectileClassfile);
                        if (Weapon.ConeObject.MeshEffects == null)
                        {
                            Weapon.ConeObject.MeshEffects = new List<MeshEffect>();
                        }
                        Weapon.ConeObject.MeshEffects.Add(meshEffects.CreateConeEffect(Weapon.ConeObject, meshTemplate));
                        Weapon.ConeObject.BoneToFollow = muzzle;
                    }
                    foreach (MeshEffect meshEffect in Weapon.ConeObject.MeshEffects)
                    {
                        if (!meshEffect.Enabled)
                        {
                            ScreenManager.instance.ScreenEffects.MeshEffects.EnableEffect(meshEffect);
                        }
                    }
                    // Each shot re-enables the cone at the muzzle and pushes DisableEffectsAt
                    // forward, so the cone stays on while firing continues and lapses DisableAfter
                    // seconds after the last shot.
                    if (Weapon.ConeObject.Body.FixtureList != null)
                    {
                        Weapon.ConeObject.Body.Position = Position;
                        Weapon.ConeObject.Body.Enabled = true;
                        Weapon.ConeObject.DisableEffectsAt = currentTime + Weapon.ConeObject.Class.DisableAfter;
                    }
                }
                else
                {
                    if (Weapon.GameObjectClass.ProjectileSpacing > 0f && numShots > 1 && p > 0)
                    {
                        Position += Util.RotateZ(new Vector2(0, Weapon.GameObjectClass.ProjectileSpacing), Ent.FocusRotation);
                    }

                    // FireFromEntCenter replaces the muzzle point, including any spacing offset.
                    if (Weapon.GameObjectClass.FireFromEntCenter)
                    {
                        Position = Ent.Position;
                    }

                    GameObject proj = CreateProjectile(Ent, Position, Weapon.GameObjectClass.ProjectileClassfile, AimDir, DamageMultiplier, p, Weapon, effectSpeedMod);
                    if (Weapon.GameObjectClass.RecordProjectiles)
                    {
                        Weapon.Projectiles.Add(proj);
                    }

                    // Charge scaling divides by MaxCharge: a charge of 1.5 out of 3 halves the
                    // projectile and its light radius. StartTimeOnCharge backdates StartTime by
                    // the charge, so time-based phases such as the boost window count the charging
                    // time.
                    if (Weapon.CurrentWeaponCharge > 0f)
                    {
                        if (Weapon.GameObjectClass.ScaleWithCharge)
                        {
                            float scaleFactor = Weapon.CurrentWeaponCharge / Weapon.GameObjectClass.MaxCharge;
                            proj.Scale *= scaleFactor;
                            if (proj.LightObject != null)
                            {
                                proj.LightObject.Light.Radius *= scaleFactor;
                            }
                        }
                        if (Weapon.GameObjectClass.StartTimeOnCharge)
                        {
                            proj.StartTime = (Engine.instance.Time - Weapon.CurrentWeaponCharge);
                        }
                    }

                    // Muzzle-attached projectiles follow the muzzle bone with the class rotation
                    // offset.
                    if (proj.Class.ProjectileAttachToMuzzle)
                    {
                        proj.BoneToFollow = muzzle;
                        proj.BoneOwner = Ent;
                        proj.FollowBoneRotationOffset = proj.Class.ProjectileRotationOffset;
                    }
                }
                // Recoil is applied once per projectile, opposite the aim.
                if (Weapon.GameObjectClass.FireRecoil > 0f)
                {
                    Ent.Body.ApplyForce(AimDir * -Weapon.GameObjectClass.FireRecoil);
                }
                // A weapon animation entity is spawned on the muzzle bone for every shot.
                if (!string.IsNullOrEmpty(Weapon.GameObjectClass.WeaponAnimation))
                {
                    GameObject entity = new GameObject();
                    entity.Classfile = Weapon.GameObjectClass.WeaponAnimation;
                    entity.BoneToFollow = muzzle;
                    entity.BoneOwner = Ent;
                    entity.Position = Ent.Position;
                    Engine.instance.AddEntity(entity);
                }
            }
            if (Weapon.GameObjectClass.ForwardPushForceMult != 0f) {
                Ent.Character.ForwardPushForceMult = Weapon.GameObjectClass.ForwardPushForceMult;
            }
            if (Weapon.GameObjectClass.BackwardPushForceMult != 0f) {
                Ent.Character.BackwardPushForceMult = Weapon.GameObjectClass.BackwardPushForceMult;
            }
            
            // The on-fire beam is skipped after a grapple grab or throw.
            if (!DidGrapple)
            {
                if (!string.IsNullOrEmpty(Weapon.GameObjectClass.OnFireBeamClassfile))
                {
                    CreateBeam(Weapon.GameObjectClass.OnFireBeamClassfile, Position, FinalHitPosition);
                }
            }

            // After NumShotsPerReload shots NextReloadTime is set, and the gate near the top
            // refuses shots while the counter stays at the limit. Example: with a limit of 6, the
            // sixth shot schedules the reload and a seventh call returns false.
            if (Weapon.GameObjectClass.NumShotsPerReload > 0)
            {
                Weapon.NumShotsThisReload++;
                if (Weapon.NumShotsThisReload == Weapon.GameObjectClass.NumShotsPerReload)
                {
                    Weapon.NextReloadTime = (float)Engine.instance.Time + Weapon.GameObjectClass.ReloadTime;
                }
            }
            // Firing consumes the charge and hides the charge light when there is one.
            if (Weapon.CurrentWeaponCharge != 0f)
            {
                Weapon.CurrentWeaponCharge = 0f;
                Weapon.IsWeaponCharging = false;
                if(Weapon.WeaponChargeLightObj != null) {
                    Weapon.HidingChargeLight = true;
                }
            }
            if (Ent.Type == EntityType.CHARACTER && Ent.Character.Player)
            {
                if (Weapon.GameObjectClass.ShakeCameraOnFire > 0f)
                {
                    Engine.instance.Camera.Shake(Weapon.GameObjectClass.ShakeCameraOnFire + Weapon.CurrentShakeCameraAddition, 0.75f);
                }
                if (Weapon.GameObjectClass.RecoilCameraOnFire > 0f)
                {
                    Engine.instance.Camera.Recoil(-Vector2.Normalize(focusDirection), (Weapon.GameObjectClass.RecoilCameraOnFire), Weapon.GameObjectClass.RecoilCameraOnFireDuration);
                }
                // Gamepad rumble uses the same strength as the camera shake; GamepadPlayer -1
                // falls back to the first player index.
                if (InputHelper.instance.GamepadMode)
                {
                    PlayerIndex PlayerGamepadIndex = (PlayerIndex)((Ent.Character.CharPlayer.GamepadPlayer != -1) ? Ent.Character.CharPlayer.GamepadPlayer : 0);
                    float vibrateAmount = Weapon.GameObjectClass.ShakeCameraOnFire + Weapon.CurrentShakeCameraAddition;
                    float vibrateAmount2 = vibrateAmount;
                    VibrationManager.Vibrate(PlayerGamepadIndex, vibrateAmount, vibrateAmount, vibrateAmount2);
                }
            }

            // Bone recoil is throttled by MinFireBoneRecoilDelay and adds to per-bone rotation and
            // position offsets. Players and pirates kick the body and the arm or gun bone of the
            // slot just fired, with arms swapped by facing; some enemy types move their own gun or
            // head bone instead.
            if (Ent.Type == EntityType.CHARACTER && Ent.Character.NoFireBoneRecoilUntil <= Engine.instance.Time) {
                float boneRecoil = Weapon.GameObjectClass.FireBoneRecoil;
                if (Ent.Character.Player || Ent.Character.Class.Type == CharacterType.Pirate) {
                    string boneName = "body";
                    Ent.Character.BoneOffsets[boneName] += boneRecoil;

                    // The slot read here was set earlier in this call, so it is the weapon just
                    // fired.
                    if (Ent.Character.CharPlayer.LastWeaponFired == InventorySlot.WEAPON_1) {
                        if (Ent.Character.Class.PlayerType == PlayerType.Engineer) {
                            boneName = "bicep";
                        } else {
                            boneName = Ent.Character.FacingLeft ? "bicep_rear" : "bicep_fore";
                        }
                        boneRecoil *= -1f;
                        Ent.Character.BoneOffsets[boneName] += boneRecoil;
                        Ent.Character.BonePosOffsets[boneName] += new Vector2(0f, Math.Abs(boneRecoil));
                    } else if (Ent.Character.CharPlayer.LastWeaponFired == InventorySlot.WEAPON_3) {

                        if (Ent.Character.Class.PlayerType == PlayerType.Engineer) {
                            boneName = "gunmount";
                        } else {
                            boneName = Ent.Character.FacingLeft ? "bicep_fore" : "bicep_rear";
                        }
                        boneRecoil *= -1f;
                        Ent.Character.BoneOffsets[boneName] += boneRecoil;
                        Ent.Character.BonePosOffsets[boneName] += new Vector2(0f, Math.Abs(boneRecoil));
                    } else if (Ent.Character.CharPlayer.LastWeaponFired == InventorySlot.WEAPON_2) {
                        if (Ent.Character.Class.PlayerType != PlayerType.Teleporter) {
                            boneName = "gun02";
                            Ent.Character.BoneOffsets[boneName] += boneRecoil;
                            Ent.Character.BonePosOffsets[boneName] += new Vector2((-Math.Abs(boneRecoil)), 0f);
                        }
                    } else if (Ent.Character.CharPlayer.LastWeaponFired == InventorySlot.WEAPON_4) {
                        if (Ent.Character.Class.PlayerType != PlayerType.Teleporter) {
                            boneName = "gun04";
                            Ent.Character.BoneOffsets[boneName] += boneRecoil;
                            Ent.Character.BonePosOffsets[boneName] += new Vector2((-Math.Abs(boneRecoil)), 0f);
                        }
                    }
                } else if (Ent.Character.Class.Type == CharacterType.Jackal) {
                    string boneName = "gun";
                    boneRecoil = -boneRecoil;
                    Ent.Character.BoneOffsets[boneName] += boneRecoil;
                    Ent.Character.BonePosOffsets[boneName] += new Vector2(0f, Math.Abs(boneRecoil));
                } else if (Ent.Character.Class.Type == CharacterType.Jockey) {
                    string boneName = "gun";
                    boneRecoil = -boneRecoil;
                    Ent.Character.BonePosOffsets[boneName] -= new Vector2(Math.Abs(boneRecoil), 0f);
                } else if (Ent.Character.Class.Type == CharacterType.Juggernaut) {
                    string boneName = "gun-fore";
                    boneRecoil = -boneRecoil;
                    Ent.Character.BonePosOffsets[boneName] += new Vector2(0f, -Math.Abs(boneRecoil * 3f));
                } else if (Ent.Character.Class.Type == CharacterType.Bomber) {
                    string boneName = "head";
                    Ent.Character.BoneOffsets[boneName] += (boneRecoil);
                    Ent.Character.BonePosOffsets[boneName] += new Vector2(0f, Math.Abs(boneRecoil));
                }
                Ent.Character.NoFireBoneRecoilUntil = (float)Engine.instance.Time + Ent.Character.Class.MinFireBoneRecoilDelay;
            }

            // Casings are skipped in low detail mode and limited game-wide by CasingRate. The
            // eject angle is mirrored when facing left and gets a random spread, and the spin is
            // random up to 25.
            if (!ScreenManager.instance.GameConfig.LowDetailMode && !String.IsNullOrEmpty(Weapon.GameObjectClass.CasingClassfile) && CryptarkGame.instance_crypt.NextCasing < currentTime)
            {
                GameObject casing = new GameObject();
                casing.Type = EntityType.OBJECT;
                casing.Classfile = Weapon.GameObjectClass.CasingClassfile;
                casing.Position = SpineFunc.GetBonePosition(Ent, GetGunBoneName(Ent, Weapon));
                Engine.instance.AddEntity(casing);
                float casingAngle = baseAngle + ((Ent.FacingLeft) ? -casing.Class.CasingEjectAngle : casing.Class.CasingEjectAngle) + MiscFunc.RandomBetween(-casing.Class.CasingEjectSpread, casing.Class.CasingEjectSpread);
                casing.Body.LinearVelocity = new Vector2((float)Math.Cos(casingAngle), (float)Math.Sin(casingAngle)) * casing.Class.CasingEjectSpeed;
                casing.Body.AngularVelocity = MiscFunc.RandomBetween(0f, 25f);
                CryptarkGame.instance_crypt.NextCasing = currentTime + ScreenManager.instance.GameConfig.CasingRate;
            }

            // RemoveOnFire powerups end on any shot; the index steps back after each removal so
            // the effect that moves into that place is not skipped.
            if(Ent.Type == EntityType.CHARACTER) {
                List<PowerupEffect> effectsList = Ent.Character.PowerupEffects;
                for (int i = 0; i < effectsList.Count; i++) {
                    PowerupEffect pe = effectsList[i];
                    if (pe.Class.RemoveOnFire) {
                        effectsList.RemoveAt(i);
                        i--;
                        continue;
                    }
                }
            }

            return DoShootGun;
        }

        /// <summary>
        /// Switches on weapon's shield for C, and refuses when it is empty and has a capacity. It
        /// stops the other items' firing loops, clears any pending DisableShieldAt, sets
        /// C.CurrentShield, plays activation followed by a looping idle, and schedules a shimmer
        /// only when the skeleton has that animation. A disabled body is first placed and turned as
        /// ShieldUpdate would, then enabled along with its light.
        /// </summary>
        public static void ActivateShield(Character C, InventoryItem weapon)
        {
            if (weapon.Ammo <= 0f && weapon.FullAmmo > 0f)
            {
                return;
            }
            if (C.Class.Type == CharacterType.Sentinel)
            {
                Engine.instance.PlaySound("Combat_M_Sentinel_Shield_On", C);
            }
            // Items are taken from the source inventory when one is linked, so loops on the shared
            // items stop too.
            foreach (InventoryItem item in (C.Inventory.SourceInventory ?? C.Inventory).Items.Values)
            {
                if (item != weapon)
                {
                    if (item.FiringLoop != null && item.FiringLoop.IsPlaying)
                    {
                        item.FiringLoop.Stop(AudioStopOptions.Immediate);
                        item.FiringLoop = null;
                    }
                }
            }
            weapon.ShieldObject.DisableShieldAt = 0f;
            C.CurrentShield = weapon;
            weapon.ShieldObject.AnimationState.SetAnimation(0, "activation", false);
            weapon.ShieldObject.AnimationState.AddAnimation(0, "idle", true, 0f);
            weapon.ShieldObject.ShieldDeactivating = false;
            weapon.ShieldObject.DrawShield = true;
            if (weapon.ShieldObject.skeleton.Data.FindAnimation("shine") != null)
            {
                weapon.ShieldObject.ShieldShineAt = (float)Engine.instance.Time + MiscFunc.RandomBetween(2f, 4f);
            }
            if (!weapon.ShieldObject.Body.Enabled)
            {
                if (!string.IsNullOrEmpty(weapon.ShieldObject.Class.ShieldFollowBone))
                {
                    weapon.ShieldObject.Body.Rotation = SpineFunc.GetBoneRotation(C, weapon.ShieldObject.Class.ShieldFollowBone);
                }
                else
                {
                    weapon.ShieldObject.Body.Rotation = C.FocusRotation;
                }
                if (!string.IsNullOrEmpty(weapon.ShieldObject.GameObject.Class.ShieldFollowBone))
                {
                    weapon.ShieldObject.Body.Position = SpineFunc.GetBonePosition(C, weapon.ShieldObject.GameObject.Class.ShieldFollowBone);
                }
                else
                {
                    weapon.ShieldObject.Body.Position = C.Body.Position;
                }
                weapon.ShieldObject.Body.Enabled = true;
                weapon.ShieldObject.LightObject.Light.IsEnabled = true;
            }
        }

        /// <summary>
        /// Starts switching a shield off: body and light go off at once, and DisableShieldAt is set
        /// to now plus the deactivation animation's length. ShieldUpdate clears the owner's
        /// CurrentShield once that time passes, so the character keeps the shield as current while
        /// the animation plays.
        /// </summary>
        public static void DeactivateShield(GameObject shield)
        {
            if (shield.Owner != null && shield.Owner.Type == EntityType.CHARACTER && (shield.Owner as Character).Class.Type == CharacterType.Sentinel)
            {
                Engine.instance.PlaySound("Combat_M_Sentinel_Shield_Off", shield);
            }
            shield.skeleton.SetToSetupPose();
            shield.AnimationState.SetAnimation(0, "deactivation", false);
            shield.AnimationState.AddAnimation(0, "disabled_idle", true, 0f);
            shield.DisableShieldAt = (float)Engine.instance.Time + shield.skeleton.Data.FindAnimation("deactivation").Duration;
            shield.Body.Enabled = false;
            shield.LightObject.Light.IsEnabled = false;
            shield.ShieldDeactivating = true;
        }

        /// <summary>
        /// Grabs the nearest grappleable character within range that has a clear line, at a fixed
        /// grapple range of 4 and without a stun. Collisions between the two bodies are switched
        /// off for the hold, and teams 0 and 1 swap when asked; StopGrapple reverses these.
        /// </summary>
        public static void TryGrappleArea(Character C, float maxGrappleRange, bool swapTeamDuringGrapple)
        {
            Character otherCharacter = FindClosestCharacter(C, maxGrappleRange, true);
            if (otherCharacter != null)
            {
                C.GrapplingWith = otherCharacter;
                C.GrappleRange = 4f;
                C.Body.IgnoreCollisionWith(otherCharacter.Body);
                otherCharacter.GrappledBy = C;
                if (swapTeamDuringGrapple)
                {
                    if (otherCharacter.Team == 1)
                    {
                        otherCharacter.Team = 0;
                    }
                    else if (otherCharacter.Team == 0)
                    {
                        otherCharacter.Team = 1;
                    }
                }
            }
        }
        /// <summary>
        /// Sets up the same hold as TryGrappleArea but at the given range, and stuns the held
        /// character for 100 s, which StopGrapple clears.
        /// </summary>
        public static void GrappleWith(Character C, Character CharToGrapple, float grappleRange, bool swapTeamDuringGrapple)
        {
            C.GrapplingWith = CharToGrapple;
            C.GrappleRange = grappleRange;
            C.Body.IgnoreCollisionWith(CharToGrapple.Body);
            CharToGrapple.GrappledBy = C;
            CharToGrapple.StunTime = (float)Engine.instance.Time + 100f;
            if (swapTeamDuringGrapple)
            {
                if (CharToGrapple.Team == 1)
                {
                    CharToGrapple.Team = 0;
                }
                else if (CharToGrapple.Team == 0)
                {
                    CharToGrapple.Team = 1;
                }
            }
        }
        /// <summary>
        /// Releases C's grapple: collisions return, aim speed resets, the held character is freed,
        /// its team goes back to OriginalTeam and its stun is cleared. GrapplingWith must be set;
        /// it is read by every line before being cleared last.
        /// </summary>
        public static void StopGrapple(Character C)
        {
            C.Body.RestoreCollisionWith(C.GrapplingWith.Body);
            C.AimSpeedFactor = 1f;
            C.GrapplingWith.GrappledBy = null;
            C.GrapplingWith.Team = C.GrapplingWith.OriginalTeam;
            C.GrapplingWith.StunTime = 0f;
            C.GrapplingWith = null;
        }
        /// <summary>
        /// Fills Weapon.ZappedEntities with up to ZapChainAmount distinct targets, hopping outward
        /// from the muzzle. Each hop queries a box of half-width ProjectileRange around the current
        /// point and keeps the nearest living enemy within range whose direction lies within
        /// MaxChainAngle radians of the current heading. The next hop starts at that target and
        /// heads the way the chain travelled; a hop with no candidate adds nothing.
        /// </summary>
        public static void GetChainZapTargets(InventoryItem Weapon, Vector2 ShotPosition, Vector2 Direction, float MaxChainAngle)
        {
            var ent = Weapon.Inventory.Entity;
            Vector2 currentDirection = Direction;
            Vector2 currentShotPosition = ShotPosition;

            AABB aabb = default(AABB);

            Weapon.ZappedEntities.Clear();
            for (int i = 0; i < Weapon.GameObjectClass.ZapChainAmount; i++)
            {
                float closest = float.MaxValue;
                Entity closestEnt = null;
                Vector2 newCurrentDirection = Vector2.Zero;
                Vector2 newCurrentShotPosition = Vector2.Zero;

                aabb.LowerBound = currentShotPosition - new Vector2(Weapon.GameObjectClass.ProjectileRange, Weapon.GameObjectClass.ProjectileRange);
                aabb.UpperBound = currentShotPosition + new Vector2(Weapon.GameObjectClass.ProjectileRange, Weapon.GameObjectClass.ProjectileRange);

                // Team-mates, dead characters, dead objects, gibs and projectile-immune objects
                // are skipped, and entity types other than characters and objects are never
                // accepted.
                Engine.instance.World.QueryAABB(fixture => {
                    Entity ent2 = fixture.Body.UserData;
                    if (ent2.Team == ent.Team)
                    {
                        return true;
                    }
                    bool result = false;
                    if (ent2.Type == EntityType.CHARACTER)
                    {
                        if (ent2.Character.Health > 0)
                        {
                            result = true;
                        }
                    }
                    else if (ent2.Type == EntityType.OBJECT)
                    {
                        result = true;
                        if (ent2.GameObject.Health <= 0f)
                        {
                            result = false;
                        }
                        else if (ent2.GameObject.Class.Type == GameObjectType.GIB)
                        {
                            result = false;
                        }
                        else if (ent2.GameObject.ImmuneToProjectiles)
                        {
                            result = false;
                        }
                    }
                    if (result)
                    {
                        Vector2 toEnt = ent2.Position - currentShotPosition;
                        float distance = toEnt.Length();
                        // The angle is the arccosine of the dot with the unit direction to the
                        // target, in radians; MaxChainAngle 0.5 accepts about 28.6 degrees either
                        // side.
                        float angleDiff = (float)Math.Abs(Math.Acos((double)(Vector2.Dot(toEnt, currentDirection) / toEnt.Length())));
                        if (distance < Weapon.GameObjectClass.ProjectileRange
                            && distance < closest
                            && angleDiff < MaxChainAngle
                            && !Weapon.ZappedEntities.Contains(ent2))
                        {
                            closest = distance;
                            closestEnt = ent2;
                            newCurrentDirection = Vector2.Normalize(toEnt);
                            newCurrentShotPosition = ent2.Position;
                        }
                    }
                    return true;
                }, ref aabb);
                
                if (closestEnt != null)
                {
                    currentDirection = newCurrentDirection;
                    currentShotPosition = newCurrentShotPosition;
                    Weapon.ZappedEntities.Add(closestEnt);
                }
            }
        }
        /// <summary>
        /// Damages enemies within range of position and draws a zap to each. The physics query
        /// reports every fixture in the square box, the range test trims it to a circle, and
        /// ZappedEntities, cleared per call, keeps a body with several fixtures from being hit
        /// twice. Skipped: entities that are not characters or objects, the attacker, its owner,
        /// anything it owns and its team. Projectile-immune targets still get the zap drawn; with
        /// singleZap the query stops after the first hit.
        /// </summary>
        public static void ZapArea(Entity attacker, Vector2 position, float range, float damage, bool singleZap = true, float zapTTL = 1f)
        {
            AABB aabb = new AABB(position - new Vector2(range, range), position + new Vector2(range, range));

            if (attacker.ZappedEntities == null)
            {
                attacker.ZappedEntities = new List<Entity>();
            }
            attacker.ZappedEntities.Clear();
            Engine.instance.World.QueryAABB(delegate (Fixture fixture)
            {
                Entity ent = fixture.Body.UserData;
                
                if (ent.Type != EntityType.CHARACTER && ent.Type != EntityType.OBJECT)
                {
                    return true;
                }
                if (ent == attacker)
                {
                    return true;
                }
                if (ent == attacker.Owner && attacker.Owner != null)
                {
                    return true;
                }
                if (ent.Owner != null && ent.Owner == attacker)
                {
                    return true;
                }
                if (ent.Team == attacker.Team)
                {
                    return true;
                }
                if (attacker.ZappedEntities.Contains(ent))
                {
                    return true;
                }
                Vector2 toEnt = ent.Position - position;
                if (toEnt.Length() < range)
                {
                    Vector2 norm = Vector2.Normalize(toEnt);
                    if (!ent.ImmuneToProjectiles)
                    {
                        if (ent.Type == EntityType.CHARACTER)
                        {
                            CFunc.Hurt(ent.Character, attacker, ent.Position, damage, norm, false);
                        }
                        else if (ent.Type == EntityType.OBJECT)
                        {
                            OFunc.ObjectDamage(ent.GameObject, damage, ent.Position, norm, false, null);
                        }
                    }
                    ScreenManager.instance.ScreenEffects.ZapRenderer.CreateZapEntity(position, ent.Position, 0.3f, 2f, zapTTL);
                    attacker.ZappedEntities.Add(ent);
                    if (singleZap)
                    {
                        return false;
                    }
                }
            return true;
            }, ref aabb);
        }

        /// <summary>
        /// Returns the bone casings eject from: players use gun01 to gun04 by weapon slot, every
        /// other shooter uses its muzzle bone.
        /// </summary>
        public static string GetGunBoneName(Entity Ent, InventoryItem weapon)
        {
            if (Ent.Type == EntityType.CHARACTER && Ent.Character.Player)
            {
                if (weapon.Slot == InventorySlot.WEAPON_1)
                {
                    return "gun01";
                }
                if (weapon.Slot == InventorySlot.WEAPON_2)
                {
                    return "gun02";
                }
                if (weapon.Slot == InventorySlot.WEAPON_3)
                {
                    return "gun03";
                }
                if (weapon.Slot == InventorySlot.WEAPON_4)
                {
                    return "gun04";
                }
            }
            return GetMuzzleName(Ent, weapon);
        }

        /// <summary>
        /// Names the bone shots leave from, defaulting to muzzle. Some character types alternate
        /// between two muzzles by toggling C.LastMuzzle on each call, so every call advances that
        /// alternation. Players and pirates choose by the given weapon's slot, else the last fired
        /// slot, with front and rear arm muzzles swapped when facing left except for the Engineer
        /// type. Incinerator objects use their stored LastMuzzle, and MULE_SKIFF objects pick by
        /// which item fired last.
        /// </summary>
        public static string GetMuzzleName(Entity Ent, InventoryItem weapon = null)
        {
            string muzzle = "muzzle";
            if (Ent.Type == EntityType.CHARACTER)
            {
                Character C = Ent.Character;

                if (C.Class.Type == CharacterType.Bee)
                {
                    muzzle = "body";
                }
                else if (C.Class.Type == CharacterType.Juggernaut)
                {
                    if (C.LastMuzzle == "muzzle-back")
                    {
                        muzzle = "muzzle-fore";
                    }
                    else
                    {
                        muzzle = "muzzle-back";
                    }
                    C.LastMuzzle = muzzle;
                }
                else if (C.Class.Type == CharacterType.Blacksuit)
                {
                    // Blacksuit picks by the animation on track 0, and secondary fire overrides
                    // that with the turret muzzle.
                    TrackEntry entry = Ent.AnimationState.GetCurrent(0);
                    if (entry != null)
                    {
                        if (entry.Animation.Name == "attack_guns")
                        {
                            if (C.LastMuzzle == "muzzle_gun2")
                            {
                                muzzle = "muzzle_gun1";
                            }
                            else
                            {
                                muzzle = "muzzle_gun2";
                            }
                            C.LastMuzzle = muzzle;
                        }
                        else if (entry.Animation.Name == "attack_rocketpods")
                        {
                            muzzle = "muzzle_rocketpod";
                        }
                        else
                        {
                            muzzle = "muzzle_lunge";
                        }
                    }
                    if (C.IsSecondaryFiring)
                    {
                        muzzle = "muzzle_turret";
                    }
                }
                else if (C.Class.Type == CharacterType.Player || C.Class.Type == CharacterType.Pirate)
                {
                    InventorySlot slot = C.CharPlayer.LastWeaponFired;
                    if (weapon != null)
                    {
                        slot = weapon.Slot;
                    }
                    if (slot == InventorySlot.WEAPON_1)
                    {
                        if (C.Class.PlayerType == PlayerType.Engineer)
                        {
                            muzzle = "muzzle1";
                        }
                        else
                        {
                            muzzle = (C.FacingLeft ? "muzzle3" : "muzzle1");
                        }
                    }
                    else if (slot == InventorySlot.WEAPON_2)
                    {
                        muzzle = "muzzle2";
                    }
                    else if (slot == InventorySlot.WEAPON_3)
                    {
                        if (C.Class.PlayerType == PlayerType.Engineer)
                        {
                            muzzle = "muzzle3";
                        }
                        else
                        {
                            muzzle = (C.FacingLeft ? "muzzle1" : "muzzle3");
                        }
                    }
                    else if (slot == InventorySlot.WEAPON_4)
                    {
                        muzzle = "muzzle4";
                    }
                    else
                    {
                        muzzle = "muzzle1";
                    }
                }
                else if (C.Class.Type == CharacterType.FlakTurret)
                {
                    if (C.FlakCurrentMuzzle == null)
                    {
                        C.FlakCurrentMuzzle = "left_muzzle";
                    }
                    muzzle = C.FlakCurrentMuzzle;
                }
                else if (C.Class.Type == CharacterType.Tattletale)
                {
                    muzzle = "eye";
                }
                else if (C.Class.Type == CharacterType.Slimer)
                {
                    if (C.Focus.X < C.Position.X)
                    {
                        muzzle = "muzzle_left";
                    }
                    else
                    {
                        muzzle = "muzzle_right";
                    }
                }
                else if (C.Class.Type == CharacterType.Picket && C.Class.ShieldedTurret)
                {
                    if (C.LastMuzzle == "muzzle1")
                    {
                        muzzle = "muzzle2";
                    }
                    else
                    {
                        muzzle = "muzzle1";
                    }
                    C.LastMuzzle = muzzle;
                }
            }
            else if (Ent.Type == EntityType.OBJECT)
            {
                if (Ent.GameObject.Class.Type == GameObjectType.INCINERATOR_STATIONARY || Ent.GameObject.Class.Type == GameObjectType.INCINERATOR_WHEEL || Ent.GameObject.Class.Type == GameObjectType.INCINERATOR_FORK)
                {
                    muzzle = Ent.LastMuzzle;
                } else if (Ent.GameObject.Class.Type == GameObjectType.MULE_SKIFF) {
                    if (Ent.LastItemFired == Ent.GameObject.Inventory.Items[InventorySlot.WEAPON_1]) {
                        muzzle = "muzzle_rear";
                    } else {
                        muzzle = "muzzle";
                    }
                }
            }
            return muzzle;
        }

        /// <summary>
        /// Uses the same fan and scatter as Fire: precision clamped to 0 to 1 gives a scatter width
        /// of 1 − precision radians, and projectile i is offset by Spread × (i − total / 2).
        /// Example: angle 0, precision 0.8, spread 0.1 and 2 projectiles give offsets -0.1 and 0,
        /// each with ±0.1 random.
        /// </summary>
        public static float CalculateProjectileAngle(float Angle, float Precision, float Spread, float TotalNumProjectiles, float CurrentProjectileNum)
        {
            float modifiedPrecisionAngle = (1f - Math.Max(Math.Min(Precision, 1f), 0f)) * 1f;

            float offsetAngle = -Spread * TotalNumProjectiles * 0.5f + Spread * CurrentProjectileNum;
            float spreadAngle = MiscFunc.RandomBetween(-modifiedPrecisionAngle * 0.5f, modifiedPrecisionAngle * 0.5f);

            return Angle + offsetAngle + spreadAngle;
        }

        /// <summary>
        /// Casts from Start to End and returns the character hit, setting FinalEnd to where the ray
        /// stopped, or End when nothing stopped it. Returning 1 from the callback lets the ray
        /// report every fixture on the line, and the smallest fraction wins. Brushes and, with
        /// BlockedByShield, shields move the end point; for grapples only characters that allow
        /// grappling qualify. Bee characters on the line take 100 damage and never stop the ray.
        /// </summary>
        public static Character RaycastToCharacter(Entity Raycaster, Vector2 Start, Vector2 End, out Vector2 FinalEnd, bool IsGrapple = false, bool BlockedByShield = true)
        {
            float closestBlockingFraction = System.Single.MaxValue;
            Character FinalTarget = null;
            Vector2 tempFinalEnd = End;
            Engine.instance.World.RayCast(delegate (Fixture fixture, Vector2 point, Vector2 normal, float fraction)
            {
                Entity ent = fixture.Body.UserData;
                if (ent == null)
                {
                    return 1f;
                }
                if (ent.Type == EntityType.CHARACTER)
                {
                    if (ent.Character.Class.Type == CharacterType.Bee)
                    {
                        CFunc.Hurt(ent.Character, Raycaster, ent.Position, 100f, normal, false);
                    }
                    else if ((!IsGrapple || ent.Character.Class.AllowGrapple) && fraction < closestBlockingFraction)
                    {
                        closestBlockingFraction = fraction;
                        tempFinalEnd = point;
                        FinalTarget = ent.Character;
                    }
                }
                else if (ent.Type == EntityType.BRUSH)
                {
                    if (fraction < closestBlockingFraction)
                    {
                        closestBlockingFraction = fraction;
                        tempFinalEnd = point;
                    }
                }
                else if (BlockedByShield && ent.Type == EntityType.OBJECT && ent.GameObject.Class.Type == GameObjectType.SHIELD && fraction < closestBlockingFraction)
                {
                    closestBlockingFraction = fraction;
                    tempFinalEnd = point;
                }
                return 1f;
            }, Start, End, false);
            FinalEnd = tempFinalEnd;
            return FinalTarget;
        }

        /// <summary>
        /// Returns every target the ray reaches before its first blocker, with FinalEnd at that
        /// blocker or End. The callback sees every fixture, noting damageable targets with their
        /// fraction and tracking the nearest blocking fraction, and a second pass keeps the targets
        /// at or before it. The projectile class, when given, can let the ray pass solid brushes,
        /// doors or all objects; without a class, solid brushes and doors block. Bodies in
        /// excludedBodies are ignored entirely.
        /// </summary>
        public static List<Entity> CollectRaycastTargets(Vector2 Start, Vector2 End, bool blockedByShields, out Vector2 FinalEnd, string gameObjectClass = null, params Body[] excludedBodies)
        {
            List<RaycastResult> possibleTargets = new List<RaycastResult>();
            List<Entity> results = new List<Entity>();
            float closestBlockingFraction = Single.MaxValue;
            Vector2 tempFinalEnd = End;

            GameObjectClass projectileClass = String.IsNullOrEmpty(gameObjectClass) ? null : Classes.GameObjectClasses[gameObjectClass];

            Engine.instance.World.RayCast(delegate (Fixture fixture, Vector2 point, Vector2 normal, float fraction)
            {
                Entity ent = fixture.Body.UserData as Entity;
                bool isBlocking = false;

                for(int i = 0; i < excludedBodies.Length; i++) {
                    if (fixture.Body == excludedBodies[i]) return 1f;
                }

                if (ent == null) { return 1f; }

                if (ent.Type == EntityType.CHARACTER)
                {
                    possibleTargets.Add(new RaycastResult(ent, fraction));
                }
                else if (ent.Type == EntityType.BRUSH)
                {
                    if (((Brush)ent).Solid)
                    {
                        if (projectileClass != null && !projectileClass.IgnoreBrushCollision)
                        {
                            isBlocking = true;
                        }
                        else if (projectileClass == null)
                        {
                            isBlocking = true;
                        }
                    }
                }
                else if (ent.Type == EntityType.OBJECT)
                {
                    // With IgnoreGameobjectCollision, objects neither block the ray nor become
                    // targets.
                    if (projectileClass != null && projectileClass.IgnoreGameobjectCollision)
                    {
                        isBlocking = false;
                    } else if (ent.GameObject.Class.Type == GameObjectType.DOOR)
                    {
                        if (projectileClass != null && !projectileClass.IgnoreDoorCollision)
                        {
                            isBlocking = true;
                        }
                        else if (projectileClass == null)
                        {
                            isBlocking = true;
                        }
                    }
                    else if (ent.GameObject.Class.BlockRaycasts)
                    {
                        isBlocking = true;
                    }
                    else if(ent.GameObject.Health > 0)
                    {
                        possibleTargets.Add(new RaycastResult(ent, fraction));
                    }
                    else if (ent.GameObject.Class.Type == GameObjectType.SHIELD)
                    {
                        if (blockedByShields)
                        {
                            isBlocking = true;
                        }
                        // A shield that blocks sets the block at its own fraction, so its entry is
                        // stored 0.5 earlier to stay on the near side of the block and in the
                        // results.
                        possibleTargets.Add(new RaycastResult(ent, fraction - 0.5f));
                    }
                }
                if (isBlocking && fraction < closestBlockingFraction)
                {
                    closestBlockingFraction = fraction;
                    tempFinalEnd = point;
                }
                return 1f;
            }, Start, End, false);

            foreach (RaycastResult result in possibleTargets)
            {
                if (result.Fraction <= closestBlockingFraction)
                {
                    results.Add(result.Entity);
                }
            }
            FinalEnd = tempFinalEnd;

            return results;
        }

        /// <summary>
        /// Finds the nearest living enemy character or object to self within range among on-screen
        /// updatable entities, with a clear line unless the object ignores brushes.
        /// shortestDistance starts at range, so nothing farther qualifies, and tightens with each
        /// find. Immune entities, self, the owner, gibs, BASIC objects and team-mates of an owner
        /// whose team is not -1 are skipped. A Vector2.Zero result from Engine.instance.Raycast is
        /// taken as a clear line.
        /// </summary>
        public static Entity FindClosestDamagableEntity(Entity self, float range)
        {
            Entity closestEntity = null;
            float shortestDistance = range;
            foreach (Entity ent in Engine.instance.OnScreenUpdatableEntities)
            {
                if (ent.Type != EntityType.OBJECT && ent.Type != EntityType.CHARACTER)
                    continue;
                if (ent.Type == EntityType.CHARACTER && ent.Character.Health <= 0f)
                    continue;
                if (ent.Type == EntityType.OBJECT && ent.GameObject.Health <= 0f)
                    continue;
                if (ent.ImmuneToProjectiles || ent == self)
                    continue;
                if (self.Owner != null && self.Owner == ent)
                    continue;
                if (self.Owner != null && self.Owner.Team != -1 && ent.Team == self.Owner.Team)
                    continue;
                if (ent.Type == EntityType.OBJECT && (ent.GameObject.Class.Type == GameObjectType.GIB ||
                    ent.GameObject.Class.Type == GameObjectType.BASIC))
                    continue;
                if (Vector2.Distance(ent.Position, self.Position) >= shortestDistance)
                    continue;
                if (!(ent.Type == EntityType.OBJECT && ent.GameObject.Class.IgnoreBrushCollision) &&
                    Engine.instance.Raycast(self.Position, ent.Position, self.Body, ent.Body) != Vector2.Zero)
                    continue;

                closestEntity = ent;
                shortestDistance = Vector2.Distance(ent.Position, self.Position);
            }
            return closestEntity;
        }
        /// <summary>
        /// Finds the nearest character to self within range, other than self and its owner, with a
        /// clear line from self's position; excludeUngrappleable keeps only characters that allow
        /// grappling. Distance is measured to the reporting fixture's body position, over every
        /// fixture in the square query box.
        /// </summary>
        public static Character FindClosestCharacter(Entity self, float range, bool excludeUngrappleable = false)
        {
            Vector2 position = self.Position;
            AABB aabb = new AABB(position - Vector2.One * range, position + Vector2.One * range);
            Character closestCharacter = null;
            float shortestDistance = float.MaxValue;
            Engine.instance.World.QueryAABB(delegate (Fixture fixture)
            {
                if (fixture.Body.UserData != null)
                {
                    Entity ent = fixture.Body.UserData as Entity;
                    if (ent.Type == EntityType.CHARACTER && ent != self && ent != self.Owner)
                    {
                        if (!excludeUngrappleable || ent.Character.Class.AllowGrapple)
                        {
                            float distance = Vector2.Distance(fixture.Body.Position, position);
                            if (distance <= range && distance < shortestDistance)
                            {
                                if (Engine.instance.Raycast(position, ent.Position, self.Body, ent.Body) == Vector2.Zero)
                                {
                                    shortestDistance = distance;
                                    closestCharacter = ent.Character;
                                }
                            }
                        }
                    }
                }
                return true;
            }, ref aabb);
            return closestCharacter;
        }

        /// <summary>
        /// Creates and launches a projectile. Owner and OwnerOriginal both start as the shooter,
        /// and ProjectileWeapon lets ammo recovery find the weapon. Class and Body are only read
        /// after AddEntity. Speed is the class speed or random between min and max, then scaled by
        /// SpeedMultiplier; rotation is the direction angle plus π/2. Body-less projectiles keep
        /// their velocity in FakeProjectile_Speed and are moved by FakeProjectileUpdate. Without an
        /// explicit RemoveTime, a projectile expires 10 s later unless its class allows infinite
        /// life.
        /// </summary>
        public static GameObject CreateProjectile(Entity Owner, Vector2 Position, string ProjectileClassfile, Vector2 Direction, float DamageMultiplier = 1f, int ProjectileNum = 0, InventoryItem Weapon = null, float SpeedMultiplier = 1f)
        {
            GameObject gameObject = new GameObject();
            gameObject.Classfile = ProjectileClassfile;
            gameObject.Projectile = true;
            gameObject.Position = Position;
            gameObject.LastWeaponTrailParticlePosition = Position;
            gameObject.Owner = Owner;
            gameObject.OwnerOriginal = Owner;
            gameObject.ProjectileDamageMultiplier = DamageMultiplier;
            gameObject.ProjectileWeapon = Weapon;
            Engine.instance.AddEntity(gameObject);
            float projectileSpeed;
            if(gameObject.Class.ProjectileMaxRandSpeed > 0f) {
                projectileSpeed = MiscFunc.RandomBetween(gameObject.Class.ProjectileMinRandSpeed, gameObject.Class.ProjectileMaxRandSpeed);
            } else {
                projectileSpeed = gameObject.Class.ProjectileSpeed;
            }

            if (gameObject.Class.OnFireProjectileLight != null)
            {
                bool CreateLight = false;
                if (gameObject.Class.OnFireProjectileLightLimit)
                {
                    if (CryptarkGame.instance_crypt.NextProjectileLight > Engine.instance.Time)
                    {
                        CreateLight = true;
                    }
                    else
                    {
                        CryptarkGame.instance_crypt.NextProjectileLight = Engine.instance.Time + 0.5f;
                    }
                }
                if (!CreateLight)
                {
                    Light light = new Light(gameObject.Class.OnFireProjectileLight);
                    gameObject.LightObject = ScreenManager.instance.ScreenEffects.Bumpmapping.CreateLightObject(light, gameObject.Position, gameObject);
                    gameObject.LightObject.EntToFollow = gameObject;
                }
            }

            // The sine phase starts at π/2 so the weave begins at full deflection; with
            // ProjectileFlipOddSine, odd-numbered shots start at -π/2 and weave mirrored.
            if (gameObject.Class.ProjectileSineFrequency > 0)
            {
                if (gameObject.Class.ProjectileFlipOddSine && ProjectileNum % 2 != 0)
                {
                    gameObject.ProjectileSineCurrent = -((float)Math.PI / 2);
                }
                else
                {
                    gameObject.ProjectileSineCurrent = ((float)Math.PI / 2);
                }
            }

            if (gameObject.Class.FakeProjectile)
            {
                gameObject.Rotation = (float)(Math.Atan2(Direction.Y, Direction.X) + ((float)Math.PI / 2f));
                gameObject.FakeProjectile_Speed = Direction * projectileSpeed * SpeedMultiplier;
                gameObject.ProjectileStartVelocity = gameObject.FakeProjectile_Speed;
                gameObject.ProjectileSpeed = projectileSpeed * SpeedMultiplier;

                gameObject.Update += FakeProjectileUpdate;
            }
            else
            {
                gameObject.Body.Rotation = (float)(Math.Atan2(Direction.Y, Direction.X) + ((float)Math.PI / 2f));
                gameObject.Body.LinearVelocity = Direction * projectileSpeed * SpeedMultiplier;
                gameObject.ProjectileStartVelocity = gameObject.Body.LinearVelocity;
                gameObject.Body.AngularVelocity = gameObject.Class.ProjectileAngularSpeed;
                gameObject.ProjectileSpeed = projectileSpeed * SpeedMultiplier;
            }

            if (gameObject.RemoveTime == 0.0 && !gameObject.Class.ProjectileAllowInfiniteLifetime)
            {
                gameObject.RemoveTime = Engine.instance.Time + 10;
            }
            gameObject.OffScreen = false;

            return gameObject;
        }

        /// <summary>
        /// Result lists for the two point tests in FakeProjectileUpdate, preallocated for 30
        /// fixtures and passed into every test.
        /// </summary>
        private static List<Fixture> FakeTestPoints = new List<Fixture>(30);
        private static List<Fixture> FakeTestPoints2 = new List<Fixture>(30);
        /// <summary>
        /// Moves a body-less projectile by speed × elapsed time and hit-tests it by points. Stuck
        /// projectiles, with BodyToFollow set, are left alone. Any fixture the collision filter
        /// counts stops or reverses the projectile, and its result is applied straight away because
        /// FixtureA is null. Speed then decays by LinearDamping unless ProjKeepVelocity is set, and
        /// the rotation follows the heading.
        /// </summary>
        public static void FakeProjectileUpdate(Entity Ent)
        {
            GameObject proj = Ent.GameObject;
            if (proj.BodyToFollow != null) return;

            Vector2 dv = proj.FakeProjectile_Speed * Engine.instance.ElapsedTime;

            proj.Position += dv;
            List<Fixture> fixtures = Engine.instance.World.TestPointAll(proj.Position, FakeTestPoints);
            // Steps longer than 3 units also test the midpoint, so thin fixtures between two
            // frames are not jumped over; fixtures found by both tests are added once.
            if (dv.Length() > 3f)
            {
                List<Fixture> fixtures2 = Engine.instance.World.TestPointAll(proj.Position - (dv * 0.5f), FakeTestPoints2);
                for (int i = 0; i < fixtures2.Count; i++)
                {
                    if (!fixtures.Contains(fixtures2[i]))
                    {
                        fixtures.Add(fixtures2[i]);
                    }
                }
            }
            // When several fixtures are touched and one belongs to a projectile-immune object,
            // only that one is processed, so it takes the hit instead of anything behind it.
            if (fixtures.Count > 1)
            {
                for (int i = 0; i < fixtures.Count; i++)
                {
                    Fixture fix = fixtures[i];
                    if (fix.Body.UserData.Type == EntityType.OBJECT && fix.Body.UserData.GameObject.ImmuneToProjectiles)
                    {
                        fixtures.Clear();
                        fixtures.Add(fix);
                        break;
                    }
                }
            }
            foreach (Fixture fixture in fixtures)
            {
                if (WeaponsFunc.OnProjectileCollisionGameObject(proj, null, fixture, null))
                {
                    if (proj.Class.FakeProjectileNoBounce)
                    {
                        proj.FakeProjectile_Speed = Vector2.Zero;
                    }
                    else
                    {
                        proj.FakeProjectile_Speed = -proj.FakeProjectile_Speed;
                    }
                }
            }
            if (!proj.Class.ProjKeepVelocity)
            {
                // Damping is per second: LinearDamping 2 at 1/60 s keeps about 96.7% of the speed
                // each frame.
                proj.FakeProjectile_Speed = proj.FakeProjectile_Speed * (1f - proj.Class.LinearDamping * Engine.instance.ElapsedTime);
            }
            proj.Rotation = (float)Math.Atan2(proj.FakeProjectile_Speed.Y, proj.FakeProjectile_Speed.X) + ((float)Math.PI / 2f) + proj.Class.ProjectileRotationOffset;
        }

        /// <summary>
        /// Spawns a beam object from start to end: it is turned to point along the line, and its
        /// width and every mesh effect height are set to the line's length.
        /// </summary>
        public static GameObject CreateBeam(string beamClassfile, Vector2 start, Vector2 end)
        {
            GameObject gameObject = new GameObject();
            Vector2 diff = end - start;
            float length = diff.Length();
            gameObject.Classfile = beamClassfile;
            gameObject.Position = start;
            Engine.instance.AddEntity(gameObject);
            gameObject.Width = length;
            gameObject.Rotation = (float)Math.Atan2(diff.Y, diff.X);
            if (gameObject.MeshEffects != null)
            {
                foreach (MeshEffect meshEffect in gameObject.MeshEffects)
                {
                    meshEffect.Height = length;
                }
            }
            return gameObject;
        }

        /// <summary>
        /// Builds the static physics body for a cone weapon, disabled until fired: a triangle from
        /// the origin to the two arc ends at ConeRadius, centred on the +X axis, plus a solid arc
        /// of ConeSegments over ConeArcAngle. UserData points at the new object so contact
        /// callbacks find it, and Fire enables and moves the body on each shot.
        /// </summary>
        public static GameObject CreateCone(Entity owner, string projectileClassfile)
        {
            GameObjectClass projectileTemplate = Classes.GameObjectClasses[projectileClassfile];
            float arcAngle = projectileTemplate.ConeArcAngle;
            float coneRadius = projectileTemplate.ConeRadius;
            float halfArc = arcAngle * 0.5f;
            int numSegments = projectileTemplate.ConeSegments;

            Vector2[] points = new Vector2[]
            {
                Vector2.Zero,
                new Vector2((float)Math.Cos(-halfArc), (float)Math.Sin(-halfArc)) * coneRadius,
                new Vector2((float)Math.Cos(halfArc), (float)Math.Sin(halfArc)) * coneRadius
            };
            Vertices vertices = new Vertices(points);
            Body bodyPolygon = BodyFactory.CreatePolygon(Engine.instance.World, vertices, 1f);

            GameObject gameObject = new GameObject();
            bodyPolygon.BodyType = BodyType.Static;
            bodyPolygon.UserData = gameObject;
            bodyPolygon.Enabled = false;

            FixtureFactory.AttachExactSolidArc(1f, arcAngle, numSegments, coneRadius, Vector2.Zero, 0f, bodyPolygon);

            gameObject.Body = bodyPolygon;
            gameObject.Classfile = projectileClassfile;
            gameObject.Projectile = true;
            gameObject.Owner = owner;
            gameObject.BoneOwner = owner;
            gameObject.Position = owner.Position;
            Engine.instance.AddEntity(gameObject);
            return gameObject;
        }

        /// <summary>
        /// Releases a projectile payload from an object at its position or its alternate payload
        /// position. The aim follows the owner's focus when tracking, otherwise the object's
        /// rotation minus the π/2 that CreateProjectile adds, which recovers its heading. Each
        /// projectile gets fan and scatter from CalculateProjectileAngle and belongs to the
        /// object's owner; passing ProjectileNum 0 means no odd-shot sine flip.
        /// </summary>
        public static void ActivatePayload(GameObject Object)
        {
            if (Object.Class.PayloadType == PayloadType.PROJECTILE)
            {
                Vector2 pos = Object.ActivatePayloadAltPos ? Object.AltPayloadPos : Object.Position;

                float angle;
                if (Object.Class.PayloadTracksOwnerRotation)
                {
                    Vector2 diff = Object.Owner.Focus - Object.Owner.Position;
                    angle = (float)Math.Atan2(diff.Y, diff.X);
                }
                else
                {
                    angle = Object.Rotation - (float)(Math.PI * 0.5);
                }

                for (int i = 0; i < Object.Class.ProjectilesPerShot; i++)
                {
                    float projAngle = CalculateProjectileAngle(angle, Object.Class.ProjectilePrecision, Object.Class.ProjectileSpread, Object.Class.ProjectilesPerShot, i);
                    Vector2 AimDir = new Vector2((float)Math.Cos(projAngle), (float)Math.Sin(projAngle));

                    GameObject proj = CreateProjectile(Object.Owner, pos, Object.Class.ProjectileClassfile, AimDir, 1f, 0, null, 1f);
                    proj.Owner = Object.Owner;
                }

            }
        }

        /// <summary>
        /// Interaction handler hooked on stuck projectiles of RecoverAmmoAfterAttach classes:
        /// picking one up removes it and returns AmmoPerShot to the weapon that fired it.
        /// </summary>
        public static void RecoverAmmoInteract(Entity Ent, Fixture Fixture, Character C, bool New) {
            GameObject obj = Ent.GameObject;
            Engine.instance.RemoveEntity(obj, false);
            obj.ProjectileWeapon.Ammo += obj.Class.AmmoPerShot;
            Engine.instance.PlaySound("PickUp_ST_Item", C);
        }

    }
}
