/*
 * Runs the per-tick AI for non-player characters. EnemyAI reads timers and targets on the
 * Character to pick an AIState, sets GoalPosition and Focus, and fires weapon 1 in combat.
 * EnemyMovement then turns GoalPosition into physics forces and caps the body's speed.
 * UseWaypoints links the two: it queues the character for a path search, then walks C.WaypointList
 * one waypoint at a time. GetWaypointList fills that list with a pooled A* search that reuses the
 * static scratch lists at the bottom of the class and per-waypoint closed flags, so calls must not
 * overlap. Hear lets sounds and alarms hand a target to a character.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using ProjectMercury;

namespace Medusa
{
    class EnemyFunc
    {
        /// <summary>
        /// Scratch list that GetWaypointList reuses for each of its two grid scans. It holds
        /// candidate waypoints sorted by squared distance, nearest first, and is cleared before
        /// each scan.
        /// </summary>
        static List<GameObject> ClosestWaypoints = new List<GameObject>();

        /// <summary>
        /// Decides this tick's AIState, goal and aim for one enemy. Early exits skip everything
        /// below, including the weapon edge flags at the end. The state chosen here is what
        /// EnemyMovement acts on.
        /// </summary>
        public static void EnemyAI(Entity Ent)
        {
            Character C = Ent.Character;

            if (C.StunTime > Engine.instance.Time)
            {
                return;
            }

            // Resetting to the start state, rather than just returning, means an off-screen
            // character drops any chase or retreat and resumes its default behaviour when it comes
            // back on screen.
            if (C.Class.DisableOffscreenAI && C.OffScreen)
            {
                C.AIState = C.AIState_Start;
                return;
            }

            // A shield is armed by setting DelayTillShield to a future time. Zero means unarmed,
            // so the shield comes up at most once per arming.
            if (C.CurrentShield == null && C.DelayTillShield != 0 && C.DelayTillShield < Engine.instance.Time)
            {
                Engine.instance.PlaySound("FX_Tank_Shield_Activate", C);

                ItemsFunc.Use(C, C.Inventory.Items[InventorySlot.ABILITY], false, false);
                // This line dereferences C.CurrentShield, so using the ABILITY item must have set
                // it.
                C.CurrentShield.ShieldObject.NextAbility = (float)Engine.instance.Time + 2.5f;
                
                C.DelayTillShield = 0;
            }

            // The firing flag is cleared every tick and set again only in the combat branch below.
            // The previous value is kept so the end of this method can detect press and release
            // edges.
            bool FireWeaponLast = false;
            InventoryItem WeaponOne = null;
            if (C.Inventory.Items.Count > 0)
            {
                WeaponOne = C.Inventory.Items[InventorySlot.WEAPON_1];
                FireWeaponLast = WeaponOne.WeaponIsFiring;
                WeaponOne.WeaponIsFiring = false;
            }

            OFunc.InitSearchTargets(Ent);

            // Once the search time runs out the target is forgotten, and the search branch below
            // runs again.
            if (C.FindCharacterTime < Engine.instance.Time)
            {
                C.FindCharacter = null;
            }

            if (C.AIRetreatTime > Engine.instance.Time)
            {
                C.AIState = AIState.RETREAT;
                // The retreat point is picked only on the tick the state turns into RETREAT, so it
                // stays fixed for the whole retreat. It is stored in StartPosition, which the
                // STATIONARY/WANDER return logic below also uses, so the character afterwards
                // treats the retreat point as home.
                if (C.AIStateLast != C.AIState)
                {
                    float bestDist = 0;
                    Random rand = MiscFunc.mRandom;
                    Vector2 RetreatPosition = C.RetreatFrom == Vector2.Zero ? C.Position : C.RetreatFrom;
                    // Samples 20 random waypoints and keeps the one farthest from the threat,
                    // falling back to the character's own position. This is a cheap approximation,
                    // not a full scan. Duplicates are possible.
                    for (int i = 0; i < 20; i++)
                    {
                        GameObject Goal = Engine.instance.WaypointList[rand.Next(Engine.instance.WaypointList.Count)];
                        float dist = Vector2.Distance(Goal.Position, RetreatPosition);
                        if (dist > bestDist)
                        {
                            bestDist = dist;
                            C.StartPosition = Goal.Position;
                        }
                    }
                }
                UseWaypoints(C, C.StartPosition);
            }
            else
            {


                if (C.FindCharacter == null)
                {
                    // With no target, the state resets to the start state each tick. Any target
                    // found below only takes effect on the next tick.
                    C.AIState = C.AIState_Start;
                    foreach (SearchTarget sTarget in Ent.SearchTargets)
                    {
                        Character C2 = sTarget.Character;

                        float Dist = Vector2.Distance(C.Position, C2.Position);
                        // Only targets within 50 units are checked, and at most one raycast burst
                        // every 0.5 time units. The throttle timer is advanced only when a target
                        // is inside the vision cone.
                        if (Dist < 50 && C.NextStationaryRayCast < Engine.instance.Time)
                        {
                            // A target under 10 units away is seen through the wider close-range
                            // cone; otherwise it must be inside the normal FieldOfVision cone.
                            if ((Dist < 10 && Engine.instance.InFieldOfVision(C.Position, C.FocusRotation, C2.Position, MathHelper.ToRadians(C.Class.FieldOfVisionClose))) || Engine.instance.InFieldOfVision(C.Position, C.FocusRotation, C2.Position, MathHelper.ToRadians(C.Class.FieldOfVision)))
                            {
                                // Raycast returns Vector2.Zero when nothing blocks the line, which
                                // is how clear sight is tested throughout this class. The caster's
                                // body and the player's body are excluded from the hit test.
                                C.FocusRay = Engine.instance.Raycast(C.Position, C2.Position, C.Body, Engine.instance.Player.Body);
                                C.NextStationaryRayCast = Engine.instance.Time + .5;

                                if (C.FocusRay == Vector2.Zero)
                                {
                                    C.FindCharacter = C2;
                                    C.FindCharacterLastPosition = C2.Position;
                                    C.FindCharacterTime = Engine.instance.Time + C.Class.AI_SearchTime;
                                    break;
                                }
                            }
                        }
                    }

                    // Team -1 characters also hunt team 1 characters. This second search has no
                    // distance gate of 50 and no raycast.
                    if (C.Team == -1 && C.FindCharacter == null)
                    {
                        // Query box is a square of half-width Class.MinCombatDistance centred on
                        // the character. For example, 40 gives an 80 by 80 area.
                        Medusa.Physics.Collision.AABB aabb = new Medusa.Physics.Collision.AABB(C.Position - new Vector2(C.Class.MinCombatDistance, C.Class.MinCombatDistance), C.Position + new Vector2(C.Class.MinCombatDistance, C.Class.MinCombatDistance));
                        Character closestChar = null;
                        float shortestDist = float.MaxValue;
                        // The delegate keeps the nearest team 1 character that is within 10 units
                        // or inside either vision cone. Returning true lets the query visit every
                        // fixture in the box.
                        Engine.instance.World.QueryAABB(delegate(Medusa.Physics.Dynamics.Fixture fixture)
                        {
                            Entity i = (Entity)fixture.Body.UserData;
                            if (i.Type == EntityType.CHARACTER && i.Team == 1)
                            {
                                float Dist = Vector2.Distance(C.Position, i.Position);
                                if (Dist < 10 || Engine.instance.InFieldOfVision(C.Position, C.FocusRotation, i.Position, MathHelper.ToRadians(C.Class.FieldOfVisionClose)) || Engine.instance.InFieldOfVision(C.Position, C.FocusRotation, i.Position, MathHelper.ToRadians(C.Class.FieldOfVision)))
                                {
                                    if (Dist < shortestDist)
                                    {
                                        closestChar = i.Character;
                                        shortestDist = Dist;
                                    }
                                }
                            }

                            return true;
                        }, ref aabb);
                        if (closestChar != null)
                        {
                            C.FindCharacter = closestChar;
                            C.FindCharacterLastPosition = closestChar.Position;
                            C.FindCharacterTime = Engine.instance.Time + C.Class.AI_SearchTime;
                        }
                    }
                }
                else
                {
                    // Aim eases toward the last known position by AI_AimSpeed per tick. When Focus
                    // is Vector2.Zero, it is treated as unset and snaps straight there.
                    if (C.NoAIAimingTime < Engine.instance.Time)
                    {
                        if (C.Focus == Vector2.Zero)
                        {
                            C.Focus = C.FindCharacterLastPosition;
                        }
                        else
                        {
                            C.Focus = MiscFunc.Lerp(C.Focus, C.FindCharacterLastPosition, C.Class.AI_AimSpeed);
                        }
                    }
                    // Distance is measured to the last known position, not the live one. The
                    // target only counts as in combat range where the character believes it to be.
                    float Dist = Vector2.Distance(C.Position, C.FindCharacterLastPosition);

                    bool AttackDisabled = !CanAttack(C, C.FindCharacter);

                    // Once per time unit the live target is raycast. The last known position is
                    // refreshed only on a clear line, so a hidden target is chased to where it was
                    // last seen.
                    if (C.NextFindEnemyRayCast < Engine.instance.Time)
                    {
                        C.FocusRay = Engine.instance.Raycast(C.Position, C.FindCharacter.Position, C.Body, C.FindCharacter.Body);
                        C.NextFindEnemyRayCast = Engine.instance.Time + 1;
                        if (C.FocusRay == Vector2.Zero)
                        {
                            C.FindCharacterLastPosition = C.FindCharacter.Position;
                        }
                    }

                    bool SpaceMoveSkip = false;

                    // The && binds first: the skip applies when the target is a player in space
                    // mode, or when this character is teleporting.
                    if (C.FindCharacter.CharPlayer != null && C.FindCharacter.CharPlayer.Spacemode || C.Teleporting)
                    {
                        SpaceMoveSkip = true;
                    }


                    // Tanker characters skip the whole state choice, so their AIState stays as it
                    // was while a target is held.
                    if (C.Class.Type != CharacterType.Tanker){

                    if (C.FindCharacter.State == CharacterState.DEAD || AttackDisabled)
                    {
                        C.AIState = AIState.STATIONARY;
                    }
                    else if (!C.Class.AI_DisableFindEnemy && C.AIState != AIState.RETREAT && Dist < C.MinCombatDistance && !SpaceMoveSkip && C.FocusRay == Vector2.Zero)
                    {
                        C.AIState = AIState.COMBAT;
                        
                            if (C.Inventory.Items.ContainsKey(InventorySlot.WEAPON_1) && !C.Class.Weapon1FireDisabled)
                            {
                                // Fires only when AimRotationMix is above 0.9.
                                if(C.AimRotationMix > .9f){
                                // Weapons with a positive RechargeRate charge first and fire only
                                // once CurrentWeaponCharge reaches MaxCharge. All other weapons
                                // fire every tick in combat.
                                if (WeaponOne.GameObjectClass.RechargeRate > 0)
                                {
                                    WeaponOne.IsWeaponCharging = true;

                                    if (WeaponOne.CurrentWeaponCharge >= WeaponOne.GameObjectClass.MaxCharge)
                                    {
                                        WeaponOne.WeaponIsFiring = true;
                                        WeaponsFunc.Fire(C, WeaponOne);
                                    }
                                }
                                else
                                {
                                    WeaponOne.WeaponIsFiring = true;
                                    WeaponsFunc.Fire(C, C.Inventory.Items[InventorySlot.WEAPON_1]);
                                }
                                }
                            }
                        
                        if (C.Class.Swarmer)
                        {
                            C.SwarmBehaviorEnabled = true;
                        }

                        // Staying in combat keeps extending the search timer and pins the goal on
                        // the target's live position, which EnemyMovement then closes on.
                        C.FindCharacterTime = Engine.instance.Time + C.Class.AI_SearchTime;
                        C.FindCharacterLastPosition = C.FindCharacter.Position;

                        C.GoalPosition = C.FindCharacterLastPosition;
                    }
                    else
                    {
                        if (C.Class.Swarmer)
                        {
                        C.SwarmBehaviorEnabled = false;
                    }
                        // If AI_DisableFindEnemy is set, the state set earlier is left as it is,
                        // and no path toward the last sighting is requested.
                        if (!C.Class.AI_DisableFindEnemy)
                        {
                            C.AIState = AIState.FINDENEMY;
                            UseWaypoints(C, C.FindCharacterLastPosition);
                        }
                    }

                }
                    }
            }

            if (C.AIState == AIState.PATROL)
            {
                // A new patrol target is picked on entering PATROL or when within 20 units of the
                // current one.
                bool NewTarget = false;
                if (C.AIStateLast != AIState.PATROL)
                {
                    NewTarget = true;
                }
                else if ((C.Position - C.PatrolTarget).Length() < 20)
                {
                    NewTarget = true;
                }
                if (NewTarget && Nemesis.instance.Systems.Count > 0)
                {
                    List<GameObject> ShuffledSystems = new List<GameObject>(Nemesis.instance.Systems);
                    GameObject Goal = null;
                    // Copies Nemesis.instance.Systems before shuffling so the shared list is not
                    // reordered.
                    MiscFunc.Shuffle(ShuffledSystems, MiscFunc.mRandom.Next());
                    Goal = ShuffledSystems[MiscFunc.mRandom.Next(ShuffledSystems.Count)];
                    C.PatrolTarget = Goal.Position;
                }
                UseWaypoints(C, C.PatrolTarget);
                // Patrolling characters look where they are heading.
                C.Focus = C.GoalPosition;
            }
            if (C.AIState == AIState.STATIONARY || C.AIState == AIState.WANDER)
            {
                // The allowed drift before returning home is 10 units, or 60 when the character
                // started in WANDER. The test uses the start state, not the current one.
                float Dist = 10;
                if (C.AIState_Start == AIState.WANDER)
                {
                    Dist = 60;
                }
                if (!C.Class.AI_DisableReturn && Vector2.Distance(C.Position, C.StartPosition) > Dist)
                {
                    C.AIState = AIState.RETURN;
                    UseWaypoints(C, C.StartPosition);
                    C.Focus = C.GoalPosition;
                }
                else if (C.AIState == AIState.WANDER)
                {
                    AIWanderState(C);

                    // Lerp factor 0.1 moves the aim a tenth of the remaining way each tick,
                    // smoothing turns toward the wander goal.
                    C.Focus = MiscFunc.Lerp(C.Focus, C.GoalPosition, ((float)0.1f));
                }

            }

            if (C.Class.Type == CharacterType.Gundog)
            {
                C.Focus = MiscFunc.Lerp(C.Focus, C.GoalPosition, ((float)0.1f));
            }

            if (C.Class.Type == CharacterType.Tattletale && C.AIState != AIState.COMBAT)
            {
                C.Focus = MiscFunc.Lerp(C.Focus, C.GoalPosition, ((float)0.1f));
            }

            if (WeaponOne != null)
            {
                // FiringNew is true only on the first tick of firing, and Released only on the
                // first tick after firing stops. WeaponSounds reads these edge flags.
                WeaponOne.WeaponIsFiringNew = WeaponOne.WeaponIsFiring && !FireWeaponLast;
                WeaponOne.WeaponIsReleased = FireWeaponLast && !WeaponOne.WeaponIsFiring;

                WeaponsFunc.WeaponSounds(C, WeaponOne);

            }
        }

        /// <summary>
        /// Moves a wandering character among waypoints in a star pattern: out from its start
        /// waypoint to a neighbour, then back again. The goal is a random point along each link.
        /// </summary>
        public static void AIWanderState(Character C)
        {
            if (C.WaypointStart == null)
            {
                // Finds the nearest waypoint that has at least one link. Unlinked waypoints are
                // skipped because they have no neighbour to wander to.
                float ShortestDist = float.MaxValue;
                List<GameObject> List = Engine.instance.WaypointList;
                foreach (GameObject Obj in List)
                {
                    if (Obj.WaypointIDList.Count == 0)
                    {
                        continue;
                    }
                    Vector2 Dir = Obj.Position - C.Position;
                    if (Dir.Length() < ShortestDist)
                    {
                        C.WaypointStart = Obj;
                        ShortestDist = Dir.Length();
                    }
                }
                if (C.WaypointStart != null)
                {
                    C.GoalPosition = C.WaypointStart.Position;
                }
                else
                {
                    // With no linked waypoint anywhere, the character falls back to STATIONARY.
                    Engine.instance.AddDevConsoleText("No starting waypoint for wander character " + C.ID.ToString());
                    C.AIState = AIState.STATIONARY;
                    return;
                }
            }

            // Only horizontal distance to the goal is tested. OldX stays 0 when there is no
            // current waypoint, so a first leg is chosen at once.
            float OldX = 0;
            if (C.WaypointCurrent != null)
            {
                OldX = Math.Abs(C.Position.X - C.GoalPosition.X);
            }
            if (OldX < 2.5f)
            {
                if (C.WaypointCurrent == null)
                {
                    C.WaypointCurrent = C.WaypointStart;
                }
                GameObject NewWaypoint = null;
                if (C.AIState == AIState.WANDER_CONTINUE)
                {
                    // Picks a random neighbour of the current waypoint.
                    int Rand = (int)MiscFunc.RandomBetween(0, C.WaypointCurrent.WaypointList.Count);

                    if (C.WaypointCurrent.WaypointList.Count == 0)
                    {
                        return;
                    }

                    NewWaypoint = C.WaypointCurrent.WaypointList[Rand];

                    if (NewWaypoint == C.WaypointLast)
                    {
                        // If the pick equals the previous waypoint, it is replaced by the entry at
                        // the highest index of WaypointIDList other than Rand, looked up in
                        // EntityDict.
                        for (int i = 0; i < C.WaypointCurrent.WaypointIDList.Count; i++)
                        {
                            if (Rand != i)
                            {
                                NewWaypoint = (GameObject)Engine.instance.EntityDict[C.WaypointCurrent.WaypointIDList[i]];
                            }
                        }
                    }

                }
                else if (C.WaypointCurrent == C.WaypointStart)
                {
                    int Rand = (int)MiscFunc.RandomBetween(0, C.WaypointCurrent.WaypointList.Count);

                    if (C.WaypointCurrent.WaypointList.Count == 0)
                    {
                        return;
                    }

                    NewWaypoint = C.WaypointCurrent.WaypointList[Rand];
                }
                else
                {
                    // Away from the start waypoint, the next leg always goes back to it.
                    NewWaypoint = C.WaypointStart;
                }

                // Chooses a random point on the link. For example, current (0,0), next (100,0) and
                // factor 0.25 give a goal of (25,0).
                Vector2 NewGoal = C.WaypointCurrent.Position + (NewWaypoint.Position - C.WaypointCurrent.Position) * MiscFunc.RandomBetween(0, 1);

                if (C.AIState == AIState.WANDER_CONTINUE)
                {
                    NewGoal = NewWaypoint.Position;
                }

                float MinDist = 5;

                // Legs shorter than 5 units are dropped without advancing. The next call rolls a
                // new point.
                if (Vector2.Distance(C.Position, NewGoal) < MinDist)
                {
                    return;
                }

                C.GoalPosition = NewGoal;

                C.WaypointLast = C.WaypointCurrent;
                C.WaypointCurrent = NewWaypoint;

                if (OldX > 30)
                {
                    C.WaypointStart = null;
                }
            }
        }

        /// <summary>
        /// Returns false when the target is invisible, is in a custom animation flagged as
        /// untargetable, or when targeting is off globally or the game has ended. EnemyAI uses a
        /// false result to drop to STATIONARY while still holding the target.
        /// </summary>
        public static bool CanAttack(Character C, Character Other)
        {
            if (ItemsFunc.HasPowerup(Other, PowerupEffectType.Invisible))
            {
                return false;
            }
            if (Other.AnimState == AnimState.CUSTOM && Other.CustomAnimationNoTarget)
            {
                return false;
            }
            if (ScreenManager.instance.NoTarget)
            {
                return false;
            }
            if (CryptarkGame.instance_crypt.EndedGame)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gives a character a target from a sound or alarm. The target is the source itself when
        /// it is a character, or the owner or last attacker of a source object.
        /// </summary>
        public static void Hear(Entity Ent, Vector2 Postion, Entity Source, bool Alarm, string Sound)
        {
            Character C = Ent.Character;
            Character EnemyChar = null;

            if (Source.Type == EntityType.CHARACTER)
            {
                EnemyChar = (Character)Source;
            }
            else if (Source.Type == EntityType.OBJECT)
            {
                GameObject Object = (GameObject)Source;

                if (Object.Owner != null && Object.Owner.Type == EntityType.CHARACTER)
                {
                    EnemyChar = (Character)Source.Owner;
                }
                else if (Object.LastAttacker != null)
                {
                    EnemyChar = Object.LastAttacker;
                }
            }

            if (EnemyChar != null)
            {
                // Noises from teammates are ignored unless they are alarms. A teammate's alarm
                // passes on that teammate's own target, or nothing when it has none.
                if (EnemyChar.Team == C.Team)
                {
                    if (!Alarm)
                    {
                        return;
                    }

                    if (EnemyChar.FindCharacter != null)
                    {
                        EnemyChar = EnemyChar.FindCharacter;
                    }
                    else
                    {
                        return;
                    }
                }

                C.FindCharacter = EnemyChar;
                // The last known position is where the sound came from, not where the resolved
                // enemy is.
                C.FindCharacterLastPosition = Source.Position;
                // Alarms get the plain AI_SearchTime. Other sounds get it times
                // AI_SearchTimeAlarmMultiply: for example, 5 and 2 give 10.
                if (Alarm)
                {
                    C.FindCharacterTime = Engine.instance.Time + C.Class.AI_SearchTime;
                }
                else{
                C.FindCharacterTime = Engine.instance.Time + C.Class.AI_SearchTime * C.Class.AI_SearchTimeAlarmMultiply;
            }

                // A character already in combat keeps COMBAT; others start searching.
                if (C.AIState != AIState.COMBAT)
                {
                    C.AIState = AIState.FINDENEMY;
                }
            }
        }

        /// <summary>
        /// Sets C.GoalPosition toward Goal by way of C.WaypointList, which is filled by a search
        /// requested here. Without a current waypoint, or with an empty list, the goal is Goal
        /// itself.
        /// </summary>
        public static void UseWaypoints(Character C, Vector2 Goal)
        {
            Engine instance = Engine.instance;

            // A state change forces a new path request, unless the last search ran within the past
            // time unit.
            if (C.Class.Type != CharacterType.Player && C.AIState != C.AIStateLast && C.LastWaypointSearch < instance.Time - 1)
            {
                C.NextWaypointSearch = 0;
            }

            if (C.WaypointList == null)
            {
                C.WaypointList = new List<GameObject>();
            }

            // Off-screen Leviathan, Juggernaut and Viper characters never request paths.
            if (C.NextWaypointSearch < instance.Time && !(C.OffScreen && (C.Class.Type == CharacterType.Leviathan || C.Class.Type == CharacterType.Juggernaut || C.Class.Type == CharacterType.Viper)))
            {
                if (C.Player)
                {
                    PlayerWaypoints.GetWaypointList(C, Goal);
                }
                else
                {
                    // Enemies do not search here. They record the goal and join the engine's
                    // EnemyWaypointsNeeded queue, at most once each.
                    C.LastWaypointNeededGoal = Goal;
                    if (!Engine.instance.EnemyWaypointsNeeded.Contains(C))
                    {
                        Engine.instance.EnemyWaypointsNeeded.Add(C);
                    }
                }
            }

            if (C.WaypointCurrent != null && C.WaypointList.Count > 0)
            {
                C.GoalPosition = C.WaypointCurrent.Position;
                float MinDist = 2.5f;
                if (C.Class.Type == CharacterType.Player)
                {
                    MinDist = 20;
                }
                // On reaching the current waypoint (2.5 units, or 20 for the Player class), the
                // waypoint is dropped and the next list entry becomes the target. The next search
                // is pushed back by the estimated travel time to it. Once the list empties, the
                // next call falls through to heading straight for Goal.
                if (Vector2.Distance(C.Position, C.WaypointCurrent.Position) < MinDist)
                {

                    C.WaypointList.Remove(C.WaypointCurrent);
                    C.WaypointLast = C.WaypointCurrent;
                    if (C.WaypointList.Count > 0)
                    {
                        C.WaypointCurrent = C.WaypointList[0];

                        C.NextWaypointSearch = Engine.instance.Time + TimeToWaypoint(C);

                        C.GoalPosition = C.WaypointCurrent.Position;
                    }
                }
            }
            else
            {
                C.GoalPosition = Goal;
            }
        }

        /// <summary>
        /// Estimated time to reach the current waypoint: distance / 5, scaled by SpeedMaxMultiplier
        /// and the class ToWaypointTimeMultiply. For example, 50 units with both multipliers at 1
        /// gives 10.
        /// </summary>
        public static double TimeToWaypoint(Character C)
        {
            float Dist = Vector2.Distance(C.WaypointCurrent.Position, C.Position) / 5;

            Dist *= C.SpeedMaxMultiplier;

            Dist *= C.Class.ToWaypointTimeMultiply;

            return Dist;
        }

        /// <summary>
        /// Returns true for every waypoint, so every waypoint in range is a candidate.
        /// </summary>
        public static bool CanUseWaypoint(Entity Ent, GameObject Obj)
        {
            return true;
        }

        /// <summary>
        /// Builds C.WaypointList from the waypoint nearest the character with a clear line, through
        /// the waypoint graph, to the waypoint nearest Goal with a clear line. A failed search
        /// keeps the best partial path.
        /// </summary>
        public static void GetWaypointList(Character C, Vector2 Goal)
        {

            //Delay on AI Waypoint Search
            if (Engine.instance.NextEnemyWaypointSearch > Engine.instance.Time)
            {
                // The throttle is engine-wide: at most one enemy search per 0.1 time units. A
                // throttled call leaves C untouched.
                return;
            }

            Engine instance = Engine.instance;

            Engine.instance.NextEnemyWaypointSearch = Engine.instance.Time + 0.1f;

            C.WaypointList.Clear();
            C.WaypointGoal = Goal;
            C.WaypointCurrent = null;

            GameObject Goal_Waypoint = null;

            Dictionary<long, List<GameObject>> Grid = instance.WaypointGrid;
            // Scans the grid cells covering a square 60 units each side of the character. The +1
            // on the end indices is needed because the loops use <.
            int StartI = Engine.GetWaypointGridI(C.Position.X - 60);
            int StartJ = Engine.GetWaypointGridJ(C.Position.Y - 60);
            int EndI = Engine.GetWaypointGridI(C.Position.X + 60) + 1;
            int EndJ = Engine.GetWaypointGridJ(C.Position.Y + 60) + 1;

            ClosestWaypoints.Clear();

            for (int i = StartI; i < EndI; i++)
            {
                for (int j = StartJ; j < EndJ; j++)
                {
                    long Key = Engine.GetWaypointGridKey(i, j);
                    List<GameObject> List;
                    if (Grid.TryGetValue(Key, out List))
                    {
                        foreach (GameObject Waypoint in List)
                        {
                            if (CanUseWaypoint(C, Waypoint))
                            {
                                float Dist = Vector2.DistanceSquared(C.Position, Waypoint.Position);
                                Waypoint.WaypointTempDist = Dist;

                                bool SortInserted = false;
                                // Insertion sort by squared distance, nearest first. The strict >
                                // places a waypoint after others at the same distance.
                                for (int l = 0; l < ClosestWaypoints.Count; l++)
                                {
                                    if (ClosestWaypoints[l].WaypointTempDist > Dist)
                                    {
                                        ClosestWaypoints.Insert(l, Waypoint);
                                        SortInserted = true;
                                        break;
                                    }
                                }
                                if (!SortInserted)
                                {
                                    ClosestWaypoints.Add(Waypoint);
                                }
                            }
                        }
                    }
                }
            }

            for (int j = 0; j < ClosestWaypoints.Count; j++)
            {
                GameObject Other = ClosestWaypoints[j];

                // Takes the nearest waypoint with a clear raycast from the character as the first
                // waypoint.
                if (instance.Raycast(C.Position, Other.Position, C.Body, null, true) == Vector2.Zero)
                {
                    C.WaypointCurrent = Other;
                    break;
                }
            }

            if (C.WaypointCurrent == null)
            {
                // With no visible waypoint nearby, the search is not retried for 4 time units.
                C.NextWaypointSearch = Engine.instance.Time + 4f;
                return;
            }

            //Get the closest Waypoint to the Goal

            StartI = Engine.GetWaypointGridI(Goal.X - 50);
            StartJ = Engine.GetWaypointGridJ(Goal.Y - 50);
            EndI = Engine.GetWaypointGridI(Goal.X + 50) + 1;
            EndJ = Engine.GetWaypointGridJ(Goal.Y + 50) + 1;

            // Same scan around Goal, with a 50 unit half-width, to find the waypoint nearest the
            // goal.
            ClosestWaypoints.Clear();

            for (int i = StartI; i < EndI; i++)
            {
                for (int j = StartJ; j < EndJ; j++)
                {
                    long Key = Engine.GetWaypointGridKey(i, j);
                    List<GameObject> List;
                    if (Grid.TryGetValue(Key, out List))
                    {
                        foreach (GameObject Waypoint in List)
                        {
                            if (CanUseWaypoint(C, Waypoint))
                            {
                                float Dist = Vector2.DistanceSquared(Goal, Waypoint.Position);
                                Waypoint.WaypointTempDist = Dist;

                                bool SortInserted = false;
                                for (int l = 0; l < ClosestWaypoints.Count; l++)
                                {
                                    if (ClosestWaypoints[l].WaypointTempDist > Dist)
                                    {
                                        ClosestWaypoints.Insert(l, Waypoint);
                                        SortInserted = true;
                                        break;
                                    }
                                }
                                if (!SortInserted)
                                {
                                    ClosestWaypoints.Add(Waypoint);
                                }
                            }
                        }
                    }
                }
            }

            for (int j = 0; j < ClosestWaypoints.Count; j++)
            {
                GameObject Other = ClosestWaypoints[j];

                if (instance.Raycast(Goal, Other.Position, null, null, true) == Vector2.Zero)
                {
                    Goal_Waypoint = Other;
                    break;
                }
            }

            // If the start and goal waypoints are the same, or no goal waypoint is visible, the
            // path is just the start waypoint.
            if (Goal_Waypoint == C.WaypointCurrent || Goal_Waypoint == null)
            {
                C.WaypointList.Add(C.WaypointCurrent);
                C.NextWaypointSearch = Engine.instance.Time + 4f;
                return;
            }

            _paths.Clear();

            //Pooled Speed-Optimized A* Search
            bool starFound = false;
            // overflowed means the AIPath pool ran out; failed means no open node is left. Either
            // way the best partial path is used.
            bool overflowed = false;
            bool failed = false;

            _closed.Clear();
            int i2 = 0;
            // Paths come from _pooledPaths by index. The number of AIPath objects in that list,
            // not its capacity, limits how many nodes one search can create.
            CurrentPath = _pooledPaths[i2];
            CurrentPath.Clear();
            i2++;
            CurrentPath.Waypoint = C.WaypointCurrent;
            _paths.Add(CurrentPath);

            AIPath LastFailedPath = null;

            while (!starFound && !overflowed && !failed)
            {
                if (CurrentPath.Waypoint.WaypointList == null)
                {
                    CurrentPath.Waypoint.WaypointList = new List<GameObject>();
                }
                // A waypoint whose WaypointList is null is given an empty list, so it simply has
                // no neighbours.
                foreach (GameObject node in CurrentPath.Waypoint.WaypointList)
                {
                    // Neighbours already expanded carry EnemyAIWaypointClosed and are skipped. The
                    // flag lives on the waypoint, so it must be cleared after every search.
                    if (node.EnemyAIWaypointClosed || !CanUseWaypoint(C, node))
                    {
                        //in closed list, already visited; ignore
                    }
                    else
                    {
                        if (i2 >= _pooledPaths.Count)
                        {
                            overflowed = true;
                            break;
                        }
                        LastPath = _pooledPaths[i2];
                        i2++;
                        LastPath.Clear();
                        LastPath.PreviousPath = CurrentPath;
                        // Score is the parent's score, plus the link length, plus twice the
                        // straight distance to Goal. For example, a link of 10 from a parent
                        // scored 0 with 40 left gives 90. A child 10 further on with 30 left gives
                        // 90 + 10 + 60 = 160.
                        LastPath.Score = CurrentPath.Score + Vector2.Distance(node.Position, CurrentPath.Waypoint.Position) + Vector2.Distance(node.Position, Goal) * 2;
                        LastPath.Waypoint = node;

                        _paths.Add(LastPath);

                        // Stops as soon as the goal waypoint is generated, before it is expanded.
                        // That makes it the last entry in _paths.
                        if (node == Goal_Waypoint)
                        {
                            starFound = true;
                            break;
                        }
                    }
                }

                if (!starFound)
                {
                    // Keeps the lowest-scoring expanded path with a positive score as the fallback
                    // if the search fails.
                    if (CurrentPath.Score > 0)
                    {
                        if (LastFailedPath == null || CurrentPath.Score < LastFailedPath.Score)
                        {
                            LastFailedPath = CurrentPath;
                        }
                    }
                    _closed.Add(CurrentPath.Waypoint);
                    CurrentPath.Waypoint.EnemyAIWaypointClosed = true;
                    _paths.Remove(CurrentPath);
                    LastPath = CurrentPath;
                    CurrentPath = null;

                    // Linear scan for the cheapest open path. _paths is kept small by removing
                    // each expanded path.
                    float bestScore = float.PositiveInfinity;
                    foreach (AIPath pathNode in _paths)
                    {
                        if (pathNode.Score < bestScore && !pathNode.Waypoint.EnemyAIWaypointClosed)
                        {
                            CurrentPath = pathNode;
                            bestScore = pathNode.Score;
                        }
                    }

                    if (CurrentPath == null)
                    {
                        failed = true;
                    }
                }
            }

            // On failure, if no fallback was recorded, LastPath keeps the path expanded last.
            if (overflowed || failed)
            {
                if (LastFailedPath != null)
                {
                    LastPath = LastFailedPath;
                }
            }


            // Clears the closed flags on every waypoint expanded, so the next search starts clean.
            for (int i3 = 0; i3 < _closed.Count; i3++)
            {
                _closed[i3].EnemyAIWaypointClosed = false;
            }

            C.LastWaypointSearch = Engine.instance.Time;
            //Finalize A* search, setup Ent struct

            if (starFound) // success!
            {
                //Read path backwards and recover final search list.
                LastPath = _paths[_paths.Count - 1];
            }
            // Follows PreviousPath links back from the chosen end path, inserting each waypoint at
            // the front, so the list runs from the first waypoint toward the goal.
            C.WaypointList.Clear();

            while (true)
            {
                C.WaypointList.Insert(0, LastPath.Waypoint);
                if (LastPath.PreviousPath == null)
                {
                    break;
                }
                LastPath = LastPath.PreviousPath;
            }

            // The next search waits for the estimated time to reach the first waypoint.
            C.NextWaypointSearch = Engine.instance.Time + TimeToWaypoint(C);
        }
        /// <summary>
        /// The pool is shared by every search.
        /// </summary>
        public static List<AIPath> _pooledPaths = new List<AIPath>(20000); //Pre-allocate memory to improve speed  and stop GC hitching. This pool stores pooled nodes for A*.
        /// <summary>
        /// Open list of the current A* search, reused across calls.
        /// </summary>
        static List<AIPath> _paths = new List<AIPath>(50);
        /// <summary>
        /// Waypoints expanded during the current search, kept so their closed flags can be cleared.
        /// </summary>
        static List<GameObject> _closed = new List<GameObject>();
        /// <summary>
        /// LastPath and CurrentPath are shared cursors into the pool during a search. They are
        /// static, so only one search may run at a time.
        /// </summary>
        static AIPath LastPath = new AIPath();
        static AIPath CurrentPath = new AIPath();


        /// <summary>
        /// Applies forces that move the character toward the GoalPosition set by EnemyAI, adds
        /// sideways juking in combat for some classes, then caps speed.
        /// </summary>
        public static void EnemyMovement(Entity Ent)
        {
            Character C = Ent.Character;
            if (C.AnimState == AnimState.CUSTOM && !C.CustomAnimationAllowMovement)
            {
                return;
            }

            if (C.NoAirControlTime > Engine.instance.Time)
            {
                return;
            }

            // Swarmers in swarm mode get no movement here.
            if (C.Class.Swarmer && C.SwarmBehaviorEnabled)
            {
                return;
            }

            if (C.NoMovingTime > Engine.instance.Time)
            {
                return;
            }

            if (C.StunTime > Engine.instance.Time)
            {
                return;
            }

            // Sawblades do not steer in combat, or while an attack or launch timer runs.
            if (C.Class.Type == CharacterType.Sawblade)
            {
                if (C.AIState == AIState.COMBAT)
                {
                    return;
                }
                if (C.SawbladeAttackTime > Engine.instance.Time || C.SawbladeLaunchTime > Engine.instance.Time)
                {
                    return;
                }
            }

            // A disabled body would ignore ApplyForce, so it is switched back on and the event
            // logged.
            if(!C.Body.Enabled){
                C.Body.Enabled = true;
                Engine.instance.AddDevConsoleText("Character Body was disabled");
            }

            if (C.AIState != AIState.STATIONARY)
            {
                Vector2 Dir = C.GoalPosition - C.Position;
                // In combat the push stops at 0.7 of MinCombatDistance, so the character holds off
                // at range. For example, 40 gives a stop at 28 units.
                float StopDistance = 1;
                if(C.AIState == AIState.COMBAT){
                    StopDistance = C.MinCombatDistance * .7f;
                }
                if (Dir.Length() > StopDistance)
                {
                    float FMultiply = C.Class.ForceMultiply_Fly;
                    if (C.OffScreen)
                    {
                        FMultiply = C.Class.ForceMultiply_Fly_Offscreen;
                    }

                    // The force is the direction to the goal times base force, the flight
                    // multiplier (off-screen variant when off screen), the cryogel factor and
                    // SpeedForceMultiplier. Wandering characters are further scaled by
                    // WanderSpeedMod.
                    Vector2 Final = Vector2.Normalize(Dir) * C.Class.BaseMovementForce * FMultiply * FluidSimulation.GetCryogelMovementFactor(C) * C.SpeedForceMultiplier;
                    if (C.AIState == AIState.WANDER)
                    {
                        Final *= C.Class.WanderSpeedMod;
                    }
                    // Normalizing a zero-length vector gives NaN; a NaN force is not applied.
                    if (!float.IsNaN(Final.X))
                    {
                        C.Body.ApplyForce(Final);
                    }
                }
            }


            if (C.AIState == AIState.COMBAT && C.Class.AIJukeCombatMovement)
            {

                Vector2 GoalPosition = Vector2.Normalize(C.GoalPosition - C.Position);
                // On the first check, odd IDs start juking one way and even IDs the other, so
                // groups split.
                if (C.AINextJukeCheck == 0 && C.ID % 2 != 0)
                {
                    C.AIJukeUp = true;
                }
                if (C.AINextJukeCheck < Engine.instance.Time)
                {

                    // Once per time unit, a ray of the character's Height is cast to each side,
                    // perpendicular to the goal direction. If the side currently used is blocked,
                    // the direction flips.
                    Vector2 FindJuke = Util.RotateZ(GoalPosition, (float)(Math.PI / 2));

                    Vector2 PosRay = Engine.instance.Raycast(C.Position, C.Position + FindJuke * C.Height, C.Body, null);
                    Vector2 NegRay = Engine.instance.Raycast(C.Position, C.Position - FindJuke * C.Height, C.Body, null);

                    if (PosRay != Vector2.Zero && C.AIJukeUp)
                    {
                        C.AIJukeUp = false;
                    }
                    else if (NegRay != Vector2.Zero && !C.AIJukeUp)
                    {
                        C.AIJukeUp = true;
                    }

                    C.AINextJukeCheck = Engine.instance.Time + 1;
                }

                if (C.AIJukeUp)
                {
                    GoalPosition = Util.RotateZ(GoalPosition, (float)(Math.PI / 2));
                }
                else
                {
                    GoalPosition = Util.RotateZ(GoalPosition, (float)(-Math.PI / 2));
                }

                // The juke force is added on top of the approach force. It uses the on-screen
                // flight multiplier and no wander modifier.
                Vector2 Final = GoalPosition * C.Class.BaseMovementForce * C.Class.ForceMultiply_Fly * FluidSimulation.GetCryogelMovementFactor(C) * C.SpeedForceMultiplier;
                if (!float.IsNaN(Final.X))
                {
                    C.Body.ApplyForce(Final);   
                }
            }

            float Max = C.Class.Maxspeed_Fly;

            // An off-screen maximum of 0 means none is set, so the normal maximum stays.
            if (C.OffScreen && C.Class.Maxspeed_Fly_Offscreen != 0)
            {
                Max = C.Class.Maxspeed_Fly_Offscreen;
            }

            // Helper drones get triple speed while their owner's player is in space mode, or
            // double when more than 50 units from the owner. C.Owner.Character.CharPlayer is
            // dereferenced without a null check.
            if (C.Class.Type == CharacterType.HelperDrone && C.Owner != null)
            {
                if (C.Owner.Character.CharPlayer.Spacemode)
                {
                    Max *= 3;
                }
                else if (Vector2.Distance(C.Owner.Position, C.Position) > 50)
                {
                    Max *= 2;
                }
            }

            // Caps speed at Max times SpeedMaxMultiplier while keeping the direction. For example,
            // Max 10 and multiplier 1.5 clamp the speed to 15.
            if (C.Body.LinearVelocity.Length() > Max * C.SpeedMaxMultiplier)
            {
                C.Body.LinearVelocity = Vector2.Normalize(C.Body.LinearVelocity) * (Max * C.SpeedMaxMultiplier);
            }
        }
    }
}
