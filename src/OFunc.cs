/*
 * Runs the behaviour of physics game objects: collision filtering and response, per-frame
 * updating, damage, death, explosions, area damage and alarms. Contacts pass through two stages:
 * ObjectBeforeCollision decides whether two fixtures may touch at all, and ObjectOnCollision
 * filters further and queues an OnCollision record whose result function is
 * ObjectOnCollisionResult, which applies contact damage, zaps, crusher pushes and contact
 * animations. Damage from contacts, explosions and DamageArea goes through ObjectDamage, which
 * lowers Health. ObjectUpdate later sees Health at or below zero (or ForceKill) and calls
 * ObjectDie, which spawns gibs and debris and removes the entity. Shared state lives in the
 * Engine.instance and ScreenManager.instance singletons and in per-object fields, most timers
 * being absolute engine times compared against Engine.instance.Time.
 */
using System;
using System.Collections.Generic;
using Medusa.Physics.Dynamics;
using Medusa.Physics.Common;
using Microsoft.Xna.Framework;
using Medusa.Physics.Dynamics.Contacts;
using Spine;
using ProjectMercury.Emitters;
using TexturePackingRuntime;
using Medusa.Physics.Collision;
using ProjectMercury;

namespace Medusa
{
    /// <summary>
    /// Holds only static methods and no fields of its own; each method works on the entities passed
    /// in and on the engine-wide singletons.
    /// </summary>
    class OFunc
    {
        /// <summary>
        /// This function applies transforms to animations, or rotation when they don't have them defined
        /// </summary>
        /// <param name="Ent">The entity that is being updated.</param>
        public static void AnimationRotate(Entity Ent)
        {
            var obj = Ent.GameObject;

            // A shield mirrors its skeleton to match its owner's facing; when mirrored, its
            // rotation θ becomes π − θ, a reflection across the vertical axis, so 0.3 rad becomes
            // about 2.84 rad.
            if (obj.Class.Type == GameObjectType.SHIELD)
            {
                obj.skeleton.FlipX = obj.Owner.FacingLeft;
                if (obj.skeleton.FlipX)
                    obj.Rotation = -obj.Rotation + MathHelper.Pi;
            }

            // The root bone takes degrees with the opposite sign of the radian rotation, so a
            // rotation of −π/2 rad becomes 90 degrees.
            Ent.skeleton.RootBone.Rotation = MathHelper.ToDegrees(-Ent.Rotation);
            // Each flip negates the bone rotation once, so an object flipped both horizontally and
            // vertically ends with the unflipped sign.
            if (obj.FlippedHorizontal)
                Ent.skeleton.RootBone.Rotation = -Ent.skeleton.RootBone.Rotation;
            if (obj.FlipVertical)
                Ent.skeleton.RootBone.Rotation = -Ent.skeleton.RootBone.Rotation;
        }

        /// <summary>
        /// This is called when something searches for a character.
        /// </summary>
        /// <param name="Ent">The entity searching for characters.</param>
        public static void InitSearchTargets(Entity Ent)
        {
            // The list is built only on the first call; later calls return at once, so characters
            // that appear after that are not added here.
            if (Ent.SearchTargets == null)
            {
                Ent.SearchTargets = new List<SearchTarget>();

                // Every player becomes a target whatever team the searcher is on.
                foreach (var c in Engine.instance.Players)
                    Ent.SearchTargets.Add(new SearchTarget(c));

                // Only team 1 searchers also target characters from CharacterList that are on team
                // -1; other teams get players alone.
                if (Ent.Team == 1)
                {
                    foreach (var c in Engine.instance.CharacterList)
                    {
                        if (c.Team == -1)
                            Ent.SearchTargets.Add(new SearchTarget(c));
                    }
                }
            }
        }

        /// <summary>
        /// This is called when an object collides with something. We queue all collisions found here.
        /// </summary>
        /// <param name="fixtureA">The object that was colliding.</param>
        /// <param name="fixtureB">The other object this object hit.</param>
        /// <param name="Contact">The contact data.</param>
        /// <returns></returns>
        public static bool ObjectOnCollision(Fixture fixtureA, Fixture fixtureB, Contact Contact)
        {
            // fixtureA belongs to this object, so its body's user data must be a game-object
            // entity; fixtureB may be any entity type.
            var obj = fixtureA.Body.UserData.GameObject;
            var ent = fixtureB.Body.UserData;

            Vector2 normal1;
            FixedArray2<Vector2> points1;
            Contact.GetWorldManifold(out normal1, out points1);

            // The manifold normal points from the contact's own FixtureA toward its FixtureB; when
            // this callback's fixtureA is the contact's B, the sign is reversed so the normal
            // points away from this object.
            if (fixtureA != Contact.FixtureA)
                normal1 = -normal1;

            // If the manifold reports the origin as its first point, this object's body position
            // is used as the hit position instead.
            if (points1[0] == Vector2.Zero)
                points1[0] = fixtureA.Body.Position;

            // Returning false from this callback disables the contact for this step and queues
            // nothing, so saws pass through Tanker and Juggernaut characters.
            if (obj.Class.Type == GameObjectType.SAW)
            {
                if (ent.Type == EntityType.CHARACTER)
                {
                    if (ent.Character.Class.Type == CharacterType.Tanker
                        || ent.Character.Class.Type == CharacterType.Juggernaut)
                        return false;
                }
            }
            else if (obj.Class.Type == GameObjectType.CAGE_GENERATOR_SHIELD)
            {
                // The cage generator shield only blocks player characters; any non-player
                // character passes through it.
                if (ent.Type == EntityType.CHARACTER && !ent.Character.Player)
                    return false;
            }
            else if (obj.Class.Type == GameObjectType.GIB)
            {
                // A gib passes through other gibs until 1.5 seconds after its StartTime; a gib
                // started at time 10.0 begins colliding with gibs at 11.5.
                if (ent.Type == EntityType.OBJECT && ent.GameObject.Class.Type == GameObjectType.GIB && Engine.instance.Time - obj.StartTime < 1.5)
                    return false;
            }

            // Damage, forces and animation changes are not applied inside this callback; the hit
            // position and the corrected normal are stored and ObjectOnCollisionResult receives
            // them when the engine processes its OnCollision list.
            Engine.instance.OnCollision.Add(new OnCollision()
            {
                ResultFunction = ObjectOnCollisionResult,
                fixA = fixtureA,
                fixB = fixtureB,
                Position = points1[0],
                Norm = normal1
            });
            // Returning true keeps the contact active for the physics response.
            return true;
        }

        /// <summary>
        /// This is called when an object actually collides with something.
        /// </summary>
        /// <param name="fixtureA">The object that was colliding.</param>
        /// <param name="fixtureB">The other object this object hit.</param>
        /// <param name="Position">The position the collision happened.</param>
        /// <param name="Norm">The normal of the collision.</param>
        public static void ObjectOnCollisionResult(Fixture fixtureA, Fixture fixtureB, Vector2 Position, Vector2 Norm)
        {
            // The fixture roles match those ObjectOnCollision received when it queued these
            // arguments.
            var obj = fixtureA.Body.UserData.GameObject;
            var ent = fixtureB.Body.UserData;

            // Wall-hit sounds for gibs and casings are limited to one per second per object
            // through NextHitWallEffect, an absolute time; a hit at 12.2 sets 13.2, and brush hits
            // before then make no sound.
            if (obj.Class.Type == GameObjectType.GIB)
            {
                //if this is a gib, make another noise
                if (ent.Type == EntityType.BRUSH && obj.NextHitWallEffect < Engine.instance.Time)
                {
                    Engine.instance.PlaySound("Combat_M_Enemy_WallHit", obj);
                    obj.NextHitWallEffect = (float)Engine.instance.Time + 1f;
                }
            }
            else if (obj.Class.Type == GameObjectType.CASING && ent.Type == EntityType.BRUSH && obj.NextHitWallEffect < Engine.instance.Time)
            {
                Engine.instance.PlaySound("FX_M_Shells", obj);
                obj.NextHitWallEffect = (float)Engine.instance.Time + 1f;
            }

            // Only classes with positive DamageOnContact hurt or push what they touch.
            if (obj.Class.DamageOnContact > 0)
            {
                // When this flag is true the block below applies push and damage; the checks that
                // follow can only clear it.
                bool stunned = true;
                if (obj.Class.StunnedContactDamage)
                    stunned = true;

                // An object whose StunTime is still ahead of engine time deals no contact damage
                // or push.
                if (obj.StunTime > Engine.instance.Time)
                    stunned = false;

                // Sawblade children stop hurting once the level has had a hazard system and none
                // remain.
                if (obj.Class.Type == GameObjectType.SAWBLADE_CHILD && Nemesis.instance.HadHazardSystem && Nemesis.instance.HazardSystems.Count == 0)
                    stunned = false;

                if (stunned)
                {
                    // The push runs along Norm, which points away from this object, so the touched
                    // entity is shoved off it; air control is then locked until now plus
                    // DamageOnContactNoAirControlTime.
                    if (obj.Class.DamageOnContactForce > 0)
                    {
                        ent.Body.ApplyForce(obj.Class.DamageOnContactForce * Norm, Position);
                        if (obj.Class.DamageOnContactNoAirControlTime > 0)
                            ent.NoAirControlTime = Engine.instance.Time + obj.Class.DamageOnContactNoAirControlTime;
                    }

                    // Characters take damage through CFunc.Hurt and objects through ObjectDamage;
                    // brushes and other entity types only receive the push.
                    if (ent.Type == EntityType.CHARACTER)
                        CFunc.Hurt(ent.Character, obj, Position, obj.Class.DamageOnContact, Norm);
                    else if (ent.Type == EntityType.OBJECT)
                        ObjectDamage(ent.GameObject, obj.Class.DamageOnContact, Position, Norm);
                }
            }

            //Zap it
            if (obj.Class.ZapOnTouch && ent.Type == EntityType.CHARACTER)
            {
                // A zap deals a token 0.001 damage, locks air control for 0.75 seconds, pushes
                // along the normal with a fixed force of 5000 and draws a zap from the contact
                // point to the character.
                CFunc.Hurt(ent.Character, obj, Position, 0.001f, Norm);
                ent.NoAirControlTime = Engine.instance.Time + 0.75D;
                ent.Body.ApplyForce(Norm * 5000f);
                ScreenManager.instance.ScreenEffects.ZapRenderer.CreateZapEntity(Position, ent.Position, 0.3f, 1f, 1f);
            }

            // For crusher children the damage, force and air-control time all come from the
            // parent's class, not from the child's.
            if (obj.Class.Type == GameObjectType.CRUSHER_CHILD && ent.Type == EntityType.CHARACTER && obj.CrusherPistonEnabled)
            {
                var LastUser = obj.Parent.GameObject;
                // DirectionVec is the unit vector at the parent's rotation plus π, pointing
                // opposite the parent's facing angle.
                var DirectionVec = new Vector2((float)Math.Cos(LastUser.Rotation + MathHelper.Pi), (float)Math.Sin(LastUser.Rotation + MathHelper.Pi));

                var Direction = SpineFunc.GetBonePosition(LastUser, obj.BoneToFollow);
                var Position2 = ent.Position - Direction;
                // The dot product of that vector with the character's offset from the followed
                // bone tells which side the character stands on: with DirectionVec (−1,0) and an
                // offset of (2,0) the dot is −2, so Norm2 becomes (1,0) and the push is along +x,
                // away from the bone.
                var Dot = Vector2.Dot(DirectionVec, Position2);

                var Norm2 = DirectionVec;
                if (Dot < 0)
                    Norm2 *= -1f;

                CFunc.Hurt(ent.Character, LastUser, Position, LastUser.Class.CrusherDamageOnContact, Norm2);
                ent.NoAirControlTime = Engine.instance.Time + LastUser.Class.DamageOnContactNoAirControlTime;
                ent.Body.ApplyForce(Norm2 * LastUser.Class.DamageOnContactForce, Position);
            }

            // The contact animation is set on this object, and on the other entity when it is an
            // object with its own contact animation, each time a queued contact is processed.
            if (!String.IsNullOrEmpty(obj.Class.SetAnimationOnContact))
                obj.AnimationState.SetAnimation(obj.Class.SetAnimationOnContactTrack, obj.Class.SetAnimationOnContact, obj.Class.SetAnimationOnContactLoop);
            if (ent.Type == EntityType.OBJECT && !String.IsNullOrEmpty(ent.GameObject.Class.SetAnimationOnContact))
                ent.GameObject.AnimationState.SetAnimation(ent.GameObject.Class.SetAnimationOnContactTrack, ent.GameObject.Class.SetAnimationOnContact, ent.GameObject.Class.SetAnimationOnContactLoop);
        }

        /// <summary>
        /// This is setup to ignore game objects from having contacts like this, but you can override that by setting CharacterCollide in the gameobject, or disabling IgnoreSameTypeCollision.
        /// </summary>
        /// <param name="fixtureA"></param>
        /// <param name="fixtureB"></param>
        /// <returns></returns>
        public static bool ObjectBeforeCollision (Fixture fixtureA, Fixture fixtureB)
        {
            // No game-object contact is allowed before the game has started.
            if (!Engine.instance.StartedGame)
                return false;

            var obj = fixtureA.Body.UserData.GameObject;
            var ent = fixtureB.Body.UserData;
            // A body without an entity in its user data never collides with a game object.
            if (ent == null)
                return false;

            // Casings only touch brushes.
            if (obj.Class.Type == GameObjectType.CASING)
            {
                if (ent.Type != EntityType.BRUSH)
                    return false;
            }

            // Characters are touched only by classes with CharacterCollide set.
            if (ent.Type == EntityType.CHARACTER)
            {
                if (!obj.Class.CharacterCollide)
                    return false;
            }

            // The checks run in order and the first false ends the call, so a shield only reaches
            // its own rules below after passing these filters.
            if (obj.Class.IgnoreSameTypeCollision && ent.Type == EntityType.OBJECT && ent.GameObject.Class.Type == obj.Class.Type)
                return false;

            if (obj.Class.IgnoreGameobjectCollision && ent.Type == EntityType.OBJECT)
                return false;

            // Any entity whose Owner is this object's parent is skipped.
            if (obj.Parent != null && obj.Parent == ent.Owner)
                return false;

            //ignore projectiles with same owner
            if (obj.Projectile && obj.Owner == ent.Owner)
                return false;

            //owner + parent check for shields
            if (obj.Class.Type == GameObjectType.SHIELD)
            {
                // A shield that got this far collides with characters and with projectile objects,
                // and with nothing else.
                if (ent.Type == EntityType.CHARACTER)
                    return true;

                if (ent.Type == EntityType.OBJECT && ent.GameObject.Projectile)
                    return true;

                return false;
            }

            if (ent.Type == EntityType.OBJECT)
            {
                var obj2 = ent.GameObject;

                // A gib is passed through by projectiles unless their class sets
                // ProjectileHitDebris.
                if (obj.Class.Type == GameObjectType.GIB && obj2.Projectile && !obj2.Class.ProjectileHitDebris) //projectiles dont bump into debris
                    return false;

                //dont collide with basic
                if (obj2.Class.Type == GameObjectType.BASIC)
                    return false;

                //ignore shield + projectile collision
                if (obj.Projectile && obj2.Class.Type == GameObjectType.SHIELD && obj.Owner != null && obj.Owner == obj2.Owner)
                    return false;
            }

            //ignore shots and children from colliding with system stuff if the initiator isnt a player
            if (obj.Class.System)
            {
                // System objects ignore objects owned by non-player characters, and objects whose
                // class sets IgnoreSystemCollision.
                if (ent.Type == EntityType.OBJECT && ent.Owner != null && ent.Owner.Type == EntityType.CHARACTER && ent.Owner.Character.Class.Type != CharacterType.Player)
                    return false;

                if (ent.Type == EntityType.OBJECT && ent.GameObject.Class.IgnoreSystemCollision)
                    return false;
            }

            if (obj.Class.SystemHealthProxy && ent.Type == EntityType.OBJECT && ent.GameObject.Class.IgnoreSystemHealthProxyCollision)
                return false;

            if (obj.Class.Type == GameObjectType.SYSTEM_CHILD && ent.Type == EntityType.OBJECT && ent.GameObject.Class.IgnoreSystemChildrenCollision)
                return false;

            // Anything not filtered out above is allowed to collide.
            return true;
        }

        /// <summary>
        /// Handles death of game objects
        /// </summary>
        /// <param name="Object">The actual object that died.</param>
        public static void ObjectDie(GameObject Object)
        {
            // Off-screen deaths skip death particles, gibbing and smaller debris, but still handle
            // the followed bone, unlink from the parent and remove the entity.
            if (!Object.OffScreen)
            {
                //are we a debris? blow up into gibs
                if (Object.Class.Type == GameObjectType.GIB)
                {
                    // Gibs owned by a player character use the player bleed effect; all other gibs
                    // use the debris effect.
                    if (Object.Owner != null && Object.Owner.Type == EntityType.CHARACTER && Object.Owner.Character.Class.Type == CharacterType.Player)
                        Particles.GameParticles["_new_bleed_player"].Trigger(Object.Body.Position, Object.ID);
                    else
                        Particles.GameParticles["_new_death_debris"].Trigger(Object.Body.Position, Object.ID);
                }
            }

            //disable the bone on here
            if (Object.BoneToFollow != null && Object.Parent != null)
            {
                //gib it
                var OrigSlot = Object.Parent.skeleton.FindSlot(Object.BoneToFollow.Data.Name);

                if (OrigSlot != null)
                {
                    // The gib gets a random velocity of −1000 to 1000 on each axis and a random
                    // spin of −6 to 6.
                    var Gib = LevelObjects.CreateGib(Object.Parent, OrigSlot, new Vector2(MiscFunc.RandomBetween(-1000f, 1000f), MiscFunc.RandomBetween(-1000f, 1000f)), MiscFunc.RandomBetween(-6f, 6f), null);

                    //if there's no box slot, its not going to be hiding it. so we instead make it invisible.
                    if (Gib == null)
                    {
                        // When no gib is made, the slot is disabled if no companion "_box" slot
                        // exists, or if its name contains "hemi", "heart" or "_brain"; a slot with
                        // a box slot and none of those names stays as it is.
                        if (OrigSlot.Skeleton.FindSlot(OrigSlot.Data.Name + "_box") == null)
                        {
                            OrigSlot.Disabled = true;
                        }
                        else if (OrigSlot.Data.Name.Contains("hemi"))
                        {
                            OrigSlot.Disabled = true;
                        }
                        else if (OrigSlot.Data.Name.Contains("heart"))
                        {
                            OrigSlot.Disabled = true;
                        }
                        else if (OrigSlot.Data.Name.Contains("_brain"))
                        {
                            OrigSlot.Disabled = true;
                        }
                    }
                }
            }

            //remove parent
            if (Object.Parent != null)
                Object.Parent.Children.Remove(Object);

            if (!Object.OffScreen && Object.Class.GibOnDeath)
                SpineFunc.Gib(Object);

            //smaller debris
            if (!Object.OffScreen && Object.Class.NumSmallerDebris > 0 && Object.Class.SmallerDebris != null && Object.Class.SmallerDebris.Count > 0)
            {
                // Debris pieces are spaced evenly round a circle from a random start: with 4
                // pieces the interval is π/2, so a start of 1.0 gives angles 1.0, 2.57, 4.14 and
                // 5.71.
                var interval = MathHelper.TwoPi / Object.Class.NumSmallerDebris;
                var rot = (float)MiscFunc.mRandom.NextDouble() * MathHelper.TwoPi;

                for (int i = 0; i < Object.Class.NumSmallerDebris; i++)
                {
                    var newRot = rot + (interval * i);
                    var newRotComponent = new Vector2((float)Math.Cos(newRot), (float)Math.Sin(newRot));

                    // Each piece sits a random distance between MinDebrisSpawnBuffer and
                    // MaxDebrisSpawnBuffer out along its angle and faces that angle.
                    var newPos = Object.Position + (newRotComponent * MiscFunc.RandomBetween(Object.Class.MinDebrisSpawnBuffer, Object.Class.MaxDebrisSpawnBuffer));

                    var no = new GameObject();
                    // The class is picked at random from SmallerDebris and looked up under the
                    // "Debris\\" folder.
                    no.Classfile = "Debris\\" + Object.Class.SmallerDebris[MiscFunc.mRandom.Next(Object.Class.SmallerDebris.Count)];
                    no.Position = newPos;
                    no.Rotation = newRot;
                    Engine.instance.AddEntity(no);
                }
            }

            // Removal is the last step, after everything above has read the object's position,
            // parent and class.
            Engine.instance.RemoveEntity(Object, false);
        }

        /// <summary>
        /// Main game object update function. This checks for staying alive or removing it. This also does more stuff.
        /// </summary>
        /// <param name="Ent">The entity being updated.</param>
        public static void ObjectUpdate(Entity Ent)
        {
            var obj = Ent.GameObject;
            // Most timers on the object are absolute engine times, compared here as floats.
            var realtime = (float)Engine.instance.Time;

            // Death needs a class with a positive maximum health and current health at or below
            // zero, or ForceKill; classes with zero health die only by ForceKill.
            if ((obj.Class.Health > 0 && obj.Health <= 0) || obj.ForceKill)
            {
                //if dead and we have a max health, or forced, kill ourselves
                if (obj.Class.Type != GameObjectType.TARGET && (!obj.Class.SystemHealthProxy || obj.Parent == null || !(obj.Parent.GameObject.DeathAnimFinishTime > 0))) //specifically ignore systems with parents
                {
                    ObjectDie(obj);
                }
            }

            //regen if we have regen, are below full health and the next regen time has elapsed
            if (obj.Class.HealthRegenAmount > 0 && obj.NextHealthRegen < realtime && obj.Health < obj.Class.Health)
            {
                // Regeneration: with Health 80, class health 100 and an amount of 30, health
                // becomes min(110, 100) = 100 and the next regen is set HealthRegenRate seconds
                // later; HealthRegenEnabled false blocks it.
                bool Regen = true;

                if (!obj.HealthRegenEnabled)
                    Regen = false;

                if (Regen)
                {
                    obj.Health = Math.Min(obj.Health + obj.Class.HealthRegenAmount, obj.Class.Health);
                    obj.NextHealthRegen = realtime + obj.Class.HealthRegenRate;

                    Particles.GameParticles["_new_explosion_heal"].Trigger(obj.Position, obj.ID);
                }
            }

            // Projectiles are recoloured from their class's ProjectileColor on every update.
            if (obj.Projectile)
                obj.Color = new Color(obj.Class.ProjectileColor);

            // The outline alpha is 1 while any player focuses this object and 0 otherwise.
            if (obj.Class.ShowsInteractOutline)
            {
                var focus = false;
                foreach (var c in Engine.instance.Players)
                {
                    if (c.CharPlayer.FocusEntity == obj)
                    {
                        focus = true;
                        break;
                    }
                }

                obj.TargetInteractOutlineAlpha = focus ? 1f : 0f;
                // The current alpha moves a tenth of the remaining gap per update, so rising from
                // 0 it goes 0.1, 0.19, 0.271, and the fade speed depends on update rate.
                obj.CurrentInteractOutlineAlpha += (obj.TargetInteractOutlineAlpha - obj.CurrentInteractOutlineAlpha) / 10f;
            }

            // While stunned, a spark effect and sound play at random intervals of 0.1 to 0.3
            // seconds, jittered by up to one unit on each axis.
            if (Engine.instance.Time < obj.StunTime && obj.NextParticleEffect < Engine.instance.Time)
            {
                var Position = obj.Position + new Vector2(MiscFunc.RandomBetween(-1f, 1f), MiscFunc.RandomBetween(-1f, 1f));
                Particles.GameParticles["_new_bleed_enemy"].Trigger(Position, obj.ID);

                Engine.instance.PlaySound("Combat_M_Enemy_Spark", obj);
                obj.NextParticleEffect = (float)Engine.instance.Time + MiscFunc.RandomBetween(0.1f, 0.3f);
            }

            //Following a bone
            if (obj.BoneToFollow != null)
            {
                // The bone is looked up on BoneOwner if set, else on the parent, else on the
                // object itself.
                Entity BaseEntity;
                if (obj.BoneOwner != null)
                    BaseEntity = obj.BoneOwner;
                else if (obj.Parent != null)
                    BaseEntity = obj.Parent;
                else
                    BaseEntity = obj;

                // FollowFacing copies facing from BoneOwner itself, not from the chosen base
                // entity, so it needs BoneOwner set.
                if (obj.Class.FollowFacing)
                    obj.FacingLeft = obj.BoneOwner.FacingLeft;

                if (obj.Body != null)
                {
                    var BonePos = SpineFunc.GetBonePosition(BaseEntity, obj.BoneToFollow);
                    var Rotation = obj.Body.Rotation;

                    // Without bone-rotation following the body keeps its current rotation and only
                    // moves.
                    if (obj.Class.FollowBoneRotation || obj.FollowBoneRotation)
                    {
                        var offset = obj.FollowBoneRotationOffset;
                        // The rotation offset is negated once per flipped world axis of the bone,
                        // so both flips together cancel out.
                        if (obj.BoneToFollow.WorldFlipY)
                            offset = -offset;
                        if (obj.BoneToFollow.WorldFlipX)
                            offset = -offset;

                        Rotation = SpineFunc.GetBoneRotation(BaseEntity, obj.BoneToFollow) + offset;
                    }

                    // The body is moved with SetTransformIgnoreContacts rather than by velocity.
                    obj.Body.SetTransformIgnoreContacts(ref BonePos, Rotation);
                }
                else
                {
                    // Bodiless objects get position and rotation set directly; here the offset is
                    // not negated for flips, and weapon animations facing left are turned by π.
                    obj.Position = SpineFunc.GetBonePosition(BaseEntity, obj.BoneToFollow);
                    if (obj.Class.FollowBoneRotation || obj.FollowBoneRotation)
                    {
                        obj.Rotation = SpineFunc.GetBoneRotation(BaseEntity, obj.BoneToFollow) + obj.FollowBoneRotationOffset;
                        if (obj.Class.Type == GameObjectType.WEAPON_ANIMATION && obj.FacingLeft)
                            obj.Rotation += MathHelper.Pi;
                    }
                }
            }

            if (obj.BodyToFollow != null)
            {
                // The follow point is the stored local offset on BodyToFollow converted to world
                // coordinates.
                if (obj.Body != null)
                    obj.Body.Position = obj.BodyToFollow.GetWorldPoint(obj.BodyToFollowLocal);
                else
                    obj.Position = obj.BodyToFollow.GetWorldPoint(obj.BodyToFollowLocal);
            }

            // Entity following runs after bone and body following, so when several are set its
            // position wins.
            if (obj.EntToFollow != null)
                obj.Position = obj.EntToFollow.Position;

            // The scale change is applied per update and scaled by the world's slow-motion factor
            // unless the class ignores slow motion; a modifier of 0.01 at a factor of 0.5 adds
            // 0.005.
            if (obj.Class.ScaleModifier != 0)
                obj.Scale += obj.Class.ScaleModifier * (obj.Class.IgnoreSlowMo ? 1 : Engine.instance.World.SlowMo);

            // Here the object drives a skeleton bone: its position is converted to display units
            // and the skeleton origin subtracted to give bone world coordinates.
            if (obj.BoneFollowingSelf != null)
            {
                var Bone = obj.BoneFollowingSelf;
                var FinalPos = obj.Position.ToDisplayUnits() - new Vector2(Bone.Skeleton.X, Bone.Skeleton.Y);

                Bone.WorldX = FinalPos.X;
                Bone.WorldY = FinalPos.Y;

                if (obj.BoneFollowingSelfRotation)
                {
                    // The bone rotation is its original world rotation minus the object's rotation
                    // in degrees plus the offset; the sign follows the same radian-to-bone
                    // convention as AnimationRotate.
                    Bone.WorldRotation = Bone.OriginalWorldRotation + -MathHelper.ToDegrees(obj.Rotation) + obj.BoneFollowingSelfRotationOffset;
                    Bone.UpdateRotation();
                }

                // Child bones are updated afterwards so everything attached to the moved bone
                // follows it.
                SpineFunc.RecursiveBoneChildrenUpdate(Bone);
            }

            #region projectile crap

            if (obj.Class.Type == GameObjectType.FLUID_SPRAYER)
            {
                // A sprayer is removed once its spray count reaches SprayerTotalParticleCount; a
                // total of zero never triggers removal.
                if (obj.SprayerTotalParticleCount > 0 && obj.SprayerCurrentParticleCount >= obj.SprayerTotalParticleCount)
                    Engine.instance.RemoveEntity(obj, false);
                else if (obj.NextFluidSpray < realtime)
                {
                    // The spray direction is the object's rotation plus π/2, scaled by
                    // SprayerForce.
                    var sprayRot = obj.Rotation + MathHelper.PiOver2;
                    var sprayVelocity = new Vector2((float)Math.Cos(sprayRot), (float)Math.Sin(sprayRot)) * obj.Class.SprayerForce;
                    // The emit point is a random spot in the class's width by height rectangle,
                    // rotated with the object.
                    var Offset = Vector2.Transform(new Vector2(MiscFunc.RandomBetween(-obj.Class.Width*.5f, obj.Class.Width*.5f), MiscFunc.RandomBetween(-obj.Class.Height*.5f, obj.Class.Height*.5f)), Matrix.CreateRotationZ(obj.Rotation));
                    var sprayPosition = obj.Position + Offset;


                    if (Engine.instance.FluidSimulation != null)
                        Engine.instance.FluidSimulation.CreateParticle(
                            obj.Class.FluidType,
                            sprayPosition,
                            sprayVelocity,
                            obj.Class.SprayerParticlesPerSpray);

                    // The next spray is SprayerRate seconds later, and the count rises even when
                    // no fluid simulation exists.
                    obj.NextFluidSpray = realtime + obj.Class.SprayerRate;
                    obj.SprayerCurrentParticleCount += 1;
                }
            }

            //timer crud
            if (obj.Class.TimerOnCodeComplete > 0 && !obj.TimerSet && obj.InteractionCodeProgress == obj.InteractionCodes.Length)
            {
                obj.Timer = obj.Class.TimerOnCodeComplete;
                Engine.instance.TimersList.Add(obj);
                // NextTimerSound starts at float.MaxValue so the first countdown update beeps at
                // once.
                obj.NextTimerSound = float.MaxValue;
                obj.TimerSet = true;

                if (obj.Class.Type == GameObjectType.DEMO_BOMB || obj.Class.Type == GameObjectType.DEMO_BOMB_REMOTE)
                    obj.AnimationState.SetAnimation(0, "armed", true);

                // Remote bombs are armed with a zero timer, so the countdown below does not run
                // for them.
                if (obj.Class.Type == GameObjectType.DEMO_BOMB_REMOTE)
                    obj.Timer = 0;
            }

            if (obj.Class.DisableInteractOnCodeComplete && !obj.InteractDisabled && obj.InteractionCodeProgress == obj.InteractionCodes.Length)
                obj.InteractDisabled = true;

            //special code for doors
            if (obj.Class.Type == GameObjectType.DOOR && obj.LightObject != null)
            {
                // Door lights get a radius modifier of +10 while locked and −10 while unlocked.
                if (obj.Locked)
                    obj.LightObject.Light.RadiusModifier = 10f;
                else
                    obj.LightObject.Light.RadiusModifier = -10f;
            }

            //Timer stuff
            if (obj.Timer > 0)
            {
                // A beep plays whenever the timer has fallen to the next beep mark, and the mark
                // drops to one second below: at Timer 5.0 it beeps and the next beep comes at 4.0.
                if (obj.NextTimerSound >= obj.Timer)
                {
                    Engine.instance.PlaySound("Combat_GrenadeLauncher_Beep", obj);
                    obj.NextTimerSound = obj.Timer-1f;
                }

                // Nothing in this method acts when the timer reaches zero; it just stops counting.
                obj.Timer -= (float)Engine.instance.ElapsedTime;
            }

            // Resetting DisableEffectsAt to 0 makes this block run only once, turning off the mesh
            // effects and the body.
            if (obj.DisableEffectsAt > 0 && obj.DisableEffectsAt < realtime)
            {
                foreach (var mesh in obj.MeshEffects)
                    ScreenManager.instance.ScreenEffects.MeshEffects.DisableEffect(mesh);

                obj.DisableEffectsAt = 0f;
                obj.Body.Enabled = false;
            }

            #region effect testing

            // Beam particles fire on each update at the start and at the end point, position plus
            // the unit vector of the rotation times Width.
            if (obj.Class.Type == GameObjectType.BEAM && obj.Width > 0 && obj.Texture != null)
            {
                if (!String.IsNullOrEmpty(obj.Class.BeamStartParticleEffect))
                    Particles.GameParticles[obj.Class.BeamStartParticleEffect].Trigger(obj.Position);
                if (!String.IsNullOrEmpty(obj.Class.BeamEndParticleEffect))
                {
                    var BeamEnd = obj.Position + (new Vector2(
                        (float)Math.Cos(obj.Rotation),
                        (float)Math.Sin(obj.Rotation)) * obj.Width);

                    Particles.GameParticles[obj.Class.BeamEndParticleEffect].Trigger(BeamEnd);
                }
            }

            if (obj.FadeOutEnd > 0 && obj.FadeOutStart > 0 && realtime > obj.FadeOutStart)
            {
                // This value is the remaining fraction of the fade: with FadeOutEnd 10, a duration
                // of 2 and time 9.5 it is 0.25, which scales colour and skeleton alpha.
                var elapsed = (obj.FadeOutEnd - (float)Engine.instance.Time) / obj.Class.FadeOutDuration;
                if (obj.Class.Type == GameObjectType.BEAM)
                    obj.Color = (new Color(obj.Class.BeamColor)) * elapsed;
                else
                    obj.Color = Color.White * elapsed;
                
                if (obj.skeleton != null)
                    obj.skeleton.A = elapsed;
            }

            if (obj.RefractionAlphaMod != 0)
                obj.RefractionAlpha = MathHelper.Clamp(obj.RefractionAlpha + obj.RefractionAlphaMod, 0, 1);

            //auto remove
            if (obj.RemoveAtTime > 0 && obj.RemoveAtTime > 0 && realtime >= obj.RemoveAtTime)
                Engine.instance.RemoveEntity(obj, false);

            // An object with RemoveAfterStarted 2 that started at time 3 is removed on the first
            // update at or after time 5.
            if (obj.Class.RemoveAfterStarted > 0 && obj.StartTime <= realtime - obj.Class.RemoveAfterStarted)
                Engine.instance.RemoveEntity(obj, false);
            #endregion
            #endregion
        }

        /// <summary>
        /// Handles all damage to game objects.
        /// </summary>
        /// <param name="Object">The game object damaged.</param>
        /// <param name="Amount">Damage to be taken.</param>
        /// <param name="Position">The position of the damage.</param>
        /// <param name="Normal">The normal of the damage.</param>
        /// <param name="Explosion">If this was an explosion dmage or not.</param>
        /// <param name="Weapon">The weapon that caused the damage (this can be null or null classfile).</param>
        public static void ObjectDamage(GameObject Object, float Amount, Vector2 Position, Vector2 Normal, bool Explosion = false, GameObjectClass Weapon = null)
        {
            // The early checks below return before any effect, so a blocked hit shows no flash,
            // particles or health change.
            float RealTime = (float)Engine.instance.Time;

            //see if we can be hit right now
            if (Object.IgnoreHitsTime > Engine.instance.Time)
                return;

            //ignore hits if dying
            if (Object.DeathAnimFinishTime > 0)
                return;

            //for things that are system healths, ignore hits if the parent is dead
            if (Object.Class.SystemHealthProxy && Object.Parent != null)
            {
                // Proxies ignore hits while the parent's death animation runs, and otherwise scale
                // damage by the parent's multiplier: 20 damage with 0.5 becomes 10.
                if (Object.Parent.GameObject.DeathAnimFinishTime > RealTime)
                    return;

                Amount *= Object.Parent.GameObject.Class.SystemHealthProxyDamageMulitply;
            }

            //if we have a weapon, and its bad with hacks..
            if (Weapon != null && !Weapon.DamageSystems)
            {
                //and i have something that'll prevent it from dying..
                if (Object.Class.System || Object.Class.SystemHealthProxy)
                    return;
            }

            //check for campaign triggers
            if (Weapon != null && Object.Class.Type == GameObjectType.TARGET && ScreenManager.instance.CurrentCampaign.GiveTutorial && ScreenManager.instance.CurrentCampaign.Waves.Count == 1)
            {
                if (!ScreenManager.instance.CurrentCampaign.IsTriggered("Wep1Used"))
                {
                    if (!Weapon.Classfile.Contains("machinegun"))
                        return;
                }
                else if (!ScreenManager.instance.CurrentCampaign.IsTriggered("Wep2Used"))
                {
                    if (!Weapon.Classfile.Contains("chainsaw"))
                        return;
                }
                else if (!ScreenManager.instance.CurrentCampaign.IsTriggered("Wep3Used") && !Weapon.Classfile.Contains("grenade"))
                    return;
            }

            //handle shielded getting hit
            if (Object.ShieldedBy != null || (Object.Parent != null && Object.Parent.ShieldedBy != null))
            {
                // A shielded object, or a child of a shielded parent, only shows sparks pushed
                // back against the normal at 100 and takes no damage.
                var em = ((EmitterCollection)Particles.GameParticles["_new_hit_spark"])["sparks"];
                em.ReleaseImpulse = Normal * -100f;
                Particles.GameParticles["_new_hit_spark"].Trigger(Position, Object.ID);
                return;
            }

            // Damage to an alarmed object raises the alarm at the object's position with a 5
            // second cooldown.
            if (Object.AlarmBy != null || (Object.Parent != null && Object.Parent.AlarmBy != null))
                ObjectAlarm(Object, Object.Position, 5);

            //if we arent shielded, handle damage
            if ((double)Engine.instance.Time >= Object.NoFlashingUntil)
            {
                float FlashTime = (float)Engine.instance.Time + 0.08f;
                Object.IsFlashing = true;
                Object.NoFlashingUntil = FlashTime;

                if (Object.Parent != null)
                {
                    Object.Parent.IsFlashing = true;
                    Object.Parent.NoFlashingUntil = FlashTime;
                }
            }

            Object.LastHit = Engine.instance.Time;

            // The Contains check keeps the object from being listed twice for health display.
            Object.ShowHealthAlpha = 5f;
            if (!Engine.instance.ShowHealthEntities.Contains(Object))
                Engine.instance.ShowHealthEntities.Add(Object);

            // Only classes with a positive maximum health lose health; death itself is handled
            // later by ObjectUpdate.
            if (Object.Class.Health > 0)
                Object.Health -= Amount;

            if (Object.Class.System || Object.Class.Type == GameObjectType.SYSTEM_CHILD)
            {
                Particles.GameParticles["_new_hit_enemy"].Trigger(Position);
                Engine.instance.PlaySound("Combat_M_Enemy_Hit", Object, Position);

                var particleEffect = Particles.GameParticles["_new_bleed_enemy_direction"];
                // The Y component is negated before taking the angle, so a normal of (0,1) rotates
                // the effect to −π/2.
                MiscFunc.RotateEffect(particleEffect, (float)Math.Atan2(-Normal.Y, Normal.X));
                particleEffect.Trigger(Position, Object.ID);

                // A repair parent plays "fire" on track 1 when that track is idle, at most once
                // every 7 seconds per damaged child.
                if (Object.Parent != null && Object.Parent.Type == EntityType.OBJECT && Object.Parent.GameObject.Class.Type == GameObjectType.SYSTEM_REPAIR && Object.NextAbility < Engine.instance.Time)
                {
                    if (Object.Parent.AnimationState.GetCurrent(1) == null)
                        Object.Parent.AnimationState.SetAnimation(1, "fire", false);

                    Object.NextAbility = (float)Engine.instance.Time + 7;
                }
            }
            else
                Particles.GameParticles["_new_bleed_player"].Trigger(Position, Object.ID);

            if (Object.Class.Type == GameObjectType.SYSTEM_CHILD && Object.Parent != null)
                Object.Parent.LastHit = Engine.instance.Time;

            //check for spawn on hit crap
            if (!String.IsNullOrEmpty(Object.Class.SpawnObjectOnDamaged) && !Object.SpawnOnDamagedUsed)
            {
                var no = new GameObject();
                var StartPos = Object.Position;

                if (!String.IsNullOrEmpty(Object.Class.SpawnAtBone))
                    StartPos = SpineFunc.GetBonePosition(Object, Object.Class.SpawnAtBone);

                no.Classfile = Object.Class.SpawnObjectOnDamaged;
                no.Owner = Object;
                no.Position = StartPos;
                no.Rotation = Object.Rotation;
                Engine.instance.AddEntity(no);

                if (!String.IsNullOrEmpty(Object.Class.SetSpineTrackOnSpawn)) //set animation
                    Object.AnimationState.SetAnimation(Object.Class.SetSpineTrackNumberOnSpawn, Object.Class.SetSpineTrackOnSpawn, true);

                Object.SpawnOnDamagedUsed = true;
            }

            if (Object.Class.SetNoOffscreenOnDamaged)
                Object.NoOffscreen = true;
        }

        /// <summary>
        /// Handles explosion when game object is removed
        /// </summary>
        /// <param name="Object">The game object being removed.</param>
        public static void CauseExplosion(GameObject Object)
        {
            if (Object.DisableExplodeOnRemove)
                return;

            var class1 = Object.Class;
            var i = -1;
            var position = Object.Position;

            // i is the team excluded from the explosion; it stays −1 when there is no owner or the
            // class damages its owner.
            if (Object.Owner != null && !Object.Class.DamagesOwner)
                i = Object.Owner.Team;

            // With no explode size there is no damage or force, but the light, refraction, camera
            // shake, decal, sound and particles below still happen.
            if (class1.ExplodeSize > 0)
            {
                float RadiusSquared = class1.ExplodeSize * class1.ExplodeSize;

                // The simple path compares squared distances to avoid square roots: an ExplodeSize
                // of 4 gives 16, so an entity 3 units away (9) is hit.
                if (class1.SimpleExplosion)
                {
                    for (int j = 0; j < Engine.instance.Entities.Count; j++)
                    {
                        var local1 = Engine.instance.Entities[j];
                        if (local1.Type == EntityType.CHARACTER || local1.Type == EntityType.OBJECT)
                        {
                            float DistSquared;
                            Vector2.DistanceSquared(ref position, ref local1.Position, out DistSquared);
                            if (DistSquared < RadiusSquared)
                            {
                                Vector2 Normal = Vector2.Normalize(local1.Position - position);

                                if (local1.Type == EntityType.OBJECT)
                                {
                                    if (local1.GameObject.Health > 0)
                                        ObjectDamage(local1.GameObject, class1.ExplodeDamage, local1.Position, Normal, true, class1);
                                }
                                else if (local1.Type == EntityType.CHARACTER)
                                    CFunc.Hurt(local1.Character, Object.Owner, local1.Position, class1.ExplodeDamage, Normal, true);
                                
                                if (local1.Body != null)
                                    local1.Body.ApplyForce(Normal * class1.ExplodeForce * 100);
                            }
                        }
                    }
                }
                else
                {
                    Engine.instance.AddDebugCircle(Object.Position, class1.ExplodeSize, false);

                    // When the excluded team is the player's team it is replaced by −100 before
                    // being passed on.
                    if (i == Engine.instance.Player.Team)
                        i = -100;

                    // Activate is called twice: first with zero force, then the bodies in
                    // ExplodedOnBodyList are damaged, then again with ExplodeForce.
                    Engine.instance.Explosion.Activate(Object.Position, class1.ExplodeSize, 0f, Object.Body, i);

                    // The entity hit directly has its first fixture added to ExplodedOn if it is
                    // not already there.
                    if (Object.ImpactEntity != null && 
                        Object.ImpactEntity.Body.FixtureList != null &&
                        !Engine.instance.Explosion.ExplodedOn.ContainsKey(Object.ImpactEntity.Body.FixtureList[0]))
                        Engine.instance.Explosion.ExplodedOn.Add(Object.ImpactEntity.Body.FixtureList[0], null);

                    foreach (var b1 in Engine.instance.Explosion.ExplodedOnBodyList)
                    {
                        var ent = b1.UserData;
                        if (ent == Object || ent.ImmuneToExplosions)
                            continue;

                        var Damage = class1.ExplodeDamage;
                        if (ent.Type == EntityType.OBJECT)
                        {
                            var obj = ent.GameObject;
                            if (obj.Health > 0)
                                ObjectDamage(obj, Damage, position, Vector2.Zero, true, class1);
                        }
                        else if (ent.Type == EntityType.CHARACTER)
                        {
                            var chr = ent.Character;

                            // A player never takes damage from an explosion whose OwnerOriginal is
                            // that player, though CFunc.Hurt still runs with zero damage when the
                            // class damage is positive.
                            if (chr.Player && Object.OwnerOriginal == chr)
                                Damage = 0;

                            if (class1.ExplodeDamage > 0)
                                CFunc.Hurt(chr, Object.Owner, chr.Position, Damage, Vector2.Normalize(chr.Position - position), true);
                        }
                    }

                    Engine.instance.Explosion.Activate(position, class1.ExplodeSize, class1.ExplodeForce, Object.Body, i);
                    // Characters with static bodies inside the radius, and below static-bodied
                    // objects with positive class health, are damaged by plain distance checks.
                    for (var j = 0; j < Engine.instance.CharacterList.Count; j++)
                    {
                        var chr = Engine.instance.CharacterList[j];
                        if (chr.ImmuneToExplosions || !chr.Body.IsStatic || chr.State == CharacterState.DEAD || Vector2.Distance(chr.Body.Position, position) >= class1.ExplodeSize)
                            continue;

                        CFunc.Hurt(chr, Object.Owner, chr.Position, class1.ExplodeDamage, Vector2.Normalize(chr.Position - position), true);
                    }

                    for (var j = 0; j < Engine.instance.GameObjectsList.Count; j++)
                    {
                        var obj = Engine.instance.GameObjectsList[j];
                        if (obj.ImmuneToExplosions || obj.Body == null || !obj.Body.IsStatic || obj.Class.Health <= 0 || Vector2.Distance(obj.Body.Position, position) >= class1.ExplodeSize)
                            continue;

                        ObjectDamage(obj, class1.ExplodeDamage, position, Vector2.Zero, true, class1);
                    }
                }

                if (Engine.instance.FluidSimulation != null)
                    Engine.instance.FluidSimulation.HandleExplosion(Object.Position, class1.ExplodeSize, class1.ExplodeForce);
            }

            if (Object.Class.OnExplodeLight != null)
                Engine.instance.AddEntity(ScreenManager.instance.ScreenEffects.Bumpmapping.CreateLightObject(new Light(Object.Class.OnExplodeLight), position, null));

            if (!String.IsNullOrEmpty(Object.Class.ExplosionRefraction))
            {
                var refrObj = new GameObject();
                refrObj.Classfile = "Refractions\\" + Object.Class.ExplosionRefraction;
                refrObj.Position = position;
                Engine.instance.AddEntity(refrObj);
            }

            var RealDistance = float.MaxValue;
            var MaxShake = 30f;
            // Shake uses the nearest player's distance: under 1 unit it is the full 30, else 30 /
            // d^1.5, so a player 4 units away gets 30 / 8 = 3.75; with no players the distance
            // stays at float.MaxValue and the shake is near zero.
            foreach (var p in Engine.instance.Players)
                RealDistance = Math.Min(Vector2.Distance(Object.Position, p.Position), RealDistance);

            if (RealDistance < 1)
                Engine.instance.Camera.Shake(MaxShake, 1f);
            else
                Engine.instance.Camera.Shake((MaxShake / (float)Math.Pow(RealDistance, 1.5)), 1f);

            // A bomb decal is added only when explosion decal textures exist, with random rotation
            // and the class's decal scale.
            if (class1.DecalType == DecalType.Bomb && CryptarkGame.instance_crypt.ExplosionDecals.Count > 0)
            {
                Engine.instance.Decals.Add(new Decal()
                {
                    Texture = CryptarkGame.instance_crypt.ExplosionDecals.RandomElement(),
                    Position = Object.Position,
                    Rotation = MiscFunc.RandomBetween(-MathHelper.Pi, MathHelper.Pi),
                    Scale = Object.Class.DecalScale,
                    Time = Engine.instance.Time
                });
            }

            if (!String.IsNullOrEmpty(class1.ExplosionSound))
                Engine.instance.PlaySound(class1.ExplosionSound, Object, (float)class1.ExplosionSoundDistance, false, false);

            if (!String.IsNullOrEmpty(Object.Class.ExplosionParticleEffect))
                Particles.GameParticles[Object.Class.ExplosionParticleEffect].Trigger(position, Object.ID);
        }

        /// <summary>
        /// Damages everything of another team inside the object's damage area.
        /// </summary>
        /// <param name="obj"></param>
        public static void DamageArea(GameObject obj)
        {
            // The query box is a square of half-size DamageAreaRadius, so fixtures in its corners
            // beyond the radius are also hit.
            var AABB = new AABB(obj.Position - new Vector2(obj.Class.DamageAreaRadius, obj.Class.DamageAreaRadius), obj.Position + new Vector2(obj.Class.DamageAreaRadius, obj.Class.DamageAreaRadius));

            Engine.instance.World.QueryAABB
            (fixture =>
            {
                var ent = fixture.Body.UserData;
                // Only entities on a team other than the owner's, not immune to projectiles and
                // with positive health are damaged, each with a fixed normal of (0,1).
                if (ent.Team != obj.Owner.Team && !ent.ImmuneToProjectiles && ent.Health > 0)
                {
                    if (ent.Type == EntityType.OBJECT)
                        ObjectDamage(ent.GameObject, obj.Class.DamagePerShot, ent.Position, new Vector2(0f, 1f));
                    else if (ent.Type == EntityType.CHARACTER)
                    {
                        // Characters with the fire resistance powerup ignore flame damage areas;
                        // returning true lets the query go on to the other fixtures.
                        if (obj.Class.DecalType == DecalType.Flame && ItemsFunc.HasPowerup(ent, PowerupEffectType.ResistFire))
                            return true;

                        CFunc.Hurt(ent.Character, obj, ent.Position, obj.Class.DamagePerShot, new Vector2(0f, 1f));
                    }
                }
                // Returning true from the callback keeps the query visiting every fixture in the
                // box.
                return true;
            }
            , ref AABB);
        }

        /// <summary>
        /// Activates alarms...
        /// </summary>
        /// <param name="Object"></param>
        /// <param name="TriggerPosition"></param>
        /// <param name="Next"></param>
        public static void ObjectAlarm(GameObject Object, Vector2 TriggerPosition, double Next)
        {
            // A child raises the alarm on its parent, so the cooldown and trigger are shared by
            // all of the parent's children.
            if (Object.Parent != null)
                Object = Object.Parent.GameObject;

            // NextAlarm is a cooldown: with Next 5 and time 20, further alarms are ignored until
            // after 25.
            if (Object.NextAlarm < Engine.instance.Time)
            {
                var no = new GameObject();

                Engine.instance.AddConsoleText("Alarm triggered");
                Particles.GameParticles["_new_alarmwave"].Trigger(TriggerPosition, Object.ID);

                // LastAttacker is set to the engine's Player whoever caused the alarm.
                Object.LastAttacker = Engine.instance.Player;
                Engine.instance.PlaySound("FX_ST_Alarm", Object, 1000f, false, true);

                Object.NextAlarm = Engine.instance.Time + Next;
                ScreenManager.instance.PlayUIVoiceSound("AlarmTriggered");

                no.Classfile = "Lights\\alarm_light";
                no.Position = TriggerPosition;
                Engine.instance.AddEntity(no);

                // Tripwires add the "alarm_triggered" campaign trigger; every other object adds
                // "alarm_system_triggered".
                if (Object.Class.Type == GameObjectType.TRIPWIRE)
                    ScreenManager.instance.CurrentCampaign.AddTrigger("alarm_triggered");
                else
                    ScreenManager.instance.CurrentCampaign.AddTrigger("alarm_system_triggered");

                if (ScreenManager.instance.LastEnemyOption != null)
                {
                    // Every NoTrippedAlarms objective of the current enemy option is marked
                    // incomplete and can no longer be completed.
                    foreach (var obj in ScreenManager.instance.LastEnemyOption.Objectives)
                    {
                        if (obj.ObjectiveType == ObjectiveType.NoTrippedAlarms)
                        {
                            obj.Complete = false;
                            obj.CanBeComplete = false;
                        }
                    }
                }
            }
        }
    }
}
