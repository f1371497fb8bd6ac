/*
 * Runs the per-tick behaviour of the ship's security systems as static functions. Each takes an
 * Entity or its GameObject and works on state kept on that object: timers compared with
 * Engine.instance.Time, Spine animation tracks, hit-part children in Children, and helper objects
 * it spawns such as beams, effects and spawn props. Most system types have an AI function, and
 * many also have an animation-rotate function and an offscreen function. The rotate functions set
 * bone rotations, and the AI functions read them back through bone positions and rotations.
 * Destruction runs through SystemOffscreenUpdate, which can play a death animation before handing
 * the system to Nemesis.instance.SystemBreak. ShuffleSystems swaps positions among all working and
 * broken systems and sets flags that SystemOffscreenUpdate and SystemUpdate later use to resync
 * attached objects.
 */
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Medusa.Physics.Collision;
using Medusa.Physics.Dynamics;
using Medusa.Physics.Dynamics.Contacts;
using ProjectMercury;
using Spine;
using Nuclex.UserInterface;

namespace Medusa
{
    /// <summary>
    /// Keeps no state of its own. Every value it reads or writes lives on Entity or GameObject
    /// instances, or on the Engine, Nemesis and ScreenManager singletons.
    /// </summary>
    class SystemsFunc
    {
        /// <summary>
        /// Chooses the skeleton bone that alarm effects attach to. The CoreType tests come first,
        /// so a core whose CoreType is CHOIR or HEART gets "effects" before the general CORE rule
        /// could return "light". Non-object entities, and object types not listed here, fall back
        /// to "root".
        /// </summary>
        public static string GetEffectsBone(Entity Ent)
        {
            if (Ent.Type == EntityType.OBJECT)
            {
                var obj = Ent.GameObject;
                if (obj.Class.CoreType == CoreType.CHOIR)
                    return "effects";
                if (obj.Class.CoreType == CoreType.HEART)
                    return "effects";
                if (obj.Class.Type == GameObjectType.CORE)
                    return "light";
                if (obj.Class.Type == GameObjectType.SYSTEM_FACTORY)
                    return "inner_base";
                if (obj.Class.Type == GameObjectType.SYSTEM_ALARM)
                    return "eyeball";
                if (obj.Class.Type == GameObjectType.SYSTEM_DOOR)
                    return "core";
                if (obj.Class.Type == GameObjectType.SYSTEM_REPAIR)
                    return "platform";
                if (obj.Class.Type == GameObjectType.SYSTEM_SENTRY)
                    return "iris";
                if (obj.Class.Type == GameObjectType.SYSTEM_SHIELD)
                    return "core";
                if (obj.Class.Type == GameObjectType.SYSTEM_HAZARD)
                    return "core";
                if (obj.Class.Type == GameObjectType.SYSTEM_FAILSAFE)
                    return "core";
                if (obj.Class.Type == GameObjectType.SYSTEM_DRONEHEALTH)
                    return "spine01";
                if (obj.Class.Type == GameObjectType.SYSTEM_JAMMER)
                    return "dish";
                if (obj.Class.Type == GameObjectType.SYSTEM_FACTORY_ADVANCED)
                    return "inner_base";
                if (obj.Class.Type == GameObjectType.SYSTEM_FLAKCANNON)
                    return "top";
                if (obj.Class.Type == GameObjectType.SYSTEM_SHUFFLE)
                    return "grid";
                if (obj.Class.Type == GameObjectType.SYSTEM_DESTRUCT)
                    return "core";
            }

            return "root";
        }

        /// <summary>
        /// Creates the door's code the first time it is needed, then opens the door once the code
        /// has been entered in full. The code length is 4 + (3 - DoorSystemDoorId), so door 3 needs
        /// 4 inputs, door 2 needs 5 and door 1 needs 6.
        /// </summary>
        public static void DoorSystemCodeUpdate(Entity Ent)
        {
            var obj = Ent.GameObject;
            if (obj.InteractionCodes == null)
            {
                obj.InteractionCodes = new InteractionCode[4 + (3 - obj.DoorSystemDoorId)];
                for (int j = 0; j < obj.InteractionCodes.Length; j++)
                {
                    // Each step is a random value from 0 to 3 (Next's upper bound is exclusive),
                    // cast to InteractionCode. The code is kept after a failure, because
                    // DoorSystemAI resets only the progress.
                    obj.InteractionCodes[j] = (InteractionCode)(MiscFunc.mRandom.Next(0, 4));
                }
            }

            // The door's lock flag lives on the parent door system. Checking it here keeps an
            // already-open door from rerunning its open sound and animation every tick while
            // progress stays complete.
            if (obj.InteractionCodeProgress == obj.InteractionCodes.Length)
            {
                bool doorLocked = false;
                if (obj.DoorSystemDoorId == 3 && obj.Parent.GameObject.Door3Locked)
                    doorLocked = true;
                else if (obj.DoorSystemDoorId == 2 && obj.Parent.GameObject.Door2Locked)
                    doorLocked = true;
                else if (obj.DoorSystemDoorId == 1 && obj.Parent.GameObject.Door1Locked)
                    doorLocked = true;
                if (doorLocked)
                {
                    SystemsFunc.DoorSystemOpenDoor(obj);
                }
            }
        }

        /// <summary>
        /// Unlocks one door of the parent door system, plays that door's sound and runs its open
        /// clip. The clip goes on the animation track whose number equals the door id, so ids 1 to
        /// 3 each get their own track.
        /// </summary>
        public static void DoorSystemOpenDoor(GameObject doorObj)
        {
            string animName = "";
            if (doorObj.DoorSystemDoorId == 1)
            {
                doorObj.Parent.GameObject.Door1Locked = false;
                animName = "open_door01";
                Engine.instance.PlaySound("FX_M_DoorSystem_Open_Large", doorObj);
                // Only the first door also swaps track 0 to the looping "idle_open" pose.
                doorObj.Parent.AnimationState.ClearTrack(0);
                doorObj.Parent.AnimationState.SetAnimation(0, "idle_open", true);
            }
            else if (doorObj.DoorSystemDoorId == 2)
            {
                doorObj.Parent.GameObject.Door2Locked = false;
                animName = "open_door02";
                Engine.instance.PlaySound("FX_M_DoorSystem_Open_Small", doorObj);
            }
            else if (doorObj.DoorSystemDoorId == 3)
            {
                doorObj.Parent.GameObject.Door3Locked = false;
                animName = "open_door03";
                Engine.instance.PlaySound("FX_M_DoorSystem_Open_Small", doorObj);
            }
            doorObj.Parent.AnimationState.SetAnimation(doorObj.DoorSystemDoorId, animName, false);
        }

        /// <summary>
        /// Relocks one door and plays its close clip on the track matching the door id. The early
        /// returns make the call do nothing for a door that is already locked, so DoorSystemAI can
        /// call it on all three doors without replaying any close animation.
        /// </summary>
        public static void DoorSystemCloseDoor(GameObject doorObj)
        {
            string animName = "";
            if (doorObj.DoorSystemDoorId == 1)
            {
                if (doorObj.Parent.GameObject.Door1Locked)
                    return;
                doorObj.Parent.GameObject.Door1Locked = true;
                animName = "close_door01";
                doorObj.Parent.AnimationState.SetAnimation(1, "idle", true);
            }
            else if (doorObj.DoorSystemDoorId == 2)
            {
                if (doorObj.Parent.GameObject.Door2Locked)
                    return;
                doorObj.Parent.GameObject.Door2Locked = true;
                animName = "close_door02";
            }
            else if (doorObj.DoorSystemDoorId == 3)
            {
                if (doorObj.Parent.GameObject.Door3Locked)
                    return;
                doorObj.Parent.GameObject.Door3Locked = true;
                animName = "close_door03";
            }
            doorObj.Parent.AnimationState.SetAnimation(doorObj.DoorSystemDoorId, animName, false);
        }

        /// <summary>
        /// Per-tick animation for systems. It moves the looping sound to the emitter, switches a
        /// core between flinch and idle, and keeps the turret track on a core and the shield track
        /// on a shield system running.
        /// </summary>
        public static void SystemAnimation(Entity Ent)
        {
            GameObject mObj = Ent.GameObject;
            float mTime = (float)Engine.instance.Time;

            if (mObj.Sound != null)
                mObj.Sound.Apply3D(Engine.instance.listener, Ent.Emitter);

            if (mObj.Class.Type == GameObjectType.CORE)
            {
                // A hit within the last 3 seconds counts as recent. For example, with Time 10 and
                // LastHit 8, 8 > 7 holds and the core flinches. The AnimState checks make
                // SetAnimation run only on a change of state, so the looping clip is not restarted
                // every tick.
                if (Ent.LastHit > Engine.instance.Time - 3d)
                {
                    if (Ent.AnimState != AnimState.FLINCH)
                    {
                        Ent.AnimationState.SetAnimation(0, "twitch", true);
                        Ent.AnimState = AnimState.FLINCH;
                    }
                }
                else
                {
                    if (Ent.AnimState != AnimState.IDLE)
                    {
                        Ent.AnimationState.SetAnimation(0, "idle", true);
                        Ent.AnimState = AnimState.IDLE;
                    }
                }
            }

            if (mObj.Class.Type == GameObjectType.CORE)
            {
                // While the core may not fire, its turret track is emptied. The return only ends
                // work for cores, because the shield branch below is in the else-if chain and does
                // not apply to them.
                if (mObj.CoreCanFire == false)
                {
                    mObj.AnimationState.ClearTrack(1);
                    return;
                }
                // A new turret clip is chosen each time the previous one has run for its full
                // length. Level 3 alternates between the cross and spin clips, level 2 repeats the
                // cross clip, and any other level uses the slow clip. For example, a level 3 core
                // on "turret_cross_track" at time 10, with a 2 second spin clip, switches to spin
                // until time 12.
                if (mObj.NextCoreTurretSwitch <= mTime)
                {
                    string newTurretAnimation = "";
                    if (mObj.Class.SystemLevel == 3)
                    {
                        newTurretAnimation = (mObj.CoreTurretAnimation == "turret_cross_track") ? "turret_spin_track" : "turret_cross_track";
                    }
                    else if (mObj.Class.SystemLevel == 2)
                    {
                        newTurretAnimation = "turret_cross_track";
                    }
                    else
                    {
                        newTurretAnimation = "turret_cross_track_slow";
                    }
                    mObj.NextCoreTurretSwitch = mTime + mObj.skeleton.Data.FindAnimation(newTurretAnimation).Duration;
                    mObj.CoreTurretAnimation = newTurretAnimation;
                    mObj.AnimationState.SetAnimation(1, mObj.CoreTurretAnimation, true);
                }
            }
            else if (mObj.Class.Type == GameObjectType.SYSTEM_SHIELD)
            {
                // The shield track starts only when track 1 is empty, so a clip already playing is
                // left alone.
                if (mObj.AnimationState.GetCurrent(1) == null)
                {
                    mObj.AnimationState.SetAnimation(1, "shield_track", true);
                }
            }
        }

        /// <summary>
        /// Spins the turret bone and aligns the skeleton root with the body. AddedTurretRotation
        /// grows by 0.25 on every call. It is added to the turret bone only while the cross clip is
        /// active, which layers a growing extra spin over that clip.
        /// </summary>
        public static void CoreAnimationRotate(Entity Ent)
        {
            var obj = Ent.GameObject;
            obj.AddedTurretRotation = obj.AddedTurretRotation + 0.25f;
            if (obj.CoreTurretAnimation == "turret_cross_track")
            {
                obj.skeleton.FindBone("turret").Rotation = obj.skeleton.FindBone("turret").Rotation + obj.AddedTurretRotation;
            }
            // The body rotation is in radians and is negated and converted to degrees for the root
            // bone. For example, a rotation of π/2 gives a root rotation of -90.
            Ent.skeleton.RootBone.Rotation = MathHelper.ToDegrees(-Ent.Rotation);
        }

        /// <summary>
        /// Counter-rotates the "shields" and "turbine" bones by an accumulated angle. The angle
        /// grows by 1 per call at level 1 and by 2 at higher levels, scaled by the world's SlowMo.
        /// It stops growing while the system is stunned, but the bones still take the stored
        /// offset.
        /// </summary>
        public static void ShieldSystemAnimationRotate(Entity Ent)
        {
            GameObject mObj = Ent.GameObject;
            float rate = 1f;
            if (mObj.Class.SystemLevel > 1)
                rate = 2f;

            rate *= Engine.instance.World.SlowMo;
            if (Ent.StunTime < Engine.instance.Time) mObj.AddedTurretRotation += rate;
            mObj.skeleton.FindBone("shields").Rotation = mObj.skeleton.FindBone("shields").Rotation + mObj.AddedTurretRotation;
            mObj.skeleton.FindBone("turbine").Rotation = mObj.skeleton.FindBone("turbine").Rotation - mObj.AddedTurretRotation;

            Ent.skeleton.RootBone.Rotation = MathHelper.ToDegrees(-Ent.Rotation);
        }

        #region Sentry System

        /// <summary>
        /// Turns the sentry's "top" bone toward its target with easing. While stunned, it holds the
        /// last eased angle. The target is the live character while tracking is allowed, or the
        /// last known position while open without sight. Otherwise the top eases toward whatever
        /// rotation the animation gave it this frame.
        /// </summary>
        public static void SentrySystemAnimationRotate(Entity Ent)
        {
            Ent.skeleton.RootBone.Rotation = MathHelper.ToDegrees(-Ent.Rotation);

            GameObject obj = Ent.GameObject;

            Bone top = obj.skeleton.FindBone("top");
            float topRotation = top.Rotation;

            if (Ent.StunTime > Engine.instance.Time)
            {
                top.Rotation = obj.SentryCurrentRotation;
                return;
            }

            if (obj.SentryTrackingAllowed && obj.FindCharacter != null)
            {
                Vector2 dir = obj.FindCharacter.Position - SpineFunc.GetBonePosition(Ent, "iris");
                // The direction is rotated by the negative body rotation into the sentry's local
                // frame. This keeps the bone angle correct on a system that is itself rotated, for
                // example after a shuffle.
                dir = ProjectMercury.Util.RotateZ(dir, -Ent.Rotation);
                topRotation = MathHelper.ToDegrees(-(float)Math.Atan2(dir.Y, dir.X));
            }
            else if (obj.SentryIsOpen && obj.SentryCanSee == false)
            {
                Vector2 dir = obj.SentryLastTargetPos - SpineFunc.GetBonePosition(Ent, "iris");
                dir = ProjectMercury.Util.RotateZ(dir, -Ent.Rotation);
                topRotation = MathHelper.ToDegrees(-(float)Math.Atan2(dir.Y, dir.X));
            }

            // The blend starts from the value stored last frame rather than the animation-posed
            // bone. That value is then stored again, so the easing builds up across frames with
            // factor 0.05.
            top.Rotation = MathHelper.ToDegrees(MiscFunc.LerpAngle(MathHelper.ToRadians(obj.SentryCurrentRotation), MathHelper.ToRadians(topRotation), 0.05f));
            obj.SentryCurrentRotation = top.Rotation;
        }

        #endregion

        #region Alarm System

        /// <summary>
        /// Sets the eyeball bone from AlarmCurrentRotation, which AlarmSystemAI advances while the
        /// alarm may rotate. The stored value is in radians and is negated for the bone, in the
        /// same way as the root.
        /// </summary>
        public static void AlarmSystemAnimationRotate(Entity Ent)
        {
            Bone eye = Ent.skeleton.FindBone("eyeball");
            Ent.skeleton.RootBone.Rotation = MathHelper.ToDegrees(-Ent.Rotation);
            eye.Rotation = MathHelper.ToDegrees(-Ent.GameObject.AlarmCurrentRotation);
        }

        #endregion

        #region System Health stuff

        /// <summary>
        /// A system with children is alive while any child has health above zero, and its own
        /// Health is then ignored. A null or empty Children list falls back to the system's own
        /// Health.
        /// </summary>
        public static bool SystemHasHealth(GameObject system)
        {
            if (system.Children != null && system.Children.Count > 0)
            {
                foreach (GameObject child in system.Children)
                {
                    if (child.Health > 0)
                        return true;
                }
                return false;
            }
            else
            {
                return (system.Health > 0);
            }
        }

        /// <summary>
        /// With children, the health shown is the sum of the children's current health over the sum
        /// of their class maximums. For example, children at 30/50 and 0/50 give 30 out of 100.
        /// </summary>
        public static string GetSystemHealthPercent(GameObject system)
        {
            if (system.Children != null && system.Children.Count > 0)
            {
                float currentHealth = 0;
                float maxHealth = 0;
                foreach (GameObject child in system.Children)
                {
                    currentHealth += child.Health;
                    maxHealth += child.Class.Health;
                }
                return MiscFunc.ConvertToPercentageText(currentHealth, maxHealth);
            }
            else
            {
                return MiscFunc.ConvertToPercentageText(system.Health, system.Class.Health);
            }
        }

        #endregion

        #region System Offscreen Update
        
        /// <summary>
        /// Resyncs attached objects after a shuffle, then handles destruction once the system has
        /// no health and is not under repair. It works even while the system is offscreen.
        /// </summary>
        public static void SystemOffscreenUpdate(Entity Ent)
        {
            GameObject obj = Ent.GameObject;

            if (obj.Shuffled)
            {
                // Clearing Shuffled here is what lets ShuffleSystems move this system again in a
                // later shuffle, because that loop only chooses systems whose Shuffled flag is
                // false.
                obj.Shuffled = false;
                if (obj.FactorySpawnProp != null)
                {
                    obj.FactorySpawnProp.Body.Position = SpineFunc.GetBonePosition(obj, "enemy");
                    obj.FactorySpawnProp.Body.Rotation = SpineFunc.GetBoneRotation(obj, "root");
                }
                if (obj.AlarmedByEffects != null)
                {
                    obj.AlarmedByEffects.Position = obj.Position;
                }
                if (obj.Children != null)
                {
                    foreach (var child in obj.Children)
                    {
                        if (child.Body != null)
                            child.Body.Position = obj.Position;

                        child.Position = obj.Position;
                    }
                }

                SpineFunc.AnimationUpdate(Ent);
            }
            // A system listed in BrokenSystems is never destroyed here, even with zero health.
            bool repairing = Nemesis.instance.BrokenSystems.Contains(obj);
            bool hasHealth = SystemsFunc.SystemHasHealth(obj);
            float spTime = (float)Engine.instance.Time;
            if (!repairing && !hasHealth)
            {
                bool destructSystem = true;
                // Check if this system has a death animation
                if (obj.Class.DeathAnimation != null && obj.Class.DeathAnimation != "")
                {
                    // A DeathAnimFinishTime of 0 means the death animation has not started. The
                    // finish time is the current time plus the length of the class's
                    // DeathAnimation. Destruction waits until a later update finds that this time
                    // has passed.
                    if (obj.DeathAnimFinishTime == 0)
                    {
                        Animation at = obj.skeleton.Data.FindAnimation(obj.Class.DeathAnimation);
                        float endTime = spTime + at.Duration;

                        obj.DeathAnimFinishTime = endTime;
                        obj.AnimationState.SetAnimation(0, "death", false);

                        // The optional object spawned with the death animation is placed at
                        // SpawnAtBone when that is set, and at the system's position otherwise. It
                        // is removed at the same moment the animation ends, and its NextAbility
                        // comes 0.2 seconds before that.
                        if (!String.IsNullOrEmpty(obj.Class.SpawnOnDeathAnim))
                        {
                            GameObject go = new GameObject();

                            Vector2 bonePos = obj.Position;
                            if (!String.IsNullOrEmpty(obj.Class.SpawnAtBone))
                            {
                                bonePos = SpineFunc.GetBonePosition(obj, obj.Class.SpawnAtBone);
                            }
                            go.Classfile = obj.Class.SpawnOnDeathAnim;
                            go.Position = bonePos;
                            Engine.instance.AddEntity(go);
                            go.RemoveAtTime = endTime;

                            go.NextAbility = endTime - 0.2f;
                        }

                        destructSystem = false;
                    }
                    else if (obj.DeathAnimFinishTime > spTime)
                    {
                        destructSystem = false;
                    }
                }

                // The order here is: break the system, gib it, and for factories leave a vortex at
                // the "enemy" bone and remove the spawn prop. The entity is removed last, so the
                // bone position is still read from a live skeleton.
                if (destructSystem)
                {
                    Nemesis.instance.SystemBreak(obj);
                    SpineFunc.Gib(Ent);

                    if (obj.Class.Type == GameObjectType.SYSTEM_FACTORY || obj.Class.Type == GameObjectType.SYSTEM_FACTORY_ADVANCED)
                    {
                        var objVortex = new GameObject();
                        objVortex.Classfile = "Vortices\\factory_vortex";
                        objVortex.Position = SpineFunc.GetBonePosition(Ent, "enemy");
                        Engine.instance.AddEntity(objVortex);
                        if (obj.FactorySpawnProp != null)
                        {
                            Engine.instance.RemoveEntity(obj.FactorySpawnProp, true);
                            obj.FactorySpawnProp = null;
                        }
                    }

                    Engine.instance.RemoveEntity(Ent, false);
                }
            }
        }

        #endregion
        #region System Update

        /// <summary>
        /// Keeps the visual state of working systems in line with their alarm and shield state. A
        /// system in BrokenSystems gets no changes.
        /// </summary>
        public static void SystemUpdate(Entity Ent)
        {
            var obj = Ent.GameObject;
            bool isBroken = Nemesis.instance.BrokenSystems.Contains(obj);
            if (isBroken == false)
            {
                MeshEffects effects = ScreenManager.instance.ScreenEffects.MeshEffects;
                if (obj.AlarmBy != null)
                {
                    // The alarm effect object is made once, at the bone from GetEffectsBone, and
                    // then follows that bone every tick. Once AlarmBy is null the object is kept
                    // and only its mesh effects are turned off, so a later alarm turns the same
                    // effects back on.
                    if (obj.AlarmedByEffects == null)
                    {
                        obj.AlarmedByEffects = new GameObject();
                        obj.AlarmedByEffects.Classfile = "System\\alarmed_effects";
                        obj.AlarmedByEffects.Position = SpineFunc.GetBonePosition(Ent, GetEffectsBone(Ent));
                        Engine.instance.AddEntity(obj.AlarmedByEffects);
                    }
                    // Update position
                    else
                    {
                        obj.AlarmedByEffects.Position = SpineFunc.GetBonePosition(Ent, GetEffectsBone(Ent));
                    }

                    // Make sure the effect is on
                    foreach (var eff in obj.AlarmedByEffects.MeshEffects)
                    {
                        if (eff.Enabled == false)
                        {
                            effects.EnableEffect(eff);
                        }
                    }
                }
                else if (obj.AlarmedByEffects != null)
                {
                    if (obj.AlarmedByEffects.MeshEffects != null)
                    {
                        foreach (var eff in obj.AlarmedByEffects.MeshEffects)
                        {
                            if (eff.Enabled)
                                effects.DisableEffect(eff);
                        }
                    }
                }

                // A shielded system shows its shield, made while it is shielded (again after a
                // shuffle discards it) and taken away with the shield.
                if (obj.ShieldedBy != null && obj.SystemShieldedEffect == null)
                {
                    obj.SystemShieldedEffect = new GameObject();
                    obj.SystemShieldedEffect.Classfile = "System\\shield_for_systems";
                    obj.SystemShieldedEffect.Position = obj.Position;
                    Engine.instance.AddEntity(obj.SystemShieldedEffect);
                }
                else if (obj.ShieldedBy == null && obj.SystemShieldedEffect != null)
                {
                    Engine.instance.RemoveEntity(obj.SystemShieldedEffect, false);
                    obj.SystemShieldedEffect = null;
                }
            }
        }

        #endregion

        #region Core System

        /// <summary>
        /// Works out which core parts can be damaged, then handles the core's sound and whether it
        /// may fire. The protection order between children follows their bone names and is worked
        /// out again every tick, so it changes as children leave Children.
        /// </summary>
        public static void CoreSystemAI(Entity Ent)
        {
            var obj = Ent.GameObject;
            float distanceLimit = 50f;
            bool targetSearch = Ent.NextFindEnemyRayCast < Engine.instance.Time;
            OFunc.InitSearchTargets(Ent);

            bool shielded = obj.ShieldedBy != null;
            if (obj.Class.SystemLevel == 1)
            {
                // At level 1, the right-side parts stay immune while any child follows a "left"
                // bone. For example, with both a left and a right part present, the right part is
                // immune. Once no child follows a left bone, the right part is immune only while
                // the core is shielded.
                bool masterLeft = false;
                foreach (GameObject child in obj.Children)
                {
                    if (child.BoneToFollow.Data.Name.Contains("left"))
                        masterLeft = true;
                }
                foreach (GameObject child in obj.Children)
                {
                    if (child.BoneToFollow.Data.Name.Contains("right"))
                        child.ImmuneToProjectiles = (masterLeft ? true : shielded);
                    else
                        child.ImmuneToProjectiles = shielded;
                }
            }
            else if (obj.Class.SystemLevel == 2)
            {
                // At level 2, the parts form a chain. Parts on bones containing "1" are guarded
                // only by the shield. Parts on "2" stay immune while any "1" part exists, and
                // parts on "3" stay immune while any "2" part exists.
                bool masterLeftUp = false;
                bool masterLeftDown = false;
                foreach (GameObject child in obj.Children)
                {
                    if (child.BoneToFollow.Data.Name.Contains("1"))
                        masterLeftUp = true;
                    if (child.BoneToFollow.Data.Name.Contains("2"))
                        masterLeftDown = true;
                }
                foreach (GameObject child in obj.Children)
                {
                    if (child.BoneToFollow.Data.Name.Contains("1"))
                        child.ImmuneToProjectiles = shielded;
                    if (child.BoneToFollow.Data.Name.Contains("2"))
                        child.ImmuneToProjectiles = (masterLeftUp ? true : shielded);
                    if (child.BoneToFollow.Data.Name.Contains("3"))
                        child.ImmuneToProjectiles = (masterLeftDown ? true : shielded);
                }
            }
            else
            {
                // At other levels only the first child's immunity is set from the shield. Any
                // further children keep whatever immunity they already had.
                if (obj.Children.Count > 0)
                    obj.Children[0].ImmuneToProjectiles = shielded;
            }
            foreach (GameObject child in obj.Children)
            {
                Color childColor = Color.White;
                // Every kind of immunity copies the projectile immunity, and an immune part's slot
                // is tinted to 35% white so the player can see which part can be hit.
                child.ImmuneToExplosions = child.ImmuneToProjectiles;
                child.ImmuneToSlowExplosions = child.ImmuneToProjectiles;
                child.ImmuneToFluid = child.ImmuneToProjectiles;
                if (child.ImmuneToProjectiles)
                {
                    childColor *= 0.35f;
                }
                SpineFunc.SetSlotColor(obj, child.BoneToFollow.Data.Name, childColor);
            }

            if (Ent.StunTime > Engine.instance.Time)
                return;
            // When a search is due and the 5-second firing window from the last sighting has run
            // out, the core stops firing. A fresh sighting below can set firing back on in the
            // same tick.
            if (targetSearch && obj.CoreStopFiringAt <= Engine.instance.Time)
            {
                obj.CoreCanFire = false;
            }
            string cueName = "FX_M_Core_IdleLoop";
            if (Ent.LastHit > Engine.instance.Time - 3d)
                cueName = "FX_M_Core_FreakOutLoop";
            // The loop cue switches to the freak-out sound for 3 seconds after a hit. A new cue is
            // fetched only when the wanted name differs from the cue now playing. On other ticks
            // the existing cue is only repositioned.
            if (obj.Sound == null || obj.Sound.Name != cueName)
            {
                if (obj.Sound != null)
                    obj.Sound.Stop(AudioStopOptions.Immediate);
                obj.Sound = ScreenManager.instance.SoundBank.GetCue(cueName);
                obj.Sound.Apply3D(Engine.instance.listener, obj.Emitter);
                obj.Sound.Play();
            }
            else
            {
                obj.Sound.Apply3D(Engine.instance.listener, obj.Emitter);
            }
            if (targetSearch)
            {
                // Invisible characters are skipped. A raycast result of Vector2.Zero counts as a
                // clear line of sight. A target within 50 units that can be seen lets the core
                // fire until 5 seconds from now. The next search is set 0.5 seconds ahead only
                // when a visible-or-not target was checked.
                foreach (SearchTarget searchTarget in Ent.SearchTargets)
                {
                    if (ItemsFunc.HasPowerup(searchTarget.Character, PowerupEffectType.Invisible))
                        continue;
                    bool inRange = Vector2.Distance(obj.Position, searchTarget.Character.Position) < distanceLimit;
                    bool canSee = false;
                    searchTarget.FocusRay = Engine.instance.Raycast(obj.Position, searchTarget.Character.Position, obj.Body, searchTarget.Character.Body);
                    obj.NextFindEnemyRayCast = Engine.instance.Time + 0.5;
                    if (searchTarget.FocusRay == Vector2.Zero)
                        canSee = true;
                    if (inRange)
                    {
                        if (canSee)
                        {
                            obj.CoreCanFire = true;
                            obj.CoreStopFiringAt = ((float)Engine.instance.Time) + 5f;
                        }
                    }
                }
            }
        }

        #endregion
        #region Core System Heart

        /// <summary>
        /// Steps through BoneTargets in order and exposes one part at a time. If no child still
        /// follows the current target bone, or no target is set yet (index -1, which gives a null
        /// name), the index moves on and only the child on the new target bone becomes damageable
        /// and fully lit. Others become immune and are drawn at 35%. Once the last index is
        /// reached, it stops advancing.
        /// </summary>
        public static void CoreHeartAI(Entity ent)
        {
            var obj = ent.GameObject;
            bool isDestroyed = false;
            string curTarget = obj.BoneTargetIndex == -1 ? null : obj.BoneTargets[obj.BoneTargetIndex];
            foreach (GameObject go in obj.Children)
            {
                if (go.BoneToFollow.Data.Name == curTarget)
                {
                    isDestroyed = true;
                    break;
                }
            }
            // For example, with three target bones and index -1, the first call moves to index 0.
            // When the child on bone 0 leaves Children, the next call moves to index 1.
            if (!isDestroyed && obj.BoneTargetIndex < obj.BoneTargets.Length - 1)
            {
                obj.BoneTargetIndex++;
                curTarget = obj.BoneTargets[obj.BoneTargetIndex];
                foreach (GameObject go in obj.Children)
                {
                    bool nextShield = go.BoneToFollow.Data.Name == curTarget;
                    Color col = nextShield ? Color.White : Color.White * 0.35f;
                    go.ImmuneToExplosions = !nextShield;
                    go.ImmuneToFluid = !nextShield;
                    go.ImmuneToProjectiles = !nextShield;
                    go.ImmuneToSlowExplosions = !nextShield;
                    SpineFunc.SetSlotColor(obj, go.BoneToFollow.Data.Name, col);
                }
            }
        }

        /// <summary>
        /// The heart's only skeleton work is aligning the root bone with the body rotation.
        /// </summary>
        public static void CoreHeartAnimationRotate(Entity ent)
        {
            ent.skeleton.RootBone.Rotation = MathHelper.ToDegrees(-ent.Rotation);
        }

        #endregion
        #region Core System Choir

        /// <summary>
        /// Uses the same one-part-at-a-time progression through BoneTargets as CoreHeartAI, applied
        /// to choir cores.
        /// </summary>
        public static void CoreChoirAI(Entity ent)
        {
            var obj = ent.GameObject;
            bool isDestroyed = false;
            string curTarget = obj.BoneTargetIndex == -1 ? null : obj.BoneTargets[obj.BoneTargetIndex];
            foreach (GameObject go in obj.Children)
            {
                if (go.BoneToFollow.Data.Name == curTarget)
                {
                    isDestroyed = true;
                    break;
                }
            }
            if (!isDestroyed && obj.BoneTargetIndex < obj.BoneTargets.Length-1)
            {
                obj.BoneTargetIndex++;
                curTarget = obj.BoneTargets[obj.BoneTargetIndex];
                foreach (GameObject go in obj.Children)
                {
                    bool nextShield = go.BoneToFollow.Data.Name == curTarget;
                    Color col = nextShield ? Color.White : Color.White * 0.35f;
                    go.ImmuneToExplosions = !nextShield;
                    go.ImmuneToFluid = !nextShield;
                    go.ImmuneToProjectiles = !nextShield;
                    go.ImmuneToSlowExplosions = !nextShield;
                    SpineFunc.SetSlotColor(obj, go.BoneToFollow.Data.Name, col);
                }
            }
        }

        public static void CoreChoirAnimationRotate(Entity ent)
        {
            ent.skeleton.RootBone.Rotation = MathHelper.ToDegrees(-ent.Rotation);
        }

        #endregion

        #region Alarm System

        /// <summary>
        /// Runs the alarm: searching for players, opening and closing, sweeping its eye, and firing
        /// detection lasers that alarm on any player they touch. It creates one aiming beam per
        /// system level the first time it runs.
        /// </summary>
        public static void AlarmSystemAI(Entity Ent)
        {
            GameObject obj = Ent.GameObject;
            float distanceLimit = 50f;
            bool targetSearch = Ent.NextFindEnemyRayCast < Engine.instance.Time;
            OFunc.InitSearchTargets(Ent);

            int i;

            if (Ent.AimingBeams == null)
            {
                Ent.AimingBeams = new List<GameObject>();
                for (i = 0; i < obj.Class.SystemLevel; i++)
                {
                    obj.AimingBeams.Add(WeaponsFunc.CreateBeam(obj.Class.AimingBeamClassfile, obj.Position, obj.Position));
                }
            }

            if (Ent.StunTime > Engine.instance.Time)
                return;

            // Each due search first clears AlarmCanSee, so sight must be confirmed again every 0.5
            // seconds. An invisible player is ignored, and a visible player within 50 units sets
            // both sight and rotation.
            if (targetSearch)
            {
                obj.AlarmCanSee = false;
                foreach (SearchTarget searchTarget in Ent.SearchTargets)
                {
                    if (ItemsFunc.HasPowerup(searchTarget.Character, PowerupEffectType.Invisible))
                        continue;
                    bool inRange = Vector2.Distance(obj.Position, searchTarget.Character.Position) < distanceLimit;
                    bool canSee = false;
                    searchTarget.FocusRay = Engine.instance.Raycast(obj.Position, searchTarget.Character.Position, obj.Body, searchTarget.Character.Body);
                    obj.NextFindEnemyRayCast = Engine.instance.Time + 0.5;
                    if (searchTarget.FocusRay == Vector2.Zero)
                        canSee = true;
                    if (inRange)
                    {
                        if (canSee)
                        {
                            obj.AlarmCanSee = true;
                            obj.AlarmCanRotate = true;
                        }
                    }
                }
            }
            // Once open, and once track 1 holds nothing, the first child loses all its immunities.
            // The ImmuneToProjectiles check stops this from being reapplied every tick.
            if (obj.AlarmIsOpen && obj.AnimationState.GetCurrent(1) == null)
            {
                if (obj.Children != null && obj.Children.Count > 0)
                {
                    if (obj.Children[0].ImmuneToProjectiles)
                    {
                        var system_child = obj.Children[0];
                        system_child.ImmuneToExplosions = false;
                        system_child.ImmuneToFluid = false;
                        system_child.ImmuneToProjectiles = false;
                        system_child.ImmuneToSlowExplosions = false;
                    }
                }
            }
            // Opening plays the open clip on track 1. Above level 1 it also queues a looping
            // "open_track". It then holds the alarm open for AlarmSweepDuration seconds.
            if (obj.AlarmCanRotate && !obj.AlarmIsOpen)
            {
                if (obj.AlarmIsOpen == false)
                    Engine.instance.PlaySound("FX_M_AlarmSystem_Open", obj);
                obj.AnimationState.SetAnimation(1, "open", false);
                if (obj.Class.SystemLevel > 1)
                    obj.AnimationState.AddAnimation(1, "open_track", true, 0f);
                obj.AlarmPreventCloseUntil = ((float)Engine.instance.Time) + obj.Class.AlarmSweepDuration;
                obj.AlarmIsOpen = true;
            }
            else if (obj.AlarmPreventCloseUntil < Engine.instance.Time && !obj.AlarmCanSee)
            {
                if (obj.AlarmIsOpen)
                {
                    Engine.instance.PlaySound("FX_M_AlarmSystem_Close", obj);
                    obj.AnimationState.ClearTrack(1);
                    obj.AnimationState.SetAnimation(1, "close", false);
                }
                obj.AlarmIsOpen = false;
                obj.AlarmCanRotate = false;
            }
            // Remain open because we see someone!
            else if (obj.AlarmCanSee)
            {
                // Each sighting pushes the hold forward, so the alarm stays open for a full sweep
                // after it last saw someone.
                obj.AlarmPreventCloseUntil = ((float)Engine.instance.Time) + obj.Class.AlarmSweepDuration;
            }
            if (obj.AlarmCanRotate)
            {
                // The sweep angle grows by AlarmRotateSpeed per tick, scaled by SlowMo, and
                // AlarmSystemAnimationRotate applies it to the eyeball bone. The rotate loop sound
                // fades in or out with EaseCue depending on whether the eye turns.
                obj.AlarmCurrentRotation += obj.Class.AlarmRotateSpeed * Engine.instance.World.SlowMo;
                MiscFunc.EaseCue(obj, "FX_M_AlarmSystem_RotateLoop", ref obj.Sound2, 0.1f, false);
            }
            else
            {
                MiscFunc.EaseCue(obj, "FX_M_AlarmSystem_RotateLoop", ref obj.Sound2, -0.1f, false);
            }

            if (obj.AlarmCanFire)
            {
                MiscFunc.EaseCue(obj, "FX_M_Alarm_Loop", ref obj.Sound3, 0.1f, false);
                // The lasers grow by 0.1 per tick up to a length of 60. When firing ends they
                // shrink by 1 per tick down to 1, so they extend slowly and retract fast.
                if (obj.LaserLength < 60)
                    obj.LaserLength += 0.1f;
                // iireal counts muzzles from 1. Only the first SystemLevel muzzles are used,
                // matching the number of aiming beams made at setup, and iireal - 1 indexes those
                // beams.
                int iireal = 0;
                foreach (string muzzleName in obj.AlarmMuzzleNames)
                {
                    iireal++;
                    if (iireal <= obj.Class.SystemLevel)
                    {

                        // Update hit entity
                        float rot = SpineFunc.GetBoneRotation(Ent, muzzleName);
                        Vector2 pos = SpineFunc.GetBonePosition(Ent, muzzleName);
                        Vector2 endPos = pos + new Vector2((float)Math.Cos(rot), (float)Math.Sin(rot)) * obj.LaserLength;
                        Vector2 newEndPos = endPos;
                        var alarmBody = obj.Children[0].Body;
                        // The ray skips the first child's body so the alarm does not block its own
                        // laser. newEndPos comes back as the first obstruction. For example, with
                        // a length of 20 and a wall at 12, the beam is drawn 12 units wide.
                        List<Entity> hitEntities = WeaponsFunc.CollectRaycastTargets(pos, endPos, true, out newEndPos, null, new Body[] { alarmBody });

                        foreach (var itEnt in hitEntities)
                        {
                            // Each player the laser touches loses invisibility and raises an alarm
                            // at their position, with 5 passed as the alarm's duration argument.
                            if (itEnt.Type == EntityType.CHARACTER && itEnt.Character.Player)
                            {
                                if (ItemsFunc.HasPowerup(itEnt.Character, PowerupEffectType.Invisible))
                                    ItemsFunc.RemovePowerup(itEnt.Character, PowerupEffectType.Invisible);
                                OFunc.ObjectAlarm(obj, itEnt.Position, 5d);
                            }
                        }

                        float hitWidth = Vector2.Distance(pos, newEndPos);

                        // Update laser
                        GameObject laser = Ent.AimingBeams[iireal - 1];
                        laser.Position = pos;
                        laser.Rotation = rot;
                        laser.Width = hitWidth;
                        foreach (var eff in laser.MeshEffects)
                        {
                            if (eff.Enabled == false)
                            {
                                ScreenManager.instance.ScreenEffects.MeshEffects.EnableEffect(eff);
                            }
                            eff.Height = hitWidth;
                        }
                    }
                }
                // While firing, each extra light grows by 50 per tick up to MaxRadius. For
                // example, 180 with a maximum of 200 becomes 200. When not firing, each shrinks by
                // 50 per tick down to MinRadius.
                foreach (GameObject go in obj.ExtraLightObjects)
                {
                    Light li = go.Light;
                    if (li.Radius < li.MaxRadius)
                    {
                        li.Radius = Math.Min(li.Radius + 50, li.MaxRadius);
                    }
                }
            }
            else
            {
                MiscFunc.EaseCue(obj, "FX_M_Alarm_Loop", ref obj.Sound3, -0.1f, false);
                if (obj.LaserLength > 1)
                    obj.LaserLength--;
                foreach (GameObject go in Ent.AimingBeams)
                {
                    foreach (var eff in go.MeshEffects)
                    {
                        if (eff.Enabled)
                        {
                            ScreenManager.instance.ScreenEffects.MeshEffects.DisableEffect(eff);
                        }
                    }
                }

                foreach (GameObject go in obj.ExtraLightObjects)
                {
                    Light li = go.Light;
                    if (li.Radius > li.MinRadius)
                    {
                        li.Radius = Math.Max(li.Radius - 50, li.MinRadius);
                    }
                }
            }
        }

        #endregion

        #region Sentry System

        /// <summary>
        /// The sentry rig's keyed events: "tracking" ends the wake-up (the top follows the target
        /// and the first charge comes 2 seconds later), "fire" ends the charge and fires for the
        /// event's Float seconds.
        /// </summary>
        public static void SentrySystemAnimationEvent(GameObject obj, Event e)
        {
            // The Float value on the "fire" event sets how long the firing phase lasts. The
            // following charge is scheduled in SentrySystemAI once firing stops.
            if (e.Name == "tracking")
            {
                obj.SentryTrackingAllowed = true;
                obj.SentryStartChargingAt = (float)Engine.instance.Time + 2;
            }
            else if (e.Name == "fire")
            {
                obj.SentryIsCharging = false;
                obj.SentryIsFiring = true;
                obj.SentryStopFiringAt = (float)Engine.instance.Time + e.Float;
            }
        }

        /// <summary>
        /// Drives the sentry's cycle. Sighting wakes it and plays "activation". The "tracking"
        /// event allows aiming and schedules a charge 2 seconds later. The charge plays
        /// "open_fire_close", and its "fire" event starts firing. When firing ends, the next charge
        /// is scheduled 2 seconds later. After 5 seconds without sight while idle, the sentry
        /// deactivates. It does nothing while offscreen.
        /// </summary>
        public static void SentrySystemAI(Entity Ent)
        {
            if (Ent.OffScreen)
                return;
            GameObject obj = Ent.GameObject;
            float distanceLimit = 100f;
            bool targetSearch = Ent.NextFindEnemyRayCast < Engine.instance.Time;
            float muzzleRotation = SpineFunc.GetBoneRotation(Ent, "muzzle");
            // forward points along the muzzle bone, and right is forward turned a quarter turn.
            // These set the beam direction and the side offset for twin beams.
            Vector2 forward = new Vector2((float)Math.Cos(muzzleRotation), (float)Math.Sin(muzzleRotation));
            Vector2 right = new Vector2(-forward.Y, forward.X);

            OFunc.InitSearchTargets(Ent);

            if (Ent.StunTime > Engine.instance.Time)
                return;

            // Search for target
            if (targetSearch)
            {
                // Each search clears the target first. It then takes the first visible,
                // non-invisible character within 100 units, with the ray cast from the first
                // child's position. The break means later characters are not checked once one
                // qualifies.
                obj.FindCharacter = null;
                obj.SentryCanSee = false;
                foreach (SearchTarget searchTarget in Ent.SearchTargets)
                {
                    if (ItemsFunc.HasPowerup(searchTarget.Character, PowerupEffectType.Invisible))
                        continue;
                    bool inRange = Vector2.Distance(obj.Position, searchTarget.Character.Position) < distanceLimit;
                    bool canSee = false;
                    searchTarget.FocusRay = Engine.instance.Raycast(obj.Children[0].Position, searchTarget.Character.Position, obj.Body, searchTarget.Character.Body);
                    obj.NextFindEnemyRayCast = Engine.instance.Time + 0.5;
                    if (searchTarget.FocusRay == Vector2.Zero)
                        canSee = true;
                    if (inRange)
                    {
                        if (canSee)
                        {
                            obj.FindCharacter = searchTarget.Character;
                            obj.SentryCanSee = true;
                            break;
                        }
                    }
                }
            }
            if (obj.SentryCanSee)
            {
                // The last known position is refreshed only while the target is seen. After sight
                // is lost, SentrySystemAnimationRotate keeps the top pointed there while the
                // sentry stays open.
                obj.SentryLastTargetPos = obj.FindCharacter.Position;
            }

            // Open/close system
            if (obj.SentryCanSee && !obj.SentryIsOpen)
            {
                if (obj.SentryIsOpen == false)
                    Engine.instance.PlaySound("FX_M_SentrySystem_Wake", obj);
                obj.AnimationState.SetAnimation(0, "activation", false);
                obj.AnimationState.AddAnimation(0, "idle", true, 1f);
                obj.SentryIsOpen = true;
                obj.DeactiveDelay = 0d;
            }
            else if (obj.SentryCanSee == false && obj.SentryIsOpen && obj.SentryIsFiring == false && obj.SentryIsCharging == false)
            {
                // A DeactiveDelay of 0 means no countdown is running. The first idle tick without
                // sight starts a 5-second countdown. When it passes, the sentry plays
                // "deactivation" and resets its tracking, charge and fire timers and its last
                // target position.
                if (obj.DeactiveDelay == 0)
                    obj.DeactiveDelay = Engine.instance.Time + 5;
                else if (Engine.instance.Time > obj.DeactiveDelay)
                {
                    if (obj.SentryIsOpen == true)
                        Engine.instance.PlaySound("FX_M_SentrySystem_Sleep", obj);
                    obj.AnimationState.SetAnimation(0, "deactivation", false);
                    obj.SentryIsOpen = false;
                    obj.SentryIsCharging = false;
                    obj.SentryTrackingAllowed = false;
                    obj.SentryStartChargingAt = 0;
                    obj.SentryStopFiringAt = 0;
                    obj.SentryLastTargetPos = new Vector2(1, 0);
                }
            }
            // One aiming beam is created, plus one fire beam per system level, the first time they
            // are needed. Both lists then stay in place for the rest of the system's life.
            if (Ent.AimingBeams == null)
            {
                Ent.AimingBeams = new List<GameObject>(new GameObject[] {
                        WeaponsFunc.CreateBeam(obj.Class.AimingBeamClassfile, obj.Position, obj.Position)});
            }
            if (Ent.FireBeams == null)
            {
                Ent.FireBeams = new List<GameObject>();
                int i;
                for (i = 0; i < obj.Class.SystemLevel; i++)
                {
                    obj.FireBeams.Add(WeaponsFunc.CreateBeam(obj.Class.OnFireBeamClassfile, obj.Position, obj.Position));
                }
            }
            // Start charging!
            if (obj.SentryCanSee && obj.SentryTrackingAllowed && obj.SentryIsCharging == false && obj.SentryStartChargingAt != 0 && obj.SentryStartChargingAt < Engine.instance.Time)
            {
                Engine.instance.PlaySound("FX_M_SentrySystem_Open", obj);
                obj.AnimationState.SetAnimation(0, "open_fire_close", false);
                obj.SentryStartChargingAt = 0;
                obj.SentryIsCharging = true;
                // The close sound is timed 2.85 seconds after the charge begins, and is played by
                // the check below.
                obj.SentryCloseSound = (float)Engine.instance.Time + 2.85f;
            }

            // Close sound :D
            if (obj.SentryCloseSound != 0 && obj.SentryCloseSound < Engine.instance.Time)
            {
                Engine.instance.PlaySound("FX_M_SentrySystem_Close", obj);
                obj.SentryCloseSound = 0;
            }

            // Stop firing!
            if (obj.SentryIsFiring && obj.SentryStopFiringAt < Engine.instance.Time)
            {
                obj.SentryIsFiring = false;
                obj.SentryStartChargingAt = (float)Engine.instance.Time + 2;
            }

            // Update targeting beam
            if (obj.SentryIsCharging)
            {
                // While charging, the aiming beam runs 100 units from the muzzle and is clipped to
                // the first hit. The ray ignores the sentry's own child bodies. When not charging,
                // the beam has zero width.
                Ent.AimingBeams[0].Position = SpineFunc.GetBonePosition(Ent, "muzzle");
                Ent.AimingBeams[0].Rotation = muzzleRotation;
                Vector2 endPos = Ent.AimingBeams[0].Position + forward * 100;
                List<Entity> hitEntities = WeaponsFunc.CollectRaycastTargets(Ent.AimingBeams[0].Position, endPos, true, out endPos, null, obj.ChildBodies);
                Ent.AimingBeams[0].Width = (endPos - Ent.AimingBeams[0].Position).Length();
            }
            else
            {
                Ent.AimingBeams[0].Width = 0;
            }

            // FIRE!
            if (obj.SentryIsFiring)
            {
                MiscFunc.EaseCue(obj, "FX_M_SentrySystem_Laser_Loop", ref obj.Sound2, 0.1f, false);
                int i;
                for (i = 0; i < obj.Class.SystemLevel; i++)
                {
                    Vector2 pos = SpineFunc.GetBonePosition(Ent, "muzzle");
                    GameObject beam = obj.FireBeams[i];
                    // At level 2 the two fire beams are moved 1.2 units to either side along
                    // right. For example, facing +X, right is (0,1), so beam 0 starts at muzzle +
                    // (0,1.2) and beam 1 at muzzle - (0,1.2).
                    if (obj.Class.SystemLevel == 2)
                    {
                        if (i == 0)
                            pos += right * 1.2f;
                        else
                            pos += right * -1.2f;
                    }
                    beam.Position = pos;
                    beam.Rotation = muzzleRotation;
                    Vector2 endPos = pos + forward * 100;
                    List<Entity> hitEntities = WeaponsFunc.CollectRaycastTargets(pos, endPos, true, out endPos, null, obj.ChildBodies);
                    beam.Width = (endPos - pos).Length();
                    // A hit particle is triggered where each beam is clipped, on every firing
                    // tick.
                    Particles.GameParticles["_new_hit_sentry"].Trigger(endPos);

                    foreach (var eff in beam.MeshEffects)
                    {
                        if (eff.Enabled == false)
                        {
                            ScreenManager.instance.ScreenEffects.MeshEffects.EnableEffect(eff);
                        }
                        eff.Height = beam.Width;
                    }
                }
            }
            else
            {
                MiscFunc.EaseCue(obj, "FX_M_SentrySystem_Laser_Loop", ref obj.Sound2, -0.1f, false);
                foreach (GameObject beam in obj.FireBeams)
                {
                    beam.Width = 0;
                    foreach (var eff in beam.MeshEffects)
                    {
                        if (eff.Enabled == true)
                        {
                            ScreenManager.instance.ScreenEffects.MeshEffects.DisableEffect(eff);
                        }
                    }
                }
            }
            // While charging, the weapon is marked as charging. While firing, the focus is set 50
            // units along the muzzle and the weapon in WEAPON_1 is fired every tick.
            if (obj.SentryIsCharging)
            {
                obj.Inventory.Items[InventorySlot.WEAPON_1].IsWeaponCharging = true;
            }
            else if (obj.SentryIsFiring)
            {
                obj.Focus = SpineFunc.GetBonePosition(obj, "muzzle") + forward * 50;
                WeaponsFunc.Fire(obj, obj.Inventory.Items[InventorySlot.WEAPON_1]);
            }

            if (obj.SentryIsCharging)
            {
                MiscFunc.EaseCue(obj, "FX_M_SentrySystem_Laser_BuildUp", ref obj.Sound4, 0.1f, false);
            }
            else
            {
                MiscFunc.EaseCue(obj, "FX_M_SentrySystem_Laser_BuildUp", ref obj.Sound4, -0.1f, false);
            }

            // Sounds
            float focusDistance = Vector2.Distance(obj.Focus, obj.FindCharacterLastPosition);
            // The rotate loop fades in at 0.05 per tick while the tracked character moves faster
            // than 10. Otherwise it fades out at the slower rate of 0.01. The early return skips
            // only that fade-out.
            if (obj.FindCharacter != null)
            {
                if (obj.FindCharacter.Body.LinearVelocity.Length() > 10)
                {
                    MiscFunc.EaseCue(obj, "FX_M_SentrySystem_RotateLoop", ref obj.Sound3, 0.05f, false);
                    return;
                }
            }
            MiscFunc.EaseCue(obj, "FX_M_SentrySystem_RotateLoop", ref obj.Sound3, -0.01f, false);
        }

        #endregion

        #region Factory System

        /// <summary>
        /// Spawns enemies on a timer, even while offscreen, capped by how many of the next
        /// character type already exist. Nothing happens until the loadout is paid, while stunned,
        /// or without a ship. A factory with no spawn options only logs a message.
        /// </summary>
        public static void FactorySystemAIOffscreen(Entity Ent)
        {
            GameObject Object = Ent.GameObject;
            if (Engine.instance.LoadoutPaid == false)
                return;

            if (Ent.StunTime > Engine.instance.Time)
                return;

            if (Nemesis.instance.Ship == null)
                return;

            if (Object.FactorySpawnOptions.Count == 0)
            {
                Engine.instance.AddDevConsoleText("No spawn options for factory");
                return;
            }
            // Set abilities
            if (Object.NextSystemAbility == 0)
            {
                // A NextSystemAbility of 0 means no timer has been set. Each interval is the class
                // base plus a random amount from 0 to NextSystemAbilityRandom, seeded by the
                // current time plus the entity ID.
                Object.NextSystemAbility = Engine.instance.Time + Object.Class.NextSystemAbility + MiscFunc.RandomBetween((int)Engine.instance.Time + (int)Ent.ID, 0, Object.Class.NextSystemAbilityRandom);
            }
            if (Object.NextSystemAbility < Engine.instance.Time)
            {
                Object.NextSystemAbility = Engine.instance.Time + Object.Class.NextSystemAbility + MiscFunc.RandomBetween((int)Engine.instance.Time + (int)Ent.ID, 0, Object.Class.NextSystemAbilityRandom);
                Vector2 finalPosition = Vector2.Zero;

                // Find max concurrent
                float maxConcurrent = 0;
                // The cap is the sum of Amount × SpawnMultiply over usable ship spawn types with
                // the same classfile, times 1.5, times the enemy ship's FactoryMaxMultiply. For
                // example, amounts 2 and 3 with multipliers of 1 give 5 × 1.5 = 7.5. With 7 alive
                // the factory still spawns, and with 8 it does not.
                foreach (var spawnOption in Nemesis.instance.ShipClass.SpawnTypes)
                {
                    if (spawnOption.CanUseSpawnType() && spawnOption.Classfile == Object.FactoryNextSpawnCharacter.Classfile)
                    {
                        maxConcurrent += spawnOption.Amount * Nemesis.instance.Ship.SpawnMultiply;
                    }
                }

                maxConcurrent *= 1.5f;
                maxConcurrent *= Nemesis.instance.Enemy.ShipClass.FactoryMaxMultiply;

                // Get amount of current characters
                int currentCount = 0;
                foreach (Character character in Engine.instance.CharacterList)
                {
                    if (character.Classname == Object.FactoryNextSpawnCharacter.Classfile)
                        currentCount++;
                }

                // Apply cooldown, and pick new spawn instead
                if (currentCount > maxConcurrent)
                {
                    // When over the cap, the factory picks a different type at random and skips
                    // this spawn. The timer has already moved forward, so it waits a full interval
                    // before trying again.
                    Object.FactoryNextSpawnCharacter = Object.FactorySpawnOptions[MiscFunc.mRandom.Next(0, Object.FactorySpawnOptions.Count)];
                    return;
                }

                Character character2 = Nemesis.instance.SpawnSpawnType(Object.FactoryNextSpawnCharacter, (int)Engine.instance.Time + (int)Ent.ID, true) as Character;
                character2.OriginFactory = Object;
                float distanceFactoryPlayer = Vector2.DistanceSquared(character2.Position, Engine.instance.Camera._currentPosition);
                // The distance to the camera is squared and compared with the squared view
                // distance, so the teleport particle shows only near the camera.
                if (distanceFactoryPlayer < Math.Pow(ScreenManager.instance.ViewDistance, 2))
                {
                    Particles.GameParticles["_new_explosion_teleport"].Trigger(character2.Position);
                }

                // After a spawn, the old spawn prop is removed and the next type is chosen. The
                // block below then builds a prop for the new type in the same tick, showing that
                // character's Spine animation at the "enemy" bone.
                if (Object.FactorySpawnProp != null)
                {
                    Engine.instance.RemoveEntity(Object.FactorySpawnProp, false);
                    Object.FactorySpawnProp = null;
                }

                Object.FactoryNextSpawnCharacter = Object.FactorySpawnOptions[MiscFunc.mRandom.Next(0, Object.FactorySpawnOptions.Count)];

                if (!Object.OffScreen)
                    Particles.GameParticles["_new_explosion_teleport"].Trigger(SpineFunc.GetBonePosition(Object, "enemy"));
            }

            if (Object.FactorySpawnProp == null)
            {
                if (Object.FactoryNextSpawnCharacter != null)
                {
                    Object.FactorySpawnProp = new GameObject();
                    Object.FactorySpawnProp.Classfile = "System\\factory_spawn_prop";
                    Object.FactorySpawnProp.FactorySpawnPropAnimation = Classes.CharacterClasses[Object.FactoryNextSpawnCharacter.Classfile].SpineAnimation;
                    Object.FactorySpawnProp.Position = SpineFunc.GetBonePosition(Object, "enemy");
                    Object.FactorySpawnProp.Rotation = SpineFunc.GetBoneRotation(Object, "root");
                    Engine.instance.AddEntity(Object.FactorySpawnProp);
                }
            }

            // This counts the whole seconds left until the next spawn. For example, 4.7 becomes 4.
            // HighlightDescDirty is set only when that number changes, so the description
            // refreshes about once per second instead of every tick.
            int colorDirty = (int)(Object.NextSystemAbility - Engine.instance.Time);
            if (Object.NextSystemAbilityInt != colorDirty)
            {
                Object.HighlightDescDirty = true;
                Object.NextSystemAbilityInt = colorDirty;
            }
        }

        public static void FactorySystemAI(Entity Ent)
        {
            GameObject Object = Ent.GameObject;
            if (Engine.instance.LoadoutPaid == false)
                return;

            if (Ent.StunTime > Engine.instance.Time)
                return;

            // FactoryCanFire works as a one-shot request. It is cleared at once, and one
            // projectile is fired from each muzzle along its bone direction.
            if (Object.FactoryCanFire)
            {
                Object.FactoryCanFire = false;
                foreach (string muzzle in Object.FactoryMuzzleNames)
                {
                    Vector2 pos = SpineFunc.GetBonePosition(Ent, muzzle);
                    float rot = SpineFunc.GetBoneRotation(Ent, muzzle);
                    Vector2 forward = new Vector2((float)Math.Cos(rot), (float)Math.Sin(rot));
                    WeaponsFunc.CreateProjectile(Ent, pos, "EnemyWeapons\\factory_system_p", forward);
                    Engine.instance.PlaySound("guard_fire", Ent, pos);
                }
            }
        }

        #endregion

        #region Door System

        /// <summary>
        /// The door system needs at least 15 children. Children 12, 13 and 14 are the consoles for
        /// doors 1, 2 and 3. Only the console of the outermost locked door can be used: door 3
        /// first, then 2, then 1. Once all are open, every console is disabled and child 0 loses
        /// its explosion and projectile immunity.
        /// </summary>
        public static void DoorSystemAI(Entity Ent)
        {
            GameObject Object = Ent.GameObject;
            if (Object.Children.Count < 15)
                return;

            var one = Object.Children[12];
            var two = Object.Children[13];
            var three = Object.Children[14];

            if (Object.Door3Locked)
            {
                three.InteractDisabled = false;
                two.InteractDisabled = true;
                one.InteractDisabled = true;
            }
            else if (Object.Door2Locked)
            {
                three.InteractDisabled = true;
                two.InteractDisabled = false;
                one.InteractDisabled = true;
            }
            else if (Object.Door1Locked)
            {
                three.InteractDisabled = true;
                two.InteractDisabled = true;
                one.InteractDisabled = false;
            }
            else
            {
                one.InteractDisabled = true;
                two.InteractDisabled = true;
                three.InteractDisabled = true;
                Object.Children[0].ImmuneToExplosions = false;
                Object.Children[0].ImmuneToProjectiles = false;
            }

            if (Object.DoorSystemFailure)
            {
                // On a code failure, the first console user found is pushed along the system's
                // facing (rotation minus π/2) and hurt, but only once door 3 is already open. All
                // three doors are then relocked, and their progress is reset while their codes are
                // kept.
                Character charLock = one.InteractBy ?? two.InteractBy ?? three.InteractBy;
                float rot = Object.Rotation - (float)(Math.PI / 2);
                Vector2 forward = new Vector2((float)Math.Cos(rot), (float)Math.Sin(rot));
                if (Object.Door3Locked == false && charLock != null)
                {
                    charLock.NoAirControlTime = Engine.instance.Time + 0.75;
                    charLock.Body.ApplyForce(forward * 1000000000000f);
                    CFunc.Hurt(charLock, Object, charLock.Position, 0.25f, forward, false);
                }
                for (int i = 12; i < 15; i++)
                {
                    var door = Object.Children[i];
                    DoorSystemCloseDoor(door);
                    door.InteractionCodeProgress = 0;
                }
                Engine.instance.PlaySound("FX_M_Door_Locked", Object);
                Object.DoorSystemFailure = false;
            }
        }

        #endregion

        #region Factory Vortex

        /// <summary>
        /// Each tick, the vortex grows its force and radius by the class modifiers scaled by
        /// SlowMo. It deletes projectiles within 20% of its radius and pulls every body in its
        /// square query area toward its centre with a constant force.
        /// </summary>
        public static void FactoryVortexUpdate(Entity ent)
        {
            var World = Engine.instance.World;
            float delta = World.SlowMo;
            var Object = ent.GameObject;
            if (Object.Class.VortexForceModifier != 0f)
                Object.VortexForce += Object.Class.VortexForceModifier * delta;
            if (Object.Class.VortexRadiusModifier != 0f)
                Object.VortexRadius += Object.Class.VortexRadiusModifier * delta;

            Particles.GameParticles["_new_vortex"].Trigger(ent.Position);

            foreach (var projEnt in Engine.instance.ProjectilesList)
            {
                if (Vector2.Distance(ent.Position, projEnt.Position) < Object.VortexRadius * 0.2f)
                {
                    Engine.instance.RemoveEntity(projEnt, false);
                }
            }

            AABB aabb = new AABB(ent.Position - new Vector2(Object.VortexRadius, Object.VortexRadius), ent.Position + new Vector2(Object.VortexRadius, Object.VortexRadius));
            World.QueryAABB(delegate(Fixture fixture)
            {
                Body test = fixture.Body;
                Vector2 dist = Object.Position - test.Position;
                float distLength = dist.Length();
                // Bodies outside the radius, which still lie inside the square corner areas, are
                // skipped. A body exactly at the centre is also skipped, so Normalize is never
                // given a zero vector.
                if (distLength < Object.VortexRadius && distLength > 0)
                {
                    Vector2 norm = Vector2.Normalize(dist);
                    Vector2 force = norm * Object.VortexForce;
                    test.ApplyForce(force);
                }
                return true;
            }, ref aabb);

            // In the last half second before RemoveAtTime, and only once the loadout is paid,
            // entities within 10 units that allow warping are gathered for teleport. Each entity
            // is added once.
            if (Engine.instance.LoadoutPaid && Object.RemoveAtTime - Engine.instance.Time < 0.5)
            {
                World.QueryAABB(delegate(Fixture fixture)
                {
                    Entity foundEnt = fixture.Body.UserData as Entity;
                    if (Object.VortexTeleportEntities.Contains(foundEnt) == false)
                    {
                        Body test = fixture.Body;
                        Vector2 dist = Object.Position - test.Position;
                        float distLength = dist.Length();
                        bool canWarp = true;
                        if (distLength > 10f)
                            canWarp = false;
                        else if (foundEnt.AllowVortexWarp == false)
                            canWarp = false;
                        if (canWarp)
                        {
                            Object.VortexTeleportEntities.Add(foundEnt);
                        }
                    }
                    return true;
                }, ref aabb);
            }
            // Classes without VortexTeleportOnRemove teleport as soon as anything has been
            // gathered, instead of waiting for removal.
            if (Object.Class.VortexTeleportOnRemove == false)
            {
                if (Object.VortexTeleportEntities.Count > 0)
                    VortexTeleport(Object);
            }
        }

        public static void VortexTeleport(GameObject Object)
        {
            GameObject Loc = null;
            // The location search tries up to 100 random ROOM spawn locations and stops at the
            // first one more than 80 units from the player. If none qualifies, the 100th pick is
            // still used, so only an empty pick ends the teleport.
            for (int i = 0; i < 100; i++)
            {
                Loc = MiscFunc.RandomElement(Nemesis.instance.SpawnLocations[SpawnLocationType.ROOM], (int)Engine.instance.Time + i);
                if (Vector2.Distance(Loc.Position, Engine.instance.Player.Position) > 80)
                    break;
            }
            if (Loc == null)
            {
                Engine.instance.AddDevConsoleText("Couldn't find suitable teleport location");
                return;
            }
            Entity playerEnt = null;
            foreach (var ent in Object.VortexTeleportEntities)
            {
                if (ent.Removed)
                    continue;
                if (ent.Type == EntityType.CHARACTER && ent.Character.Player)
                {
                    playerEnt = ent;
                    continue;
                }
                // Gathered non-player entities are protected from offscreen removal for 5 seconds,
                // so they survive the move to a place far from the player.
                ent.NoOffscreenRemoveUntil = (float)Engine.instance.Time + 5f;
            }
            if (playerEnt != null)
            {
                Action action = null;
                if (action == null)
                {
                    action = delegate {
                        var light = new GameObject();
                        light.Position = Loc.Position;
                        light.Classfile = "Refractions\\shockwave_2";
                        Engine.instance.AddEntity(light);
                        Engine.instance.PlaySound("FX_M_Teleport", Engine.instance.Player, Loc.Position);
                        Particles.GameParticles["_new_explosion_teleport"].Trigger(Loc.Position, Engine.instance.Player.ID);
                        TeleportEntities(Object.VortexTeleportEntities, Loc.Position);
                    };
                }
                Action act = action;
                // When the player is among the gathered entities, the player is taken off the list
                // and moved by TeleportPlayer. The callback adds the shockwave, sound and particle
                // at the destination, then moves the remaining entities there.
                Object.VortexTeleportEntities.Remove(playerEnt);
                CryptarkGame.instance_crypt.TeleportPlayer(Engine.instance.Player, Loc.Position, 0f, 20f, act);
            }
            else
            {
                // With no player among them, a warp at the spot moves them once it has grown;
                // meanwhile the vortex does not take them again.
                GameObject warp = new GameObject();
                warp.Classfile = "Spawn\\warp_spawner";
                warp.Position = Loc.Position;
                warp.WarpSpawnerScale = 0.7f;
                warp.WarpTeleportEntities = new List<Entity>(Object.VortexTeleportEntities);
                warp.WarpTeleportLocation = Loc;
                foreach (var ent in warp.WarpTeleportEntities)
                    ent.AllowVortexWarp = false;
                Engine.instance.AddEntity(warp);
                Object.VortexTeleportEntities.Clear();
            }
        }

        /// <summary>
        /// Scatters each non-removed entity within ±5 units on each axis of the position, setting
        /// both body and entity position. It then empties the list it was given. This is the
        /// vortex's own list when called from the teleport callback.
        /// </summary>
        public static void TeleportEntities(List<Entity> Entities, Vector2 Position)
        {
            foreach(Entity ent in Entities)
            {
                if (ent.Removed)
                    continue;
                Vector2 temp = Position + new Vector2(MiscFunc.RandomBetween(-5f, 5f), MiscFunc.RandomBetween(-5f, 5f));
                ent.Body.Position = temp;
                ent.Position = temp;
            }
            Entities.Clear();
        }

        #endregion

        #region Drone Repair System

        /// <summary>
        /// Every PowerupEffects[0].Duration seconds, applies the class's first powerup to every
        /// character whose class has DroneFactory set. Because the interval equals the duration,
        /// the effect is renewed about when it runs out. Nothing happens while stunned.
        /// </summary>
        public static void DroneRepairSystemAI(Entity ent)
        {
            var Object = ent.GameObject;
            float timer = (float)Engine.instance.Time;
            if (ent.StunTime > timer)
                return;
            if (Object.DroneRepairNextRegen < timer)
            {
                foreach (Character character in Engine.instance.CharacterList)
                {
                    if (character.Class.DroneFactory)
                    {
                        ItemsFunc.ApplyPowerup(character, Object.Class.PowerupEffects[0]);
                    }
                }
                Object.DroneRepairNextRegen = timer + Object.Class.PowerupEffects[0].Duration;
            }
        }

        #endregion

        #region Shuffle System

        public static void ShuffleSystemAI(Entity ent)
        {
            var Object = ent.GameObject;
            var trackEnt = Object.AnimationState.GetCurrent(1);
            if (trackEnt == null)
            {
                // Track 1 gets a random non-looping clip from Animations whenever it is empty, so
                // random clips play one after another.
                Object.AnimationState.SetAnimation(1, Object.Animations[MiscFunc.mRandom.Next(Object.Animations.Length)], false);
            }
        }

        /// <summary>
        /// Triggers a shuffle once NextShuffle has passed, if more than one working system remains.
        /// While NextShuffle is still 0, a shuffle happens only when ScreenManager's
        /// LastEnemyOption is null.
        /// </summary>
        public static void ShuffleSystemAIOffscreen(Entity ent)
        {
            var Object = ent.GameObject;
            float timer = (float)Engine.instance.Time;
            if (Object.NextShuffle > 0 || ScreenManager.instance.LastEnemyOption == null)
            {
                if (Object.NextShuffle < timer)
                {
                    if (Nemesis.instance.Systems.Count > 1)
                        ShuffleSystems(Object);
                }
            }
        }

        /// <summary>
        /// Swaps positions among all working and broken systems until each has been marked
        /// Shuffled. Each step takes the last unmarked system in the pool, pairs it with a
        /// different random system and swaps their anchor points. A partner may already be marked,
        /// so some systems move more than once. The pool needs at least two entries, or the partner
        /// loop never ends.
        /// </summary>
        public static void ShuffleSystems(GameObject shuffleSystem)
        {
            Engine.instance.AddConsoleText("Systems shuffled");
            Engine.instance.PlaySound("UI_ST_System_Notification", shuffleSystem);
            ScreenManager.instance.PlayUIVoiceSound("SecuritySystemsShuffled", true, null, 0d);
            List<GameObject> adrift = new List<GameObject>();
            bool allShuffled = false;
            float timer = (float)Engine.instance.Time;
            adrift.AddRange(Nemesis.instance.Systems);
            adrift.AddRange(Nemesis.instance.BrokenSystems);
            while (allShuffled == false)
            {
                GameObject system = null;
                foreach (GameObject sys in adrift)
                {
                    if (!sys.Shuffled)
                        system = sys;
                }
                if (system == null)
                    allShuffled = true;
                else
                {
                    GameObject otherSystem = system;
                    while (otherSystem == system)
                    {
                        otherSystem = adrift[MiscFunc.mRandom.Next(adrift.Count)];
                    }
                    // First pos
                    float a_rot;
                    Vector2 a_pos;
                    // The anchor is the system's position plus its AnimationOffset, converted to
                    // simulation units and rotated by its rotation. Removed systems use their
                    // stored Position and Rotation, and live ones use their physics body.
                    if (system.Removed)
                    {
                        a_rot = system.Rotation;
                        a_pos = system.Position + ProjectMercury.Util.RotateZ(ConvertUnits.ToSimUnits(system.Class.AnimationOffset), a_rot);
                    }
                    else
                    {
                        a_rot = system.Body.Rotation;
                        a_pos = system.Body.Position + ProjectMercury.Util.RotateZ(ConvertUnits.ToSimUnits(system.Class.AnimationOffset), a_rot);
                    }
                    // Second pos
                    float b_rot;
                    Vector2 b_pos;
                    if (otherSystem.Removed)
                    {
                        b_rot = otherSystem.Rotation;
                        b_pos = otherSystem.Position + ProjectMercury.Util.RotateZ(ConvertUnits.ToSimUnits(otherSystem.Class.AnimationOffset), b_rot);
                    }
                    else
                    {
                        b_rot = otherSystem.Body.Rotation;
                        b_pos = otherSystem.Body.Position + ProjectMercury.Util.RotateZ(ConvertUnits.ToSimUnits(otherSystem.Class.AnimationOffset), b_rot);
                    }

                    // Swap
                    if (system.Removed)
                    {
                        system.Rotation = b_rot;
                        system.Position = b_pos - ProjectMercury.Util.RotateZ(ConvertUnits.ToSimUnits(system.Class.AnimationOffset), b_rot);
                    }
                    else
                    {
                        system.Body.Rotation = b_rot;
                        system.Body.Position = b_pos - ProjectMercury.Util.RotateZ(ConvertUnits.ToSimUnits(system.Class.AnimationOffset), b_rot);
                        system.Position = system.Body.Position;
                    }
                    if (otherSystem.Removed)
                    {
                        otherSystem.Rotation = a_rot;
                        otherSystem.Position = a_pos - ProjectMercury.Util.RotateZ(ConvertUnits.ToSimUnits(otherSystem.Class.AnimationOffset), a_rot);
                    }
                    else
                    {
                        otherSystem.Body.Rotation = a_rot;
                        otherSystem.Body.Position = a_pos - ProjectMercury.Util.RotateZ(ConvertUnits.ToSimUnits(otherSystem.Class.AnimationOffset), a_rot);
                        otherSystem.Position = otherSystem.Body.Position;
                    }

                    // Dirty
                    system.Shuffled = true;
                    system.ForceBoundingBoxUpdate = true;
                    otherSystem.Shuffled = true;
                    otherSystem.ForceBoundingBoxUpdate = true;
                }
            }
            // After swapping, every live system copies its body pose into Position and Rotation,
            // gets a warp effect 15 units along its facing and a shuffle light, and moves its
            // grid-updating beams and children to its new position. Its shield effect is dropped,
            // and SystemUpdate builds it again while it is still shielded.
            foreach (GameObject system in adrift)
            {
                if (!system.Removed)
                {
                    GameObject spawn = new GameObject();
                    GameObject light = new GameObject();
                    float rot = system.Body.Rotation - (float)(Math.PI / 2);

                    system.Position = system.Body.Position;
                    system.Rotation = system.Body.Rotation;

                    spawn.Classfile = "Spawn\\warp_spawner";
                    spawn.WarpSpawnerScale = 1.5f;
                    spawn.Position = system.Body.Position + new Vector2((float)Math.Cos(rot), (float)Math.Sin(rot)) * 15;
                    Engine.instance.AddEntity(spawn);
                    light.Classfile = "Lights\\shuffle_light";
                    light.Position = system.Body.Position;
                    Engine.instance.AddEntity(light);

                    // Update any distortion effect
                    if (system.AimingBeams != null)
                    {
                        foreach (var beam in system.AimingBeams)
                        {
                            if (beam != null && beam.UpdateGrid != null)
                            {
                                beam.Position = system.Position;
                                beam.UpdateGrid(beam);
                            }
                        }
                    }
                    // Update shield visuals
                    if (system.SystemShieldedEffect != null)
                    {
                        Engine.instance.RemoveEntity(system.SystemShieldedEffect, false);
                        system.SystemShieldedEffect = null;
                    }

                    // Update any children
                    foreach (var child in system.Children)
                    {
                        child.Position = system.Position;
                        if (child.UpdateGrid != null)
                            child.UpdateGrid(child);
                    }
                }
            }
            // The next shuffle is timed from the start of this one, ShuffleRate seconds later.
            shuffleSystem.NextShuffle = timer + shuffleSystem.Class.ShuffleRate;
        }

        #endregion

        #region Hazard System

        public static void HazardSystemAI(Entity ent)
        {
            GameObject Object = ent.GameObject;
            // Child 0 is the core that becomes damageable and child 1 is the code console. Both
            // are read before any other check, so a hazard system needs at least two children.
            var one = Object.Children[0];
            var two = Object.Children[1];
            float timer = (float)Engine.instance.Time;
            if (Engine.instance.LoadoutPaid == false)
                return;

            if (ent.StunTime > Engine.instance.Time)
                return;

            // Sawblade children spin up toward SawSpinSpeed with a blend of 0.1 per tick, and wind
            // down toward 0 while stunned or after the game has ended. This runs only while the
            // system is on screen.
            if (ent.OffScreen == false)
            {
                foreach (GameObject sawblade in ent.GameObject.Children)
                {
                    if (sawblade.Class.Type == GameObjectType.SAWBLADE_CHILD)
                    {
                        if (sawblade.StunTime > timer || Engine.instance.EndedGame)
                            sawblade.Body.AngularVelocity = MathHelper.Lerp(sawblade.Body.AngularVelocity, 0f, 0.1f);
                        else
                            sawblade.Body.AngularVelocity = MathHelper.Lerp(sawblade.Body.AngularVelocity, Object.Class.SawSpinSpeed, 0.1f);
                    }
                }
            }

            if (Object.NextSystemAbility == 0)
            {
                Object.NextSystemAbility = timer + Object.Class.NextSystemAbility + MiscFunc.RandomBetween((int)timer + (int)ent.ID, 0, Object.Class.NextSystemAbilityRandom);
            }
            // When the timer fires, one mine is spawned in a room only if the number of
            // HAZARD_MINE objects is below the enemy ship's HazardSystemMineMax ×
            // HazardSystemMineMaxMultiply. Without an enemy, the method returns early, which also
            // skips the open check and the countdown refresh for that tick.
            if (Object.NextSystemAbility < timer)
            {
                Object.NextSystemAbility = timer + Object.Class.NextSystemAbility + MiscFunc.RandomBetween((int)timer + (int)ent.ID, 0, Object.Class.NextSystemAbilityRandom);
                if (Nemesis.instance.Enemy == null)
                    return;
                Vector2 finalPosition = Vector2.Zero;


                float maxConcurrent = Nemesis.instance.Enemy.ShipOption.HazardSystemMineMax * Nemesis.instance.Enemy.ShipClass.HazardSystemMineMaxMultiply;


                // Get amount of current mines
                int currentCount = 0;
                foreach (GameObject mine in Engine.instance.GameObjectsList)
                {
                    if (mine.Class.Type == GameObjectType.HAZARD_MINE)
                        currentCount++;
                }

                if (currentCount < maxConcurrent)
                {
                    SpawnType spawnItem = new SpawnType();
                    spawnItem.Amount = 1;
                    spawnItem.Classfile = "Hazards\\mine";
                    spawnItem.LocationType = SpawnLocationType.ROOM;
                    spawnItem.MinDistanceToAnotherOne = 10;
                    spawnItem.MinDistanceToSystem = 5;
                    spawnItem.Object = true;
                    GameObject mine = (Nemesis.instance.SpawnSpawnType(spawnItem, (int)timer + (int)ent.ID, false) as GameObject);
                    if (Vector2.Distance(Engine.instance.Camera.TrackingPosition, mine.Position) < Math.Pow(ScreenManager.instance.ViewDistance, 2))
                        Particles.GameParticles["_new_explosion_teleport"].Trigger(mine.Position);
                }
            }
            // Completing the console's code opens the system once: the console is disabled, track
            // 3 plays "track_open" and then loops "idle_open", the core loses all immunities, and
            // the console class's sound plays if it has one.
            if (Object.IsOpen == false)
            {
                if (two.InteractionCodeProgress == two.InteractionCodes.Length)
                {
                    two.InteractDisabled = true;
                    Object.AnimationState.SetAnimation(3, "track_open", false);
                    Object.AnimationState.AddAnimation(3, "idle_open", true, 0f);
                    Object.IsOpen = true;
                    one.ImmuneToExplosions = false;
                    one.ImmuneToProjectiles = false;
                    one.ImmuneToFluid = false;
                    one.ImmuneToSlowExplosions = false;
                    if (!String.IsNullOrEmpty(two.Class.InteractSound))
                    {
                        Engine.instance.PlaySound(two.Class.InteractSound, Object);
                    }
                }
            }

            // As in the factory, the description is marked dirty only when the whole-second
            // countdown changes.
            int colorDirty = (int)(Object.NextSystemAbility - Engine.instance.Time);
            if (Object.NextSystemAbilityInt != colorDirty)
            {
                Object.HighlightDescDirty = true;
                Object.NextSystemAbilityInt = colorDirty;
            }
        }

        #endregion

        #region Factory Advanced

        /// <summary>
        /// Places a spawn prop showing the squad class's Spine animation at the "enemy" bone if
        /// none exists. FactoryAdvancedAIOffscreen removes it after spawning a squad and does not
        /// restore it itself.
        /// </summary>
        public static void FactoryAdvancedStart(Entity ent)
        {
            var Object = ent.GameObject;
            if (Object.FactorySpawnProp == null)
            {
                Object.FactorySpawnProp = new GameObject();
                Object.FactorySpawnProp.Classfile = "System\\factory_spawn_prop";
                Object.FactorySpawnProp.FactorySpawnPropAnimation = Classes.CharacterClasses[Object.Class.SquadClass].SpineAnimation;
                Object.FactorySpawnProp.Position = SpineFunc.GetBonePosition(Object, "enemy");
                Object.FactorySpawnProp.Rotation = SpineFunc.GetBoneRotation(Object, "root");
                Engine.instance.AddEntity(Object.FactorySpawnProp);
            }
        }

        /// <summary>
        /// On each timer tick it spawns a whole squad, but only when no living character has the
        /// squad class. So a new squad comes only after the previous one has been wiped out.
        /// </summary>
        public static void FactoryAdvancedAIOffscreen(Entity ent)
        {
            GameObject Object = ent.GameObject;
            float timer = (float)Engine.instance.Time;
            int squadCount = Object.Class.SquadCount;
            string squadClass = Object.Class.SquadClass;
            if (Engine.instance.LoadoutPaid == false)
                return;

            if (ent.StunTime > Engine.instance.Time)
                return;

            // Set abilities
            if (Object.NextSystemAbility == 0)
            {
                Object.NextSystemAbility = timer + Object.Class.NextSystemAbility + MiscFunc.RandomBetween((int)timer + (int)ent.ID, 0, Object.Class.NextSystemAbilityRandom);
            }
            if (Object.NextSystemAbility < timer)
            {
                Object.NextSystemAbility = timer + Object.Class.NextSystemAbility + MiscFunc.RandomBetween((int)timer + (int)ent.ID, 0, Object.Class.NextSystemAbilityRandom);
                Vector2 finalPosition = Vector2.Zero;

                int currentCount = 0;
                int totalSquads = 0;
                foreach (Character character in Engine.instance.CharacterList)
                {
                    if (character.Class.Classfile == squadClass)
                        currentCount++;
                }
                if (currentCount == 0)
                {
                    // The squad centre is 16 units along the factory's facing (rotation minus
                    // π/2). Members sit on a ring of radius 4 at equal angles. For example, a
                    // squad of 4 gets offsets (4,0), (0,4), (-4,0) and (0,-4) from that centre.
                    float rot = Object.Rotation - (float)(Math.PI / 2);

                    float angle = ((float)Math.PI * 2) / squadCount;

                    Engine.instance.AddDevConsoleText("[Squad System] Total squads in level: " + totalSquads + ", Spawning new squad...");
                    Engine.instance.AddConsoleText("Advanced Factory Created " + Object.Class.SquadClassDisplay);
                    for (int i = 0; i < squadCount; i++)
                    {
                        Character character2 = new Character();
                        float temprot = angle * i;
                        Vector2 tempvec = new Vector2((float)Math.Cos(temprot), (float)Math.Sin(temprot));
                        Vector2 target = Object.Position +
                            new Vector2((float)Math.Cos(rot), (float)Math.Sin(rot)) * 16 +
                            tempvec * 4;
                        character2.Classname = Object.Class.SquadClass;
                        character2.Position = target;
                        Engine.instance.AddEntity(character2);
                        float distFactoryPlayer = Vector2.Distance(Engine.instance.Camera.TrackingPosition, character2.Position);
                        if (distFactoryPlayer < Math.Pow(ScreenManager.instance.ViewDistance, 2))
                            Particles.GameParticles["_new_explosion_teleport"].Trigger(character2.Position);
                    }

                    if (Object.FactorySpawnProp != null)
                    {
                        Engine.instance.RemoveEntity(Object.FactorySpawnProp, false);
                        Object.FactorySpawnProp = null;
                    }
                }
            }

            int colorDirty = (int)(Object.NextSystemAbility - Engine.instance.Time);
            if (Object.NextSystemAbilityInt != colorDirty)
            {
                Object.HighlightDescDirty = true;
                Object.NextSystemAbilityInt = colorDirty;
            }
        }

        public static void FactoryAdvancedAI(Entity ent)
        {
            GameObject Object = ent.GameObject;
            float timer = (float)Engine.instance.Time;
            if (Engine.instance.LoadoutPaid == false)
                return;

            if (ent.StunTime > Engine.instance.Time)
                return;

            if (Object.FactoryCanFire)
            {
                // Uses the same one-shot fire request as FactorySystemAI: one projectile per
                // muzzle, then the flag is cleared.
                Object.FactoryCanFire = false;
                foreach (string muzzle in Object.FactoryMuzzleNames)
                {
                    Vector2 pos = SpineFunc.GetBonePosition(ent, muzzle);
                    float rot = SpineFunc.GetBoneRotation(ent, muzzle);
                    Vector2 forward = new Vector2((float)Math.Cos(rot), (float)Math.Sin(rot));
                    WeaponsFunc.CreateProjectile(ent, pos, "EnemyWeapons\\factory_system_p", forward);
                    Engine.instance.PlaySound("guard_fire", ent, pos);
                }
            }
        }

        #endregion

        #region Drone Health

        /// <summary>
        /// Drone health system. When child 1 dies or is removed, the last child (the helmet plate)
        /// is detached and the helmet and three tube slots explode away. The system then opens and child 0 becomes damageable.
        /// </summary>
        public static void DroneHealthSystemAI(Entity ent)
        {
            GameObject Object = ent.GameObject;
            // Child 0 is the core kept immune until opening. Child 1 is the tube whose death or
            // removal starts the opening.
            var one = Object.Children[0];
            var two = Object.Children[1];
            float timer = (float)Engine.instance.Time;
            if (ent.StunTime > Engine.instance.Time)
                return;

            if (Object.IsOpen == false)
            {
                if (two.Health <= 0 || two.Removed)
                {
                    // Any missing slot or child makes this block throw. The exception is only
                    // logged, and the opening below still goes ahead, so the system opens even if
                    // some pieces could not be blown off.
                    try
                    {
                        // The dead tube has left Children, so the helmet plate is the last child.
                        var three = Object.Children[Object.Children.Count - 1];
                        Object.Children.Remove(three);
                        Engine.instance.RemoveEntity(three, false);
                        Slot slot = Object.skeleton.FindSlot("helmet");
                        Vector2 slotPos = SpineFunc.GetBonePosition(Object, slot.Bone);
                        // Each explosion is triggered with the entity ID plus a different offset
                        // (0 to 3), giving the four particle bursts distinct IDs. Disabling each
                        // slot hides that piece of the skeleton.
                        Particles.GameParticles["_new_explosion_med"].Trigger(slotPos, ent.ID);
                        slot.Disabled = true;

                        Slot slot2 = Object.skeleton.FindSlot("tube01");
                        Particles.GameParticles["_new_explosion_med"].Trigger(SpineFunc.GetBonePosition(Object, slot2.Bone), ent.ID + 1);
                        slot2.Disabled = true;

                        Slot slot3 = Object.skeleton.FindSlot("tube02");
                        Particles.GameParticles["_new_explosion_med"].Trigger(SpineFunc.GetBonePosition(Object, slot3.Bone), ent.ID + 2);
                        slot3.Disabled = true;

                        Slot slot4 = Object.skeleton.FindSlot("tube04");
                        Particles.GameParticles["_new_explosion_med"].Trigger(SpineFunc.GetBonePosition(Object, slot4.Bone), ent.ID + 3);
                        slot4.Disabled = true;
                    }
                    catch (Exception e)
                    {
                        Engine.instance.AddDevConsoleText("Armor System Error");
                        Engine.instance.AddDevConsoleText(e.ToString());
                    }

                    // IsOpen makes this happen only once. Track 0 switches to the looping open
                    // pose, and the core loses every kind of immunity.
                    Object.IsOpen = true;
                    Object.AnimationState.SetAnimation(0, "idle_open", true);
                    one.ImmuneToExplosions = false;
                    one.ImmuneToProjectiles = false;
                    one.ImmuneToFluid = false;
                    one.ImmuneToSlowExplosions = false;
                }
            }
        }

        #endregion
    }
}
