/*
 * Runs the per-frame behaviour of a healer unit that repairs damaged allies and ship systems with
 * a beam. MrFixitAI is a state machine over the Character's AIState. Every three seconds it
 * rescans for heal targets, then chooses the lowest-health-fraction target and moves it through
 * FINDENEMY and COMBAT. With nothing to heal, it patrols towards damaged systems, and it retreats
 * when an enemy gets close. It keeps its timers, target lists, beam and turret flags on the
 * Character between frames. MrFixitStart sets the starting movement loop, and MrFixitAnimation
 * switches that loop on animation track 2 while the AI drives the turret on track 1.
 */
using Microsoft.Xna.Framework;
using ProjectMercury;
using ProjectMercury.Emitters;
using ProjectMercury.Modifiers;
using Spine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Medusa
{
    public class MrFixitFunc
    {
        public static void MrFixitAI(Entity Ent)
        {
            Character Character = Ent.Character;
            float CurrentTime = (float)Engine.instance.Time;

            Nemesis Nemesis = Nemesis.instance;

            // A stunned unit skips the whole frame, so no state, beam or timer is updated until
            // the stun ends.
            if (Character.StunTime > Engine.instance.Time)
            {
                return;
            }

            // These lists are created once and reused every frame, so the scan refills them
            // instead of allocating new ones.
            if (Character.FindEntitiesInRangeResults == null)
            {
                Character.FindEntitiesInRangeResults = new List<Entity>();
            }
            if (Character.ValidMrFixitHealTargets == null)
            {
                Character.ValidMrFixitHealTargets = new List<Entity>();
            }

            // Exactly one beam is created, and later code always addresses it as FireBeams[0].
            if (Character.FireBeams == null)
            {
                Character.FireBeams = new List<GameObject>()
                {
                    WeaponsFunc.CreateBeam(Character.Class.OnFireBeamClassfile, Character.Position, Character.Position)                    
                };
            }

            OFunc.InitSearchTargets(Ent);

            Character.AIStateLast = Character.AIState;
            // This unit has no wandering behaviour, so WANDER is treated as idle.
            if (Character.AIState == AIState.WANDER)
            {
                Character.AIState = AIState.STATIONARY;
            }

            // Rescans only every 3 seconds. Between scans the candidate list can be stale, so
            // later code re-reads each target's current health.
            if (Character.NextFindEnemyRayCast < CurrentTime)
            {
                Engine.instance.FindEntitiesInRange(Character.Position, Character.Class.HealRange, Character.FindEntitiesInRangeResults);
                Character.ValidMrFixitHealTargets.Clear();
                foreach (Entity findEntity in Character.FindEntitiesInRangeResults)
                {
                    if (findEntity.LastMrFixItHealer != null && findEntity.LastMrFixItHealer != Character && findEntity.LastMrFixItHealerTime > Engine.instance.Time)
                    {
                        continue;
                    }
                    if (findEntity.Type == EntityType.CHARACTER)
                    {
                        float maxHealth = findEntity.Character.Class.Health;
                        if (findEntity.Character.Class.DroneFactory)
                        {
                            // Drone factories get extra health per drone health system. For
                            // example, class Health 100 with 2 systems and scale 0.5 gives 100 +
                            // 100*2*0.5 = 200.
                            maxHealth += findEntity.Character.Class.Health * Nemesis.DroneHealthSystems.Count * Nemesis.DroneHealthScale;
                        }
                        // Only living, damaged allies whose class has positive health qualify. The
                        // Class.Health > 0 test also keeps the later ratio from dividing by zero.
                        if (findEntity.Character.Team == Character.Team && findEntity.Character.Class.Health > 0 && findEntity.Character.Health < maxHealth && findEntity.Character.Health > 0)
                        {
                            Character.ValidMrFixitHealTargets.Add(findEntity);
                        }
                    }
                    else if (findEntity.Type == EntityType.OBJECT)
                    {
                        GameObject target = findEntity.GameObject;
                        if (target.Class.Health > 0 && target.Health > 0 && target.Health < target.Class.Health)
                        {
                            // Objects qualify only if they are damaged, still alive, and flagged
                            // as a System or a SystemHealthProxy.
                            if (target.Class.System)
                            {
                                Character.ValidMrFixitHealTargets.Add(findEntity);
                            }
                            else if (target.Class.SystemHealthProxy)
                            {
                                Character.ValidMrFixitHealTargets.Add(findEntity);
                            }
                        }
                    }
                }

                Character.NextFindEnemyRayCast = CurrentTime + 3;
            }

            // Despite its name, minDistance holds a health fraction, and the lowest fraction wins.
            float minDistance = float.MaxValue;
            Entity minTarget = null;

            // fix lowest health
            
            foreach (Entity validTarget in Character.ValidMrFixitHealTargets)
            {
                if (validTarget.Type == EntityType.CHARACTER)
                {
                    Character character = validTarget.Character;
                    // The fraction divides by MaxHealth, not the drone-boosted maximum used during
                    // scanning. For example, 30/100 = 0.3 loses to 50/200 = 0.25.
                    float distance = character.Health / character.MaxHealth;
                    if (distance < minDistance)
                    {
                        minTarget = character;
                        minDistance = distance;
                    }
                }
                else if (validTarget.Type == EntityType.OBJECT)
                {
                    GameObject target = validTarget.GameObject;
                    float distance = target.Health / target.Class.Health;
                    if (distance < minDistance)
                    {
                        minTarget = target;
                        minDistance = distance;
                    }
                }

            }

            if (minTarget != null)
            {
                Character.FindEntity = minTarget;
                Character.AIState = AIState.FINDENEMY;
            }

            if (Character.FindEntity != null)
            {
                // A dead character or destroyed object is dropped, so the movement and combat
                // blocks below never act on it.
                if (Character.FindEntity.Type == EntityType.CHARACTER && Character.FindEntity.Character.State == CharacterState.DEAD)
                {
                    Character.AIState = AIState.STATIONARY;
                    Character.FindEntity = null;
                }
                else if (Character.FindEntity.Type == EntityType.OBJECT && Character.FindEntity.GameObject.Health <= 0)                
                {
                    Character.AIState = AIState.STATIONARY;
                    Character.FindEntity = null;
                }
            }

            // Searches for damaged systems only when idle with nothing in heal range. The 3 second
            // timer advances only when a system is found, so a fruitless search repeats every
            // frame.
            if (Character.AIState == AIState.STATIONARY && Character.ValidMrFixitHealTargets.Count == 0 && Character.NextStationaryRayCast < CurrentTime && Nemesis != null)
            {
                GameObject minDamagedSystem = null;
                // Each match overwrites the last, so the final damaged system in list order is
                // chosen, not the most damaged one. Systems whose Children is null are skipped
                // entirely.
                foreach (GameObject system in Nemesis.Systems)
                {
                    if (system.Children != null)
                    {
                        if (system.Children.Count == 0)
                        {
                            if (system.Health < system.Class.Health)
                            {
                                minDamagedSystem = system;
                            }
                        }
                        else
                        {
                            // A system with children is chosen by way of its proxy children: it
                            // counts as damaged if any proxy child is below full health.
                            foreach (GameObject dependantSystem in system.Children)
                            {
                                if (dependantSystem.Class.SystemHealthProxy && dependantSystem.Health < dependantSystem.Class.Health)
                                {
                                    minDamagedSystem = system;
                                }
                            }
                        }
                    }
                }

                if (minDamagedSystem != null)
                {
                    Character.NextStationaryRayCast = CurrentTime + 3;
                    Character.AIState = AIState.PATROL;
                    Character.PatrolTarget = minDamagedSystem.Position;
                }
            }

            if (Character.AIState == AIState.PATROL)
            {
                // Within 15 units the patrol ends, but UseWaypoints still runs once more this
                // frame.
                if (Vector2.Distance(Character.Position, Character.PatrolTarget) < 15)
                {
                    Character.AIState = AIState.STATIONARY;
                }
                EnemyFunc.UseWaypoints(Character, Character.PatrolTarget);
            }

            if (Character.AIState == AIState.FINDENEMY)
            {
                // Closes in until inside MinCombatDistance, then stops moving and starts healing.
                if (Vector2.Distance(Character.Position, Character.FindEntity.Position) < Character.Class.MinCombatDistance)
                {
                    Character.AIState = AIState.COMBAT;
                }
                else
                {
                    EnemyFunc.UseWaypoints(Character, Character.FindEntity.Position);
                }
            }

            if (Character.AIState == AIState.COMBAT)
            {
                // draw beam
                Vector2 start = SpineFunc.GetBonePosition(Character, "muzzle");
                // The beam is stretched from the muzzle bone to the target. For example, diff
                // (3,4) gives Width 5 and Rotation atan2(4,3) ≈ 0.93 rad.
                Vector2 diff = Character.FindEntity.Position - start;
                Character.FireBeams[0].Width = diff.Length();
                Character.FireBeams[0].Position = start;
                Character.FireBeams[0].Rotation = (float)Math.Atan2(diff.Y, diff.X);

                // Healing happens in discrete pulses every HealDelay seconds. The beam and hit
                // particles play every frame in between.
                if (Character.NextAbility < CurrentTime)
                {
                    Character.FindEntity.LastMrFixItHealer = Character;
                    Character.FindEntity.LastMrFixItHealerTime = Engine.instance.Time + 3;
                    if (Character.FindEntity.Type == EntityType.CHARACTER)
                    {
                        float maxHealth = Character.FindEntity.Character.Class.Health;
                        if (Character.FindEntity.Character.Class.DroneFactory)
                        {
                            maxHealth += Nemesis.DroneHealthSystems.Count * Character.FindEntity.Character.Class.Health * Nemesis.DroneHealthScale;
                        }
                        // Each heal adds HealAmount but is capped at the same drone-boosted
                        // maximum used when scanning.
                        Character.FindEntity.Character.Health = Math.Min(Character.FindEntity.Character.Health + Character.Class.HealAmount, maxHealth);
                        Character.FindEntity.Character.ShowHealthAlpha = 5.0f;
                        // The Contains check keeps the healer from being listed twice in
                        // ShowHealthEntities.
                        if (!Engine.instance.ShowHealthEntities.Contains(Character))
                        {
                            Engine.instance.ShowHealthEntities.Add(Character);
                        }
                    }
                    else if (Character.FindEntity.Type == EntityType.OBJECT)
                    {
                        Character.FindEntity.GameObject.Health = Math.Min(Character.FindEntity.GameObject.Health + Character.Class.HealAmount, Character.FindEntity.GameObject.Class.Health);
                        Character.FindEntity.GameObject.ShowHealthAlpha = 5.0f;
                        if (!Engine.instance.ShowHealthEntities.Contains(Character))
                        {
                            Engine.instance.ShowHealthEntities.Add(Character);
                        }
                    }
                    Character.NextAbility = CurrentTime + Character.Class.HealDelay;

                    Particles.GameParticles["_new_explosion_fixit"].Trigger(Character.FindEntity.Position, Character.ID);
                }
                
                Particles.GameParticles["mr_fixit_hit"].Trigger(Character.FindEntity.Position);

                // Opens the turret once: it plays the open clip, then loops the open idle clip.
                // The close time is set only here, 4 seconds after opening, and is not pushed back
                // by later combat frames.
                if (!Character.IsTurretOpen)
                {
                    Character.AnimationState.SetAnimation(1, "open_track", false);
                    Character.AnimationState.AddAnimation(1, "open_idle_track", true, 0);
                    Character.CloseTurretAt = CurrentTime + 4.0f;
                    Character.IsTurretOpen = true;
                }
            }
            else
            {
                // Zero width hides the beam whenever the unit is not in COMBAT.
                Character.FireBeams[0].Width = 0;
            }


            if (Character.AIState == AIState.COMBAT)
            {
                // The laser cue plays only during COMBAT. An empty cue name is passed otherwise.
                MiscFunc.SetCue(Character, ref Character.Sound, "Combat_M_MrFixIt_Laser");
            }
            else
            {
                MiscFunc.SetCue(Character, ref Character.Sound, "");
            }

            // A CloseTurretAt of 0 means no close is pending. Resetting it to 0 stops the close
            // animation from replaying every frame.
            if (Character.CloseTurretAt != 0.0f && Character.CloseTurretAt < CurrentTime)
            {
                Character.IsTurretOpen = false;
                Character.AnimationState.SetAnimation(1, "close_track", false);
                Character.CloseTurretAt = 0.0f;
            }

            if (Character.AIState == AIState.STATIONARY || Character.AIState == AIState.PATROL)
            {
                if (Character.ValidMrFixitHealTargets.Count == 0)
                {
                    // With nothing to heal, this checks every 2 seconds for threats. The timer is
                    // set inside the loop, so an empty SearchTargets leaves it unchanged and the
                    // check repeats every frame.
                    if (Ent.NextRetreatRayCast < CurrentTime)
                    {
                        foreach (SearchTarget target in Ent.SearchTargets)
                        {
                            target.FocusRay = Engine.instance.Raycast(Character.Position, target.Character.Position, Character.Body, target.Character.Body);
                            Character.NextRetreatRayCast = Engine.instance.Time + 2;

                            // A zero ray result with the target under 70 units away starts a 5
                            // second retreat. The break stops checking the remaining targets.
                            if (target.FocusRay == Vector2.Zero && Vector2.Distance(Character.Position, target.Character.Position) < 70)
                            {
                                Character.AIRetreatTime = CurrentTime + 5;
                                break;
                            }
                        }
                    }
                }
            }

            if (Character.AIRetreatTime > CurrentTime)
            {
                // While retreating, the heal target is dropped, and this runs each frame until
                // AIRetreatTime passes.
                Character.FindEntity = null;
                Character.AIState = AIState.RETREAT;
                // AIStateLast was captured at the start of the frame, so a random waypoint is
                // picked only on the frame the retreat begins, not on every frame.
                if (Character.AIStateLast != Character.AIState)
                {
                    Character.StartPosition = MiscFunc.RandomElement<GameObject>(Engine.instance.WaypointList).Position;
                }
                EnemyFunc.UseWaypoints(Character, Character.StartPosition);
            }
            if (Character.AIState == AIState.RETREAT)
            {
                // Once the retreat time has passed, the unit returns to idle and can scan and heal
                // again.
                if (Character.AIRetreatTime < CurrentTime)
                {
                    Character.AIState = AIState.STATIONARY;
                }
            }


            // A fully healed target stops the healing, but FindEntity is kept. The next frame
            // chooses again from the candidate list, which may still hold this target until the
            // next rescan.
            if (Character.FindEntity != null)
            {
                if (Character.FindEntity.Type == EntityType.CHARACTER)
                {
                    // This full-health test starts from MaxHealth plus the drone bonus, whereas
                    // scanning and healing start from Class.Health.
                    float maxHealth = Character.FindEntity.Character.MaxHealth;
                    if (Character.FindEntity.Character.Class.DroneFactory)
                    {
                        maxHealth += Nemesis.DroneHealthSystems.Count * Character.FindEntity.Character.Class.Health * Nemesis.DroneHealthScale;
                    }
                    if (Character.FindEntity.Character.Health >= maxHealth)
                    {
                        Character.AIState = AIState.STATIONARY;
                    }
                }
                else if (Character.FindEntity.Type == EntityType.OBJECT)
                {
                    if (Character.FindEntity.GameObject.Health >= Character.FindEntity.GameObject.Class.Health)
                    {
                        Character.AIState = AIState.STATIONARY;
                    }
                }
            }                
        }

        public static void MrFixitStart(Entity Ent)
        {
            // Starts the idle movement loop on track 2. Track 1 is left free for the turret
            // animations.
            Ent.AnimationState.SetAnimation(2, "move_idle_track", true);
        }

        public static void MrFixitAnimation(Entity Ent)
        {

            Character Character = Ent.Character;

            // Rotating the velocity by the negative body rotation gives the velocity in the body's
            // own frame. Its X component is the speed along the body's axis.
            Vector2 velocity = ProjectMercury.Util.RotateZ(Character.Body.LinearVelocity, -Character.Body.Rotation);
            float targetVelocity = (float)velocity.X;
            // Flipping the sign when facing left makes positive always mean forward relative to
            // where the sprite faces.
            if (Character.FacingLeft)
                targetVelocity = -targetVelocity;

            // Speeds between -5 and 5 count as idle. This dead band keeps small drift from
            // toggling the animation.
            if (targetVelocity > 5.0f)
            {
                // SetAnimation is called only when the state changes, so the looping clip is not
                // restarted every frame.
                if (Character.AnimState != AnimState.MOVING)
                {
                    Character.AnimationState.SetAnimation(2, "move_forwards_track", true);
                    Character.AnimState = AnimState.MOVING;
                }
            }
            else if (targetVelocity < -5.0f)
            {
                if (Character.AnimState != AnimState.MOVINGBACKWARDS)
                {
                    Character.AnimationState.SetAnimation(2, "move_backwards_track", true);
                    Character.AnimState = AnimState.MOVINGBACKWARDS;
                }
            }
            else
            {
                if (Character.AnimState != AnimState.IDLE)
                {
                    Character.AnimationState.SetAnimation(2, "move_idle_track", true);
                    Character.AnimState = AnimState.IDLE;
                }
            }
        }
    }
}
