using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Medusa
{
    /// <summary>
    /// A 'swarm' is visually comprised of a group of enemies flying off in the same direction.
    /// 
    /// Using the boids algorithm, individual swarm members stay together through a simple
    /// set of rules.
    /// 
    ///   Cohesion: Steer towards the average position of nearby units.
    ///   Separation: Try not to get too close to your neighbors.
    ///   Alignment: Face in the same direction as your neighbors.
    /// 
    /// With these rules enemies will begin to cluster together when they fly, but they are
    /// not logically tied together.  If one member dies, the rest will keep going.
    /// 
    /// That is the responsibility of the SwarmManager class.  This class maintains logical
    /// connectivity between more than one swarm entity, and gives them a goal location to
    /// move towards.  The swarm may even have a 'leader', which moves towards the goal and
    /// causes the rest of the swarm members to follow.
    /// </summary>
    public class SwarmGroup
    {
        /// <summary>
        /// Each member is also listed in exactly one Grid cell while it belongs to a group.
        /// </summary>
        public List<Entity> Entities;
        public int MaxMembers = 6;
        public float NextFireTime;

        public SwarmGroup()
        {
            Entities = new List<Entity>();
        }
    }

    public class SwarmManager
    {
        public const int MAX_NEIGHBORS = 50;
        public static SwarmManager Instance;

        private Engine engine;
        public List<SwarmGroup> Groups;
        /// <summary>
        /// Sparse spatial hash keyed by column then row; empty rows and cells are removed, so a
        /// missing key means no swarmers there.
        /// </summary>
        public Dictionary<int, Dictionary<int, List<Entity>>> Grid;
        /// <summary>
        /// With CellSize 2, x = -0.5 floors to column -1 and x = 3.9 to column 1.
        /// </summary>
        public float CellSize = 2.0f;

        public float CohesionRadius = 10;
        public float SeparationRadius = 4;
        public float AlignmentRadius = 1;
        public float CohesionFactor = 0.76f;
        public float SeparationFactor = 8f;
        public float AlignmentFactor = 1.3f;
        public float GoalFactor = 4;
        public float SpeedLimit = 100;

        public SwarmManager(Engine engine)
        {
            this.engine = engine;
            Instance = this;

            Groups = new List<SwarmGroup>();
            Grid = new Dictionary<int, Dictionary<int, List<Entity>>>();
        }

        public int GetGridX(float x)
        {
            // Floor rather than truncation keeps negative coordinates in the right cell: -0.5 / 2
            // gives -1, not 0.
            return (int)Math.Floor(x / CellSize);
        }

        public int GetGridY(float y)
        {
            return (int)Math.Floor(y / CellSize);
        }

        public SwarmGroup GetGroup(int groupId)
        {
            if (Groups.Count < groupId)
            {
                return Groups[groupId];
            }
            else
            {
                return Groups[groupId];
            }
        }

        public void AddEntityToGroup(SwarmGroup group, Entity ent)
        {
            // A full group silently refuses the entity; its swarm fields are then left untouched.
            if (group.Entities.Count == group.MaxMembers)
            {
                return;
            }

            // Fixed buffers sized by MAX_NEIGHBORS; the Find methods stop filling at that count so
            // they never overrun.
            ent.SwarmCohesionNeighbors = new Entity[MAX_NEIGHBORS];
            ent.SwarmSeparationNeighbors = new Entity[MAX_NEIGHBORS];
            ent.SwarmAlignmentNeighbors = new Entity[MAX_NEIGHBORS];
            ent.MemberSwarmGroup = group;

            group.Entities.Add(ent);
            // The logical swarm position starts at the body position, and the cell is derived from
            // it.
            ent.SwarmPosition = ent.Position;
            ent.SwarmCellI = GetGridX(ent.SwarmPosition.X);
            ent.SwarmCellJ = GetGridY(ent.SwarmPosition.Y);

            if (!Grid.ContainsKey(ent.SwarmCellI))
            {
                Grid[ent.SwarmCellI] = new Dictionary<int, List<Entity>>();
            }

            if (!Grid[ent.SwarmCellI].ContainsKey(ent.SwarmCellJ))
            {
                Grid[ent.SwarmCellI][ent.SwarmCellJ] = new List<Entity>();
            }

            Grid[ent.SwarmCellI][ent.SwarmCellJ].Add(ent);
        }

        public void RemoveEntityFromGroup(Entity ent)
        {
            SwarmGroup group = ent.MemberSwarmGroup;
            // The cell is recomputed from SwarmPosition here rather than read from SwarmCellI/J,
            // so the two must agree for the removal to hit the right cell.
            RemoveFromGrid(ent, GetGridX(ent.SwarmPosition.X), GetGridY(ent.SwarmPosition.Y));

            group.Entities.Remove(ent);
        }

        private void RemoveFromGrid(Entity ent, int i, int j)
        {
            Dictionary<int, List<Entity>> cellRow;
            List<Entity> cell;

            if (Grid.TryGetValue(i, out cellRow) && cellRow.TryGetValue(j, out cell))
            {
                cell.Remove(ent);

                if (cell.Count == 0)
                {
                    // Empty cells and rows are pruned so the grid only holds occupied cells.
                    cellRow.Remove(j);
                }

                if (cellRow.Count == 0)
                {
                    Grid.Remove(i);
                }
            }
        }

        public SwarmGroup CreateGroup(int maxMembers)
        {
            SwarmGroup group = new SwarmGroup();
            Groups.Add(group);
            group.MaxMembers = maxMembers;

            return group;
        }

        public void DestroyGroup(int groupId, bool destroyEntities = false)
        {
            // groupId is an index into Groups, so removing a group shifts the index of every later
            // group.
            SwarmGroup group = Groups[groupId];

            Groups.Remove(group);

            foreach (Entity ent in group.Entities)
            {
                RemoveFromGrid(ent, ent.SwarmCellI, ent.SwarmCellJ);

                // Mark them as not belonging to the swarm first
                ent.MemberSwarmGroup = null;
            }

            if (destroyEntities)
            {
                foreach (Entity ent in group.Entities)
                {
                    Engine.instance.RemoveEntity(ent, false);
                }
            }

            // Emptied after the loop, because modifying a list while enumerating it with foreach
            // throws.
            group.Entities.Clear();
        }

        private void FindCohesionNeighbors(SwarmGroup group, Entity swarmer)
        {
            swarmer.SwarmCohesionNeighborCount = 0;

            Dictionary<int, List<Entity>> cellRow;
            List<Entity> cell;

            // Bounds of the square of cells covering the radius around the swarmer.
            int i0 = GetGridX(swarmer.SwarmPosition.X - CohesionRadius);
            int j0 = GetGridY(swarmer.SwarmPosition.Y - CohesionRadius);
            int i1 = GetGridX(swarmer.SwarmPosition.X + CohesionRadius);
            int j1 = GetGridY(swarmer.SwarmPosition.Y + CohesionRadius);

            // Iterate over every other member of the group, find everyone
            // within min distance
            for (int i = i0; i <= i1; ++i)
            {
                for (int j = j0; j <= j1; ++j)
                {
                    if (Grid.TryGetValue(i, out cellRow) && cellRow.TryGetValue(j, out cell))
                    {
                        for (int k = 0; k < cell.Count; ++k)
                        {
                            Entity swarmNeighbor = cell[k];

                            // The neighbor must be in the same group and not the same member
                            if (group == swarmNeighbor.MemberSwarmGroup && swarmNeighbor != swarmer)
                            {
                                swarmer.SwarmCohesionNeighbors[swarmer.SwarmCohesionNeighborCount] = swarmNeighbor;
                                swarmer.SwarmCohesionNeighborCount++;

                                // Stops at the buffer size; further neighbors are ignored.
                                if (swarmer.SwarmCohesionNeighborCount >= MAX_NEIGHBORS)
                                {
                                    return;  // We've loaded up enough
                                }
                            }
                        }
                    }
                }
            }
        }

        private void FindSeparationNeighbors(SwarmGroup group, Entity swarmer)
        {
            swarmer.SwarmSeparationNeighborCount = 0;

            Dictionary<int, List<Entity>> cellRow;
            List<Entity> cell;

            int i0 = GetGridX(swarmer.SwarmPosition.X - SeparationRadius);
            int j0 = GetGridY(swarmer.SwarmPosition.Y - SeparationRadius);
            int i1 = GetGridX(swarmer.SwarmPosition.X + SeparationRadius);
            int j1 = GetGridY(swarmer.SwarmPosition.Y + SeparationRadius);

            for (int i = i0; i <= i1; ++i)
            {
                for (int j = j0; j <= j1; ++j)
                {
                    if (Grid.TryGetValue(i, out cellRow) && cellRow.TryGetValue(j, out cell))
                    {
                        for (int k = 0; k < cell.Count; ++k)
                        {
                            Entity swarmNeighbor = cell[k];

                            // The neighbor must not be self
                            if (swarmNeighbor != swarmer)
                            {
                                swarmer.SwarmSeparationNeighbors[swarmer.SwarmSeparationNeighborCount] = swarmNeighbor;
                                swarmer.SwarmSeparationNeighborCount++;

                                if (swarmer.SwarmSeparationNeighborCount >= MAX_NEIGHBORS)
                                {
                                    return;  // We've loaded up enough neighbors
                                }
                            }
                        }
                    }
                }
            }
        }

        private void FindAlignmentNeighbors(SwarmGroup group, Entity swarmer)
        {
            Dictionary<int, List<Entity>> cellRow;
            List<Entity> cell;

            swarmer.SwarmAlignmentNeighborCount = 0;

            int i0 = GetGridX(swarmer.SwarmPosition.X - AlignmentRadius);
            int j0 = GetGridY(swarmer.SwarmPosition.Y - AlignmentRadius);
            int i1 = GetGridX(swarmer.SwarmPosition.X + AlignmentRadius);
            int j1 = GetGridY(swarmer.SwarmPosition.Y + AlignmentRadius);

            for (int i = i0; i <= i1; ++i)
            {
                for (int j = j0; j <= j1; ++j)
                {
                    if (Grid.TryGetValue(i, out cellRow) && cellRow.TryGetValue(j, out cell))
                    {
                        for (int k = 0; k < cell.Count; ++k)
                        {
                            Entity swarmNeighbor = cell[k];

                            // The neighbor must be in the same group and not the same member
                            if (group == swarmNeighbor.MemberSwarmGroup && swarmNeighbor != swarmer)
                            {
                                swarmer.SwarmAlignmentNeighbors[swarmer.SwarmAlignmentNeighborCount] = swarmNeighbor;
                                swarmer.SwarmAlignmentNeighborCount++;

                                if (swarmer.SwarmAlignmentNeighborCount >= MAX_NEIGHBORS)
                                {
                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        private void CalculateForces(SwarmGroup group, Entity swarmer)
        {
            Vector2 c = CohesionRule(swarmer);
            Vector2 s = SeparationRule(swarmer);
            Vector2 a = AlignmentRule(swarmer);
            Vector2 g = GoalRule(swarmer);
            // Forces accumulate into velocity every frame; MoveSwarmer caps the result at
            // SpeedLimit.
            swarmer.SwarmVelocity += (c + s + a + g);
        }

        private Vector2 CohesionRule(Entity swarmer)
        {
            Vector2 cohesion = Vector2.Zero;
            int closeNeighborsCount = 0;

            for (int i = 0; i < swarmer.SwarmCohesionNeighborCount; ++i)
            {
                Entity neighbor = swarmer.SwarmCohesionNeighbors[i];
                Vector2 diff = neighbor.SwarmPosition - swarmer.SwarmPosition;
                float diffLength = diff.Length();

                // Coincident neighbors (distance 0) are skipped, matching the other rules.
                if (diffLength < CohesionRadius && diffLength != 0)
                {
                    cohesion += neighbor.SwarmPosition;
                    closeNeighborsCount++;
                }
            }

            if (closeNeighborsCount > 0)
            {
                // Turns the summed positions into an average and then a vector from the swarmer
                // towards it.
                cohesion /= (float)closeNeighborsCount;
                cohesion -= swarmer.SwarmPosition;
            }

            return cohesion * CohesionFactor;
        }

        private Vector2 SeparationRule(Entity swarmer)
        {
            Vector2 separation = Vector2.Zero;
            int closeNeighborsCount = 0;

            for (int i = 0; i < swarmer.SwarmSeparationNeighborCount; ++i)
            {
                Entity neighbor = swarmer.SwarmSeparationNeighbors[i];
                // Swarmer minus neighbor points away from the neighbor, so the force repels.
                Vector2 diff = swarmer.SwarmPosition - neighbor.SwarmPosition; // REVERSE ORDER IS IMPORTANT
                float diffLength = diff.Length();

                if (diffLength < SeparationRadius && diffLength != 0)
                {
                    // The push grows as neighbors close in: at SeparationRadius 4 and distance 1,
                    // the push is 3 along the unit direction.
                    Vector2 repulse = Vector2.Normalize(diff) * (SeparationRadius - diffLength);

                    separation += repulse;
                    closeNeighborsCount++;
                }
            }

            if (closeNeighborsCount > 0)
            {
                separation /= (float)closeNeighborsCount;
            }

            return separation * SeparationFactor;
        }

        private Vector2 AlignmentRule(Entity swarmer)
        {
            Vector2 alignment = Vector2.Zero;
            int closeNeighborsCount = 0;

            for (int i = 0; i < swarmer.SwarmAlignmentNeighborCount; ++i)
            {
                Entity neighbor = swarmer.SwarmAlignmentNeighbors[i];
                Vector2 diff = neighbor.SwarmPosition - swarmer.SwarmPosition;
                float diffLength = diff.Length();

                // Only consider vectors that are close enough
                if (diffLength < AlignmentRadius && diffLength != 0)
                {
                    alignment += neighbor.SwarmVelocity;
                    closeNeighborsCount++;
                }
            }

            if (closeNeighborsCount > 0)
            {
                alignment /= (float)closeNeighborsCount;
                // Steers towards the neighbors' average velocity by the difference from our own.
                alignment -= swarmer.SwarmVelocity;
            }

            return alignment * AlignmentFactor;
        }

        private Vector2 GoalRule(Entity swarmer)
        {
            float minGoalDistance = 1.0f;
            Vector2 diff = swarmer.SwarmGoal - swarmer.SwarmPosition;
            Vector2 gv = diff;

            // The goal pull is capped at length 1, so with GoalFactor 4 it is at most 4 however
            // far the goal is.
            if (diff.Length() > minGoalDistance)
            {
                gv = Vector2.Normalize(diff) * minGoalDistance;
            }
            return gv * GoalFactor;
        }

        private void MoveSwarmer(Entity swarmer)
        {
            // If knocked down, don't move the swarm target
            if (swarmer.NoAirControlTime > Engine.instance.Time)
            {
                return;
            }

            // If our velocity exceeds the speed limit, slow down a bit
            if (swarmer.SwarmVelocity.Length() > SpeedLimit)
            {
                // With SpeedLimit 100, velocity (300, 400) is rescaled to (60, 80).
                swarmer.SwarmVelocity = Vector2.Normalize(swarmer.SwarmVelocity) * SpeedLimit;
            }

            // Move the unit slightly towards the new heading
            swarmer.SwarmPosition += swarmer.SwarmVelocity * 0.01f;

            // The swarm and the object positions are not the same.  Calculate the
            // difference between our visible presence in the game, and our logical
            // presence in the swarm, and try to move towards the swarm logical
            // position.
            Vector2 diff = (swarmer.SwarmPosition - swarmer.Body.Position);
            if (diff.Length() > 0)
            {
                // The impulse is proportional to the gap and scaled by SlowMo, so the body eases
                // towards the logical position.
                swarmer.Body.ApplyLinearImpulse(diff * 2.0f * Engine.instance.World.SlowMo);
            }
            // The logical position is then reset to the body, so the swarm never drifts from what
            // the physics actually did.
            swarmer.SwarmPosition = swarmer.Body.Position;
        }

        private void UpdateCell(Entity swarmer)
        {
            int i = GetGridX(swarmer.SwarmPosition.X);
            int j = GetGridY(swarmer.SwarmPosition.Y);

            if (swarmer.SwarmCellI == i && swarmer.SwarmCellJ == j)
            {
                return;
            }

            // Clear the old one
            Grid[swarmer.SwarmCellI][swarmer.SwarmCellJ].Remove(swarmer);

            if (Grid[swarmer.SwarmCellI][swarmer.SwarmCellJ].Count == 0)
            {
                Grid[swarmer.SwarmCellI].Remove(swarmer.SwarmCellJ);

                if (Grid[swarmer.SwarmCellI].Count == 0)
                {
                    Grid.Remove(swarmer.SwarmCellI);
                }
            }

            // Add the new one
            if (!Grid.ContainsKey(i))
            {
                Grid[i] = new Dictionary<int, List<Entity>>();
            }

            if (!Grid[i].ContainsKey(j))
            {
                // New cells are given room for 10 entities.
                Grid[i][j] = new List<Entity>(10);
            }

            Grid[i][j].Add(swarmer);

            // Update the cell coordinates
            swarmer.SwarmCellI = i;
            swarmer.SwarmCellJ = j;
        }

        private void SetGoal(Entity swarmer)
        {
            // Some character classes opt out, keeping whatever goal they already have.
            if (swarmer.Type == EntityType.CHARACTER && swarmer.Character.Class.SwarmDisableSetGoal)
            {
                return;
            }

            // Set the target to the nearest friend
            if (swarmer.FindCharacter != null)
            {
                swarmer.SwarmGoal = swarmer.FindCharacter.Position;
            }
        }

        /// <summary>
        /// All neighbor lists are gathered in a first pass, before any member moves, so every
        /// member sees the same snapshot this frame.
        /// </summary>
        public void Update()
        {
            float time = (float)Engine.instance.Time;

            // Clear the neighbors
            for (int i = 0; i < Groups.Count; ++i)
            {
                SwarmGroup group = Groups[i];

                for (int j = 0; j < group.Entities.Count; ++j)
                {
                    Entity swarmer = group.Entities[j];

                    // If the entity is stunned, don't bother finding neighbors
                    if (swarmer.StunTime > time)
                    {
                        continue;
                    }

                    // This check reads the Character's flag, while the force pass reads the
                    // entity's own SwarmBehaviorEnabled.
                    if (swarmer.Character.SwarmBehaviorEnabled)
                    {
                        FindCohesionNeighbors(group, swarmer);
                        FindSeparationNeighbors(group, swarmer);
                        FindAlignmentNeighbors(group, swarmer);
                    }
                }
            }

            // Enumerate over all entities in all groups and calculate new velocities
            for (int i = 0; i < Groups.Count; ++i)
            {
                SwarmGroup group = Groups[i];

                for (int j = 0; j < group.Entities.Count; ++j)
                {
                    Entity swarmer = group.Entities[j];

                    // If the entity is stunned, then they shouldn't be responsive to the 'invisible
                    // hands' from flocking around.
                    if (swarmer.StunTime > time)
                    {
                        continue;
                    }

                    // If the swarm is enabled, then have the entity actually swarm
                    if (swarmer.SwarmBehaviorEnabled)
                    {
                        // Set a goal, usually pointing towards their target
                        SetGoal(swarmer);

                        // For the current swarmer, look at all of their neighbors and calculate
                        // new velocities.
                        CalculateForces(group, swarmer);

                        // Move the unit, but don't move our actual body's position yet
                        MoveSwarmer(swarmer);
                    }
                    else
                    {
                        // If the swarm is disabled, then just assume the final position and
                        // move on
                        swarmer.SwarmPosition = swarmer.Position;
                    }

                    // Update its cell
                    UpdateCell(swarmer);
                }

                /**
                 * Swarms can fire randomly, but if someone opens fire make the whole swarm fire
                 */
                if (group.NextFireTime < time && group.Entities.Count > 0)
                {
                    Entity swarmer = group.Entities[MiscFunc.mRandom.Next(group.Entities.Count)];

                    // Can only open fire if the swarmer is not stunned
                    if (swarmer.StunTime < time &&
                        swarmer.FindCharacter != null &&
                        Vector2.Distance(swarmer.FindCharacter.Position, swarmer.Position) < 5)
                    {
                        WeaponsFunc.Fire(swarmer, swarmer.Inventory.Items[InventorySlot.WEAPON_1]);
                        group.NextFireTime = time + swarmer.Character.Class.SwarmFireRate;
                    }                   
                }
            }
        }
    }
}
