/*
 * Simulates a pool of fluid particles (slime, gasoline and napalm) as a density-and-pressure
 * particle system. The particles collide with the physics world's fixtures, stick to entities,
 * catch fire and deal damage. Live particles are bucketed in a sparse two-level dictionary grid
 * keyed by cell column, then row, and that grid drives the neighbour, collision, explosion and
 * ignition queries. Update runs fixed phases in order: reset and find neighbours, gather nearby
 * fixtures, sum densities, sum pairwise forces into deltas, resolve collisions, expire particles,
 * move and rebucket, then run per-particle timers for ignition and damage. The per-index arrays,
 * the grid and ActiveParticles are shared across these phases. Pin and UnPin keep each entity's
 * ParticlesAffecting list and NumSlimeParticles count in step. Killed particles are queued and
 * dropped from ActiveParticles only at the end of Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Medusa.Physics.Collision;
using Medusa.Physics.Collision.Shapes;
using Medusa.Physics.Common;
using Medusa.Physics.Dynamics;

namespace Medusa
{
  public class FluidSimulation
  {

    /// <summary>
    /// Seconds between CheckLifespans runs; Update compares NextTimeToLiveCheck with the current
    /// time and pushes it forward by this amount.
    /// </summary>
    public float TimeToLiveCheckDelay = 0.1f;
    /// <summary>
    /// Number of leading ActiveParticles entries that the Update loops visit. CreateParticle
    /// increments it, and the end of Update subtracts the number of queued removals.
    /// </summary>
    private int numActiveParticles;

    public int NumActiveParticles { get { return numActiveParticles; } }

    /// <summary>
    /// Size of the particle pool; Particles, deltas, scaledPositions and scaledVelocities are all
    /// allocated to this length and indexed by Particle.Index.
    /// </summary>
    public const int MAX_PARTICLES = 500;
    //Max number of neighbors to search in a stack
    public const int MAX_NEIGHBORS = 100;
    /// <summary>
    /// World units per grid cell. For example, x = 3.5 gives cell floor(1.75) = 1, and x = -0.5
    /// gives cell -1. Because the interaction range RADIUS (1.8) is below this, any interacting
    /// neighbour lies within the 3x3 block of cells that FindNeighbors scans.
    /// </summary>
    public const float CELL_SIZE = 2f;
    /// <summary>
    /// Interaction range in world units; dividing IDEAL_RADIUS by it gives MULTIPLIER, about 27.78,
    /// so 1.8 world units become 50 scaled units.
    /// </summary>
    public const float RADIUS = 1.8f;
    //viscosity influences the flow
    //The simulation remains stable even for fairly high viscosity
    //repel/fight back the motion
    public const float VISCOSITY = 0.004f;
    /// <summary>
    /// Interaction range in the scaled space used by CalculatePressure and CalculateForce;
    /// neighbours at or beyond it contribute nothing.
    /// </summary>
    public const float IDEAL_RADIUS = 50.0f;
    /// <summary>
    /// Written as a literal equal to IDEAL_RADIUS squared (50 x 50), so it must be changed together
    /// with IDEAL_RADIUS.
    /// </summary>
    public const float IDEAL_RADIUS_SQ = 2500.0f;
    public const float MULTIPLIER = IDEAL_RADIUS / RADIUS;
    /// <summary>
    /// Fixed step that only scales the viscosity term in CalculateForce; actual motion is scaled by
    /// world.SlowMo instead.
    /// </summary>
    public const float DT = 1 / 60f;
    /// <summary>
    /// Upper clamps on the pressure terms of particles that are not ignited, applied in
    /// CalculateForce. MAX_PRESSURE is also reused as the near-density multiplier when two
    /// particles of different types meet.
    /// </summary>
    public const float MAX_PRESSURE = 0.8f;
    public const float MAX_PRESSURE_NEAR = 1.6f;
    //regular grid to spare memory
    public Dictionary<int, Dictionary<int, List<int>>> Grid;

    /// <summary>
    /// Indices of particles currently simulated; entries are added by CreateParticle and removed by
    /// value at the end of Update.
    /// </summary>
    public List<int> ActiveParticles;

    /// <summary>
    /// Per-particle displacement for this frame, in world units. PrepareSimulation zeroes it,
    /// CalculateForce accumulates into it, ResolveCollision clears it on contact, and MoveParticle
    /// applies it.
    /// </summary>
    private Vector2[] deltas;
    /// <summary>
    /// Positions and velocities multiplied by MULTIPLIER, filled in PrepareSimulation and read by
    /// the pressure and force passes.
    /// </summary>
    private Vector2[] scaledPositions;
    private Vector2[] scaledVelocities;

    /// <summary>
    /// Preallocated pool; a slot is reused rather than reallocated, and its Alive flag marks
    /// whether it is in play.
    /// </summary>
    public Particle[] Particles;


    private World world;

    private Random random;

    /// <summary>
    /// Box around the camera, rebuilt each Update; only fixtures overlapping it are handed to
    /// particles for collision tests.
    /// </summary>
    private AABB simulationAABB;

    private Vector2 halfScreen;
    /// <summary>
    /// Indices queued by KillParticle; they are removed from ActiveParticles only after the Update
    /// loops finish, so the loops can index ActiveParticles without shifting entries.
    /// </summary>
    private List<int> particlesToRemove;

    /// <summary>
    /// Engine time captured at the start of Update; ignition and lifespan timers are compared
    /// against it.
    /// </summary>
    private float time;
    public float Time { get { return time; } }

    public float NextTimeToLiveCheck;

    // get the horizontal start location (in grid coordinates) of a particle
    public int GetGridX(float x) { return (int)(Math.Floor(x / CELL_SIZE)); }
    // get the vertical start location (in grid coordinates) of a particle
    public int GetGridY(float y) { return (int)(Math.Floor(y / CELL_SIZE)); }

    /// <summary>
    /// Engine time after which the slime hit and damage sounds may play again. LastSlimeSoundEnt
    /// stops the hit sound from repeating on the entity that last triggered it.
    /// </summary>
    public double NextSlimeSound = 0;
    public Entity LastSlimeSoundEnt;

    /// <summary>
    /// Engine time after which the ignition sound may play again; IgniteParticle pushes it two
    /// seconds ahead each time the sound plays.
    /// </summary>
    double NextIgniteSound = 0;

    /// <summary>
    /// Create Simulator with world bounds
    /// </summary>
    public FluidSimulation(World world)
    {
      // Every pool slot is created up front with its Index equal to its array position and its own
      // Light. ScreenManager.instance and its settings must therefore exist before construction.
      this.world = world;
      ActiveParticles = new List<int>(MAX_PARTICLES);
      Particles = new Particle[MAX_PARTICLES];

      for (int i = 0; i < MAX_PARTICLES; i++)
      {
        Particles[i] = new Particle(Vector2.Zero, Vector2.Zero, false);
        Particles[i].Index = i;
        Particles[i].Light = new Light(ScreenManager.instance.SingleplayerSettings.FluidLight);
      }

      particlesToRemove = new List<int>(MAX_PARTICLES);

      deltas = new Vector2[MAX_PARTICLES];
      scaledPositions = new Vector2[MAX_PARTICLES];
      scaledVelocities = new Vector2[MAX_PARTICLES];
      // The grid starts empty; particles are inserted only when CreateParticle brings them to
      // life.
      Grid = new Dictionary<int, Dictionary<int, List<int>>>();
      random = new Random();
    }

    #region Public Methods
    /// <summary>
    /// Each stuck particle removes 3% of movement, floored at zero. For example, 10 particles give
    /// 1 - 0.3 = 0.7, 33 give 0.01, and 34 give -0.02, which clamps to 0.
    /// </summary>
    public static float GetCryogelMovementFactor(Entity ent)
    {
      return Math.Max(1f - ent.NumSlimeParticles * 0.03f, 0f);
    }

    /// <summary>
    /// Seconds a new particle lives, added to engine time in CreateParticle. The four fluid types
    /// get 6, and any other type gets 2.
    /// </summary>
    public float GetParticleLifespan(ParticleType type)
    {
      switch (type)
      {
        case ParticleType.BlueSlime:
          return 6;
        case ParticleType.GreenSlime:
          return 6;
        case ParticleType.Gasoline:
          return 6;
        case ParticleType.Napalm:
          return 6;
        default:
          return 2;
      }
    }

    /// <summary>
    /// Scans the 3x3 block of cells around the particle's recorded CellI and CellJ. Those are set
    /// by the last MoveParticle, so the block reflects the grid as it stood after the previous
    /// move. Missing columns or rows are skipped through TryGetValue. Dead particles and the
    /// particle itself are excluded. Reaching MAX_NEIGHBORS returns at once, leaving later cells
    /// unscanned, so which neighbours are kept depends on cell and list order.
    /// </summary>
    private void FindNeighbors(Particle particle)
    {
      particle.NeighborCount = 0;

      //We'll visit 9 cells
      for (int i = -1; i < 2; i++)
      {
        int cellI = (particle.CellI) + i;
        Dictionary<int, List<int>> cell;
        if (!Grid.TryGetValue(cellI, out cell)) continue;
        for (int j = -1; j < 2; j++)
        {
          int cellJ = particle.CellJ + j;
          List<int> neighbors;
          if (!cell.TryGetValue(cellJ, out neighbors)) continue;
          for (int k = 0; k < neighbors.Count; k++)
          {
            var neighbor = Particles[neighbors[k]];
            //ignore dead and self particles
            if (!neighbor.Alive || neighbor.Index == particle.Index) continue;
            particle.Neighbors[particle.NeighborCount] = neighbor.Index;
            particle.NeighborCount++;
            if (particle.NeighborCount >= MAX_NEIGHBORS) return;
          }
        }
      }


    }

    /// <summary>
    /// Resets per-frame state for one particle before any pressure or force is summed: neighbours,
    /// scaled copies, the fixture count, the delta and both densities. P and PNear are cleared
    /// through the array, which holds the same object as the local reference.
    /// </summary>
    private void PrepareSimulation(int index)
    {
      Particle particle = Particles[index];
      FindNeighbors(particle);
      scaledPositions[index] = particle.Position * MULTIPLIER;
      scaledVelocities[index] = particle.Velocity * MULTIPLIER;
      particle.NumFixturesToTest = 0;
      deltas[index] = Vector2.Zero;
      Particles[index].P = 0;
      Particles[index].PNear = 0;
      particle.OldPosition = particle.Position;
    }

    /// <summary>
    /// Asks the world for fixtures overlapping the camera box, and for each one walks the grid
    /// cells under that fixture's own bounding box. The fixture is appended to the candidate list
    /// of every particle in those cells. This must run after PrepareSimulation, which zeroes
    /// NumFixturesToTest. Returning true from the callback keeps the query going.
    /// </summary>
    private void PrepareCollisions()
    {
      world.QueryAABB(fixture =>
        {
          if (fixture == null) return true;

          AABB aabb;
          Transform transform;
          fixture.Body.GetTransform(out transform);

          fixture.Shape.ComputeAABB(out aabb, ref transform, 0);
          int startGridX = GetGridX(aabb.LowerBound.X);
          int startGridY = GetGridY(aabb.LowerBound.Y);

          // Adding one makes the upper cell inclusive under the < loops. For example, bounds from
          // x = 1.0 to x = 4.5 give cells 0 through 2.
          int endGridX = GetGridX(aabb.UpperBound.X) + 1;
          int endGridY = GetGridY(aabb.UpperBound.Y) + 1;

          for (int i = startGridX; i < endGridX; i++)
          {
            Dictionary<int, List<int>> collisionGridX;

            if (!Grid.TryGetValue(i, out collisionGridX)) continue;

            for (int j = startGridY; j < endGridY; j++)
            {
              List<int> collisionGridY;
              if (!collisionGridX.TryGetValue(j, out collisionGridY)) continue;
              for (int k = 0; k < collisionGridY.Count; k++)
              {
                Particle particle = Particles[collisionGridY[k]];
                // Each particle keeps at most 20 candidate fixtures; further fixtures in the same
                // frame are ignored for that particle.
                if (particle.NumFixturesToTest >= 20) continue;
                particle.FixturesToTest[particle.NumFixturesToTest] = fixture;
                particle.NumFixturesToTest++;
              }
            }
          }

          return true;

        }, ref simulationAABB);
    }

    /// <summary>
    /// Sums two density terms over the neighbours within IDEAL_RADIUS in scaled space, using q = 1
    /// - d / 50. For example, d = 25 gives q = 0.5, adding 0.25 to P and 0.125 to PNear. Each
    /// distance is stored in the neighbour's slot for CalculateForce. Out-of-range slots get
    /// float.MaxValue so that the force loop skips them. Each particle of a pair accumulates its
    /// own sum when its own index is processed.
    /// </summary>
    private void CalculatePressure(int index)
    {
      //We copy reference for efficiency
      Particle particle = Particles[index];
      //look for particles in the Neighborhood
      for (int i = 0; i < particle.NeighborCount; i++)
      {
        Particle neighbor = Particles[particle.Neighbors[i]];

        // Vector from this particle to the neighbour in scaled units.
        Vector2 dP = scaledPositions[particle.Neighbors[i]] - scaledPositions[index];
        float dPL2 = dP.LengthSquared();

        //This Calculates the Densities
        if (dPL2 < IDEAL_RADIUS_SQ)
        {
          particle.Distances[i] = (float)Math.Sqrt(dPL2);
          float q = 1 - particle.Distances[i] / IDEAL_RADIUS;
          //We Update the density
          particle.P += q * q;
          //near density field.
          particle.PNear += q * q * q;

          //Ignite our inactive particle
          if (neighbor.Ignited&&particle.Flammable&&!particle.Ignited)
          {
            // Contact between a burning particle and a flammable one multiplies the density
            // accumulated so far by 2.5. The ignition is scheduled only when IgniteAt is 0, so a
            // pending ignition is not pushed back.
            particle.P *= 2.5f;
            particle.PNear *= 2.5f;
            if (particle.IgniteAt == 0) IgniteParticle(particle, MiscFunc.RandomBetween(0.04f, 0.1f));
          }
          //Ignite the inactive neighbor
          if (particle.Ignited && neighbor.Flammable && !neighbor.Ignited)
          {
            // The neighbour's densities are changed here too. This works because all P and PNear
            // values are reset before any pressure pass and are read only in CalculateForce.
            neighbor.P *= 2.5f;
            neighbor.PNear *= 2.5f;
            if (neighbor.IgniteAt == 0) IgniteParticle(neighbor, MiscFunc.RandomBetween(0.04f, 0.1f));
          }
          if (neighbor.Type != particle.Type)
          {
            // Mixing types raises density by 20% and scales near density by MAX_PRESSURE (0.8),
            // again applied to the running totals rather than to one pair's share.
            particle.P *= 1.2f;
            particle.PNear *= MAX_PRESSURE;
          }
        }
        else
        {
          particle.Distances[i] = float.MaxValue;
        }
      }
    }

    /// <summary>
    /// Turns densities into pairwise displacements. For each neighbour in range, f = q(p + pNear q)
    /// / (2d) acts along dP, and a viscosity term opposes the relative velocity. The result is
    /// added to the neighbour's delta and subtracted from this particle's delta, with both scaled
    /// back to world units by dividing by MULTIPLIER. The pass reads P values finished in the
    /// pressure pass, so every CalculatePressure call must complete first.
    /// </summary>
    private void CalculateForce(int index)
    {
      //We copy reference for efficiency
      Particle particle = Particles[index];

      float p = particle.P;
      float pNear = particle.PNear;

      if (!particle.Ignited)
      {
        //Quick and dirty hack! :)
        p = Math.Min((particle.P - 5) / 2.0f, MAX_PRESSURE);
        // For unignited particles, pressure is shifted and clamped. P = 3 gives (3 - 5) / 2 = -1,
        // which pulls neighbours together. P = 7 gives 1, clamped to 0.8, and near pressure is
        // capped at 1.6. Ignited particles keep their raw, unclamped densities, so they push apart
        // harder.
        pNear = Math.Min(particle.PNear / 2.0f, MAX_PRESSURE_NEAR);
      }

      Vector2 step = Vector2.Zero;
      for (int i = 0; i < particle.NeighborCount; i++)
      {
        Particle neighbor = Particles[particle.Neighbors[i]];
        Vector2 dP = scaledPositions[particle.Neighbors[i]] - scaledPositions[index];

        if (particle.Distances[i] < IDEAL_RADIUS)
        {
          float ratio = particle.Distances[i] / IDEAL_RADIUS;
          float q = 1 - ratio;
          //Calculate whole bracket
          float f = q * (p + (pNear * q)) / (2 * particle.Distances[i]);
          Vector2 scaledForce = dP * f;
          Vector2 dVNorm = scaledVelocities[particle.Neighbors[i]] - scaledVelocities[index];

          // Viscosity uses the relative velocity in scaled units, weighted by closeness q and the
          // fixed DT step.
          f = VISCOSITY * q * DT;
          scaledForce -= (dVNorm * f);

          //Sum for center particle first part
          deltas[particle.Neighbors[i]] += (scaledForce / MULTIPLIER);
          //Sum to particle Near particle after loop (dP is a vector)
          step -= scaledForce;
        }

      }
      deltas[index] += step / MULTIPLIER;
    }

    /// <summary>
    /// A pinned particle is snapped to its anchor on the entity's body and skips fixture tests.
    /// Otherwise each candidate fixture is tested at the predicted point (position plus velocity
    /// plus delta). On a hit, the current position is projected to the fixture surface and nudged
    /// 0.05 outward. HandleParticleInteraction's result then scales a reflection of the velocity.
    /// </summary>
    private void ResolveCollision(int index)
    {
      Particle particle = Particles[index];

      if (particle.PinToEntity != null)
      {
        particle.Position = particle.PinToEntity.Body.GetWorldPoint(particle.PinLocalPoint);
        return;
      }

      for (int i = 0; i < particle.NumFixturesToTest; i++)
      {
        Fixture fixture = particle.FixturesToTest[i];
        // The prediction is recomputed per fixture, so a projection made by an earlier fixture in
        // this loop moves the point tested for later ones.
        Vector2 location = particle.Position + particle.Velocity + deltas[index];
        if (!fixture.TestPoint(ref location)) continue;
        Body body = fixture.Body;
        Vector2 surfacePoint = Vector2.Zero;
        Vector2 normal = Vector2.Zero;

        if (fixture.ShapeType == ShapeType.Polygon)
        {
          //if the fixture is polygon
          PolygonShape shape = fixture.Shape as PolygonShape;
          Transform transform;
          body.GetTransform(out transform);

          for (int k = 0; k < shape.Vertices.Length; k++)
          {
            particle.CollisionVertices[k] = MathUtils.Multiply(ref transform, shape.Vertices[k]);
            //normals are computed then
            particle.CollisionNormals[k] = MathUtils.Multiply(ref transform.R, shape.Normals[k]);
          }

          // finding deep point assuming edge is vertex 0 and 1
          float deepDistance = 9999999.0f;
          // For an inside point, the dot product of each world-space edge normal with (vertex -
          // position) is the distance to that edge's line. The smallest one marks the nearest
          // edge, and surfacePoint is the foot of the perpendicular onto it.
          for (int k = 0; k < shape.Vertices.Length; k++)
          {
            // get ditance between vertex and particle (math.dot because vectors are normalized)
            float distance = Vector2.Dot(particle.CollisionNormals[k], particle.CollisionVertices[k] - particle.Position);
            // get deeper point between surface points
            if (distance < deepDistance)
            {
              // setup for normal and deep point
              deepDistance = distance;
              surfacePoint = particle.CollisionNormals[k] * distance + particle.Position;
              normal = particle.CollisionNormals[k];
            }
          }
          particle.Position = surfacePoint + 0.05f * normal;
        }

        else if (fixture.ShapeType == ShapeType.Circle)
        {
          CircleShape shape = fixture.Shape as CircleShape;

          // The circle's centre is taken as the shape's local offset added to the body position.
          Vector2 cc = shape.Position + body.Position;

          Vector2 delta = particle.Position - cc;
          normal = delta;
          normal.Normalize();
          // Rescales the centre-to-particle vector to the radius, so that cc + delta lies on the
          // circle on the particle's side.
          delta *= shape.Radius / delta.Length();

          surfacePoint = cc + delta;

          particle.Position = surfacePoint + 0.05f * normal;
        }

        float normalVelocity = HandleParticleInteraction(particle, fixture);

        // With factor k, the normal component of velocity becomes 1 - 1.2k of itself, then the
        // whole vector is scaled by 0.85. For k = 1 the normal part reverses at 0.2, and for k = 2
        // it reverses at 1.4. A factor of 0 leaves velocity unchanged.
        if (normalVelocity > 0)
        {
          //Lets reduce the velocity vector if it hits something
          //projection of velocity in the direction of the normal
          particle.Velocity = (particle.Velocity - normalVelocity * 1.2f * Vector2.Dot(particle.Velocity, normal) * normal) * 0.85f;
        }
        //stop the velocity vector
        deltas[index] = Vector2.Zero;
      }

    }

    private void MoveParticle(int index)
    {
      //The new position impacted by deltas
      Particle particle = Particles[index];

      // The cell is taken from the position before this frame's move, so the grid and CellI/CellJ
      // trail the particle's actual position by one step.
      int cellI = GetGridX(particle.Position.X);
      int cellJ = GetGridY(particle.Position.Y);

      // world.SlowMo scales both the delta and the velocity step; the delta is also added into
      // velocity, so pressure pushes persist into later frames.
      float slow = world.SlowMo;
      particle.Velocity += (deltas[index] * slow);
      particle.Position += (deltas[index] * slow);

      particle.Position += (particle.Velocity * slow);


      //Particle is still in the same grid, no need of a grid update
      if (particle.CellI == cellI && particle.CellJ == cellJ)
      {
        return;
      }

      // The direct indexers assume the particle is listed under its recorded cell. CreateParticle
      // and earlier moves maintain this, and a missing key would throw KeyNotFoundException.
      Grid[particle.CellI][particle.CellJ].Remove(index);

      // Empty lists and rows are pruned so that grid lookups elsewhere can treat a missing key as
      // an empty cell.
      if (Grid[particle.CellI][particle.CellJ].Count==0)
      {
        Grid[particle.CellI].Remove(particle.CellJ);
        if (Grid[particle.CellI].Count == 0)
        {
          Grid.Remove(particle.CellI);
        }
      }

      if (!Grid.ContainsKey(cellI))
      {
        Grid[cellI] = new Dictionary<int, List<int>>();
      }

      if (!Grid[cellI].ContainsKey(cellJ))
      {
        Grid[cellI][cellJ] = new List<int>(20);
      }
      Grid[cellI][cellJ].Add(index);
      particle.CellI = cellI;
      particle.CellJ = cellJ;

    }

    /// <summary>
    /// Revives up to numParticlesToSpawn dead pool slots, taken in array order. The LINQ query runs
    /// lazily as the foreach advances. Each particle gets a random offset of x in [-1, 1) and y in
    /// [-0.5, 0.5), the given velocity, a lifespan from GetParticleLifespan, type colours and
    /// flammability. It is then inserted into the grid and ActiveParticles. Types outside the four
    /// fluids keep the Color and Light.Color left from the slot's previous use.
    /// </summary>
    public void CreateParticle(ParticleType type, Vector2 position, Vector2 force, int numParticlesToSpawn = 4, Entity owner = null)
    {
      SingleplayerSettings settings = ScreenManager.instance.SingleplayerSettings;

      float lifespan = GetParticleLifespan(type);
      float engineTime = (float)Engine.instance.Time;

      var dormantParticles = Particles.Where(particle => !particle.Alive).Take(numParticlesToSpawn);
      foreach (Particle dormantParticle in dormantParticles)
      {
        if (numActiveParticles >= MAX_PARTICLES) continue;
        var randomPos = new Vector2((float)(random.NextDouble() * 2 - 1), (float)(random.NextDouble() - 0.5f));
        dormantParticle.Type = type;
        dormantParticle.Position = position + randomPos;
        dormantParticle.Velocity = force;
        dormantParticle.Alive = true;
        Dictionary<int, List<int>> oldCellX;
        List<int> oldCell;
        // KillParticle leaves a dead particle listed in its last cell, so that stale entry is
        // removed and pruned here before the new cell is computed.
        if (Grid.TryGetValue(dormantParticle.CellI, out oldCellX) && oldCellX.TryGetValue(dormantParticle.CellJ, out oldCell) && oldCell.Remove(dormantParticle.Index))
        {
          if (oldCell.Count == 0)
          {
            oldCellX.Remove(dormantParticle.CellJ);
            if (oldCellX.Count == 0) Grid.Remove(dormantParticle.CellI);
          }
        }
        dormantParticle.CellI = GetGridX(dormantParticle.Position.X);
        dormantParticle.CellJ = GetGridY(dormantParticle.Position.Y);
        dormantParticle.DieAt = engineTime + lifespan;
        dormantParticle.Light.IsEnabled = true;
        dormantParticle.Owner = owner;

        if (dormantParticle.Type == ParticleType.GreenSlime)
        {
          dormantParticle.Light.Color = settings.GreenSlimeLightColor;
          dormantParticle.Color = settings.GreenSlimeColor;
          dormantParticle.Flammable = false;
        }
        else if (dormantParticle.Type == ParticleType.BlueSlime)
        {
          dormantParticle.Light.Color = settings.BlueSlimeLightColor;
          dormantParticle.Color = settings.BlueSlimeColor;
          dormantParticle.Flammable = false;
        }
        else if (dormantParticle.Type == ParticleType.Gasoline)
        {
          dormantParticle.Light.Color = settings.GasolineLightColor;
          dormantParticle.Color = Color.Lerp(settings.GasolineColorA, settings.GasolineColorB, MiscFunc.RandomBetween(0f, 1f));
          dormantParticle.Flammable = true;
        }
        else if (dormantParticle.Type == ParticleType.Napalm)
        {
          dormantParticle.Light.Color = settings.NapalmLightColor;
          dormantParticle.Color = Color.Lerp(settings.NapalmColorA, settings.NapalmColorB, MiscFunc.RandomBetween(0f, 1f));
          dormantParticle.Flammable = true;
        }

        if (!Grid.ContainsKey(dormantParticle.CellI))
        {
          Grid[dormantParticle.CellI] = new Dictionary<int, List<int>>();
        }
        if (!Grid[dormantParticle.CellI].ContainsKey(dormantParticle.CellJ))
        {
          Grid[dormantParticle.CellI][dormantParticle.CellJ] = new List<int>();

        }
        Grid[dormantParticle.CellI][dormantParticle.CellJ].Add(dormantParticle.Index);
        ActiveParticles.Add(dormantParticle.Index);
        numActiveParticles++;
      }

    }

    /// <summary>
    /// Applies the effect of hitting an entity and returns the bounce factor used by
    /// ResolveCollision. It returns 0 for fluid-ignoring entities and projectiles, 2 for children
    /// of system shields, and 1 otherwise. Body.UserData is cast to Entity without a null check.
    /// Gasoline never pins through this method: it is missing from both pin conditions and excluded
    /// from the level branch.
    /// </summary>
    private float HandleParticleInteraction(Particle particle, Fixture fixture)
    {
      Entity entity = fixture.Body.UserData as Entity;

      if (entity.Type == EntityType.OBJECT)
      {
        GameObject obj = entity.GameObject;
        if (obj.Class.IgnoreFluid) return 0;
        if (obj.Class.Type == GameObjectType.SHIELD) return 1; // Stop the particle
        if (obj.Class.Type == GameObjectType.SYSTEM_CHILD && obj.Parent != null && obj.Parent.GameObject != null && obj.Parent.GameObject.Class.Type == GameObjectType.SYSTEM_SHIELD) return 2;

        if (obj.Projectile)
        {
          // If the particle is flammable, a projectile ignites it
          if (particle.Type == ParticleType.Gasoline || particle.Type == ParticleType.Napalm)
          {
            // A delay of -1 sets IgniteAt one second before the current simulation time, so the
            // next Update pass ignites the particle.
            IgniteParticle(particle, -1);
          }

          // Bounce projectile off particle
          Vector2 tangent = random.Next(0, 2) == 0 ? new Vector2(-obj.Body.LinearVelocity.Y, obj.Body.LinearVelocity.X) : //counter-clockwise
          new Vector2(obj.Body.LinearVelocity.Y, -obj.Body.LinearVelocity.X); // clockwise

          Vector2 newVelocity = (tangent + obj.Body.LinearVelocity) * 0.005f;

          particle.Velocity = newVelocity;
          return 0;
        }

        // Because && binds tighter than ||, blue slime sticks only to objects with a nonzero Team,
        // while green slime and napalm stick to any object.
        if (particle.Type == ParticleType.BlueSlime && obj.Team != 0 || (particle.Type == ParticleType.GreenSlime || particle.Type == ParticleType.Napalm))
        {
          // if this is an enemy object, pin this particle to the entity
          Pin(entity, particle, fixture.Body.GetLocalPoint(particle.Position));
        }
      }
      else if (entity.Type == EntityType.CHARACTER)
      {
        Character character = entity.Character;
        if (character.Class.IgnoreFluid) return 0;
        // Same rule for characters, except that blue slime needs Team == 1.
        if (particle.Type == ParticleType.BlueSlime && character.Team == 1 || (particle.Type == ParticleType.GreenSlime || particle.Type == ParticleType.Napalm))
        {
          // this is an enemy object
          Pin(entity, particle, fixture.Body.GetLocalPoint(particle.Position));
        }

      }
      else if (particle.Type != ParticleType.Gasoline)
      {
        // This is anything but a character or an object - it is either a level or a door.
        // Usually a level, because doors shouldn't be here

        if (entity.ParticlesAffecting == null) entity.ParticlesAffecting = new List<int>(MAX_NEIGHBORS);

        Pin(entity, particle, fixture.Body.GetLocalPoint(particle.Position));
      }

      // The hit sound plays at most once a second, and only for an entity that differs from both
      // this particle's last hit and the last entity that played it.
      if (entity != particle.LastHitEntity && NextSlimeSound < Engine.instance.Time && LastSlimeSoundEnt != entity)
      {
        Engine.instance.PlaySound("Combat_M_SlimeGun_Shot", entity, particle.Position);
        NextSlimeSound = Engine.instance.Time + 1;
        LastSlimeSoundEnt = entity;
      }
      particle.LastHitEntity = entity;
      return 1; // Default, bounce
    }

    /// <summary>
    /// Scans every cell under the square that bounds the circle. Each particle inside the radius is
    /// unpinned, its velocity is replaced by an outward push of min(0.1 r² / d², maxForce), and
    /// gasoline or napalm is set alight. For example, r = 4 and d = 2 give 0.1 x 16 / 4 = 0.4
    /// before the cap.
    /// </summary>
    public void HandleExplosion(Vector2 position, float radius, float maxForce)
    {
      int startGridX = GetGridX(position.X - radius);
      int startGridY = GetGridY(position.Y - radius);
      int endGridX = GetGridX(position.X + radius);
      int endGridY = GetGridY(position.Y + radius);
      float radSqr = radius * radius;

      // The end cell is inclusive here, so every cell the radius touches is checked.
      for (int i = startGridX; i <= endGridX; i++)
      {
        Dictionary<int, List<int>> collisionGridX;

        if (!Grid.TryGetValue(i, out collisionGridX)) continue;

        for (int j = startGridY; j <= endGridY; j++)
        {
          List<int> collisionGridY;
          if (!collisionGridX.TryGetValue(j, out collisionGridY)) continue;
          for (int k = 0; k < collisionGridY.Count; k++)
          {
            var particle = Particles[collisionGridY[k]];
            var particlePos = particle.Position;
            var disVec = particlePos - position;
            // Despite its name this holds the squared distance, compared against radSqr and used
            // directly in the force ratio.
            float distance = disVec.LengthSquared();
            if (distance < radSqr)
            {
              float force = Math.Min((radSqr / distance) * 0.1f, maxForce);
              if (particle.PinToEntity != null)
                UnPin(particle);
              particle.Velocity = Vector2.Normalize(disVec) * force;
              if (particle.Type == ParticleType.Gasoline || particle.Type == ParticleType.Napalm)
              {
                IgniteParticle(particle, -1);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Sticks a particle to an entity at a body-local point. Pinning is refused when the entity is
    /// the particle's owner or a child of it, when the particle is under 0.2 s old, when the UnPin
    /// cooldown is still running, or when the entity has ResistSlime. NumSlimeParticles is set from
    /// the list count so that the two stay equal. Because ResolveCollision returns early for pinned
    /// particles, collisions do not pin an already pinned particle again.
    /// </summary>
    public void Pin(Entity ent, Particle particle, Vector2 localPoint)
    {
      if (particle.Owner == ent)
        return;
      if (particle.Owner != null && particle.Owner == ent.Parent)
        return;
      if (particle.Time < 0.2f || particle.NextPinAt > Engine.instance.Time)
        return;

      if (ItemsFunc.HasPowerup(ent, PowerupEffectType.ResistSlime)) return;
      if (ent.ParticlesAffecting == null)
        ent.ParticlesAffecting = new List<int>(MAX_NEIGHBORS);

      particle.PinToEntity = ent;
      particle.PinLocalPoint = localPoint;
      ent.ParticlesAffecting.Add(particle.Index);
      ent.NumSlimeParticles = ent.ParticlesAffecting.Count;
    }

    /// <summary>
    /// Detaches a particle and keeps its entity's list and count in step. It also starts a
    /// two-second cooldown before Pin will accept the particle again, which applies even when the
    /// particle was not pinned.
    /// </summary>
    public void UnPin(Particle particle)
    {
      if (particle.PinToEntity != null && particle.PinToEntity.ParticlesAffecting != null && particle.PinToEntity.ParticlesAffecting.Contains(particle.Index))
      {
        particle.PinToEntity.ParticlesAffecting.Remove(particle.Index);
        particle.PinToEntity.NumSlimeParticles = particle.PinToEntity.ParticlesAffecting.Count;
      }

      particle.PinToEntity = null;

      particle.NextPinAt = (float)Engine.instance.Time + 2;
    }

    /// <summary>
    /// Repeatedly scans the first min(count, numParticles) entries, each succeeding with
    /// probability chanceToShake. The first success either drops an entry whose particle no longer
    /// sticks to this entity, or unpins the particle with a 0.5 kick in a random direction. The
    /// scan then restarts on the shortened list. It ends when a full scan makes no change, so
    /// numParticles bounds each scan's window rather than the total shaken. A chance of 1 or more
    /// empties the list.
    /// </summary>
    public void ShakeParticles(Entity ent, int numParticles, float chanceToShake)
    {
      if (ent.ParticlesAffecting == null)
      {
        ent.ParticlesAffecting = new List<int>();
      }

      bool stop = false;
      while (!stop)
      {
        var shook = false;
        for (int i = 0, cap = Math.Min(ent.ParticlesAffecting.Count, numParticles); i < cap; i++)
        {
          if (MiscFunc.mRandom.NextDouble() >= chanceToShake) continue;

          var particle = Particles[ent.ParticlesAffecting[i]];
          if (particle.PinToEntity != ent)
          {
            ent.ParticlesAffecting.RemoveAt(i);
            shook = true;
            break;
          }

          float angle = MiscFunc.RandomBetween(-MathHelper.Pi, MathHelper.Pi);
          particle.Velocity += new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * 0.5f;

          UnPin(particle);
          shook = true;
          break;
        }
        if (!shook)
        {
          stop = true;
        }
      }
    }

    /// <summary>
    /// Ignition here is decided per cell: every napalm particle in a touched cell is ignited, even
    /// if it lies outside the radius. Other fluid types are left alone.
    /// </summary>
    public void CheckAreaForIgnite(Vector2 position, float radius)
    {
      int startGridX = GetGridX(position.X - radius);
      int startGridY = GetGridY(position.Y - radius);
      int endGridX = GetGridX(position.X + radius);
      int endGridY = GetGridY(position.Y + radius);

      for (int i = startGridX; i <= endGridX; i++)
      {
        Dictionary<int, List<int>> collisionGridX;

        if (!Grid.TryGetValue(i, out collisionGridX)) continue;

        for (int j = startGridY; j <= endGridY; j++)
        {
          List<int> collisionGridY;
          if (!collisionGridX.TryGetValue(j, out collisionGridY)) continue;
          for (int k = 0; k < collisionGridY.Count; k++)
          {
            var particle = Particles[collisionGridY[k]];
            if (particle.Type != ParticleType.Napalm) continue;
            IgniteParticle(particle, -1);
          }
        }
      }
    }
    #endregion
    /// <summary>
    /// Kills active particles whose DieAt is before the given time. KillParticle only queues
    /// removals, so ActiveParticles does not shift while this loop runs.
    /// </summary>
    private void CheckLifespans(float time)
    {
      for (int i = 0; i < numActiveParticles; i++)
      {
        Particle particle = Particles[ActiveParticles[i]];
        if (particle.DieAt >= time) continue;
        KillParticle(particle);
      }
    }

    /// <summary>
    /// Returns a particle to the pool: it is marked dead, parked at float.MaxValue, stripped of
    /// ignition, timers, owner and flammability, and queued for removal. It stays listed in its
    /// grid cell until CreateParticle reuses the slot. NextPinAt is zeroed after UnPin so that the
    /// reused particle does not inherit the cooldown.
    /// </summary>
    public void KillParticle(Particle particle)
    {
      particle.Alive = false;
      particle.Position = new Vector2(float.MaxValue, float.MaxValue);
      particle.OldPosition = particle.Position;
      // A stuck particle leaves its entity's list (and count) as it dies; it may stick again
      // as soon as it is reused.
      UnPin(particle);
      particle.NextPinAt = 0;
      particle.PinToEntity = null;
      particle.Light.IsEnabled = false;
      particle.Ignited = false;
      particle.IgniteAt = 0;
      particle.DieAt = 0;
      particle.Time = 0;
      particle.Owner = null;
      particle.Flammable = false;
      particlesToRemove.Add(particle.Index);
    }

    /// <summary>
    /// Schedules ignition at the last Update's time plus the delay; Update turns it into Ignited
    /// once IgniteAt is positive and has passed. The explosion sound plays on the player at most
    /// once every two seconds across all particles.
    /// </summary>
    public void IgniteParticle(Particle particle, float delay)
    {
      if (NextIgniteSound < Engine.instance.Time)
      {
        Engine.instance.PlaySound("Napalm_Explode", (Entity)Engine.instance.Player, particle.Position);
        NextIgniteSound = Engine.instance.Time + 2;
      }

      particle.IgniteAt = time + delay;
    }

    /// <summary>
    /// Moves each active particle's light to the particle's screen position, converted through the
    /// camera.
    /// </summary>
    public void UpdateLights(float dt)
    {
      for (int i = 0; i < numActiveParticles; i++)
      {
        Particle particle = Particles[ActiveParticles[i]];
        if (particle.Light == null) continue;
        Vector2 screenPos = Engine.instance.Camera.ConvertWorldToScreen(particle.Position);
        particle.Light.Position.X = screenPos.X;
        particle.Light.Position.Y = screenPos.Y;
      }
    }
    #region Privates

    /// <summary>
    /// Update function
    /// </summary>
    public void Update(float dt)
    {
      // With no particles, nothing runs, including the time capture and the lifespan check timer.
      if (numActiveParticles == 0) return;
      time = (float)Engine.instance.Time;
      halfScreen = ScreenManager.instance.ScreenSize * 0.5f;
      // The collision query box is ScreenSize wide and tall around the camera position. Particles
      // outside it receive no fixtures to test and so do not collide.
      simulationAABB = new AABB(Engine.instance.Camera._currentPosition - halfScreen, Engine.instance.Camera._currentPosition + halfScreen);
      for (int i = 0; i < numActiveParticles; i++)
      {
        PrepareSimulation(ActiveParticles[i]);
      }

      // Must follow the PrepareSimulation loop, which resets each particle's fixture count.
      PrepareCollisions();

      for (int i = 0; i < numActiveParticles; i++)
      {
        // All densities must be complete before any force is computed, since ignition contacts
        // also change neighbours' P values.
        CalculatePressure(ActiveParticles[i]);
      }

      // Second loop of Navier-Stokes, calculating force.
      for (int i = 0; i < numActiveParticles; i++)
      {
        CalculateForce(ActiveParticles[i]);
      }

      // Applying collision response
      for (int i = 0; i < numActiveParticles; i++)
      {
        // Collisions run after forces because they test against the accumulated deltas and may
        // clear them.
        ResolveCollision(ActiveParticles[i]);
      }
      // Lifespans are checked only every TimeToLiveCheckDelay seconds, so with 0.1 a particle may
      // outlive its DieAt by up to about a tenth of a second.
      if (NextTimeToLiveCheck < time)
      {
        NextTimeToLiveCheck = time + TimeToLiveCheckDelay;
        CheckLifespans(time);
      }
      for (int i = 0; i < numActiveParticles; i++)
      {
        // Moves and rebuckets only after collisions and expiry, so every earlier pass in this
        // frame sees the same grid.
        MoveParticle(ActiveParticles[i]);
      }

      for (int i = 0; i < numActiveParticles; i++)
      {
        Particle particle = Particles[ActiveParticles[i]];
        // A particle whose X coordinate is NaN is logged and killed rather than left to spread NaN
        // through its neighbours.
        if (float.IsNaN(particle.Position.X))
        {
          Engine.instance.AddDevConsoleText("NaN particle position");
          KillParticle(particle);
          continue;
        }
        // Age in seconds, used by Pin's 0.2 s grace period.
        particle.Time += dt;
        // Once a scheduled ignition comes due, the particle burns and its lifespan is cut to
        // between 0.1 and 0.5 s.
        if (particle.IgniteAt > 0 && particle.IgniteAt < time)
        {
          particle.Ignited = true;
          particle.DieAt = time + MiscFunc.RandomBetween(0.1f, 0.5f);
          particle.IgniteAt = 0;
        }

        if (particle.Ignited)
          Medusa.Particles.GameParticles["_new_hit_napalm"].Trigger(particle.Position);

        // A burning particle damages overlapping entities every 0.1 s in a 6 by 6 box: 0.1 to
        // living, non-immune characters and objects. The owner and entities with ResistFire are
        // skipped. Body.UserData is cast straight to Entity.
        if (particle.Ignited && particle.NextIgniteHurt < time)
        {
          AABB aabb = new AABB(particle.Position - new Vector2(3, 3), particle.Position + new Vector2(3, 3));
          world.QueryAABB(fixture =>
            {
              Entity ent = (Entity)fixture.Body.UserData;
              if (ItemsFunc.HasPowerup(ent, PowerupEffectType.ResistFire)) return true;
              if (ent == particle.Owner) return true;
              if (ent.Type == EntityType.CHARACTER && !ent.ImmuneToExplosions && ent.Character.Health > 0)
              {
                CFunc.Hurt(ent.Character, null, particle.Position, 0.1f, Vector2.Normalize(particle.Position - ent.Position), false);
              }
              else if (ent.Type == EntityType.OBJECT && !ent.ImmuneToExplosions && ent.GameObject.Health > 0)
              {
                OFunc.ObjectDamage(ent.GameObject, 0.1f, particle.Position, Vector2.Normalize(particle.Position - ent.Position), false, null);
              }

              return true;
            }, ref aabb);
          particle.NextIgniteHurt = time + 0.1f;
        }
        else if (particle.PinToEntity != null)
        {
          Entity ent = particle.PinToEntity;
          if (ent.Removed) particle.PinToEntity = null;
          else if (particle.Type != ParticleType.Napalm || particle.Ignited)
          {
            float hurtAmount = 1;
            bool actuallyHurt = false;
            if (ent.Type == EntityType.CHARACTER)
            {
              actuallyHurt = true;
              // NextLiquidHurt is stored on the entity, so any number of stuck particles deal at
              // most one hit per second in total. Player characters take a quarter of the damage,
              // 0.25.
              if (ent.NextLiquidHurt < Engine.instance.Time)
              {
                if (ent.Character.State == CharacterState.DEAD)
                {
                  // A dead character's pin is cleared directly, without UnPin, so its list and
                  // count are left unchanged.
                  particle.PinToEntity = null;
                }
                else
                {
                  if (ent.Character.Player)
                  {
                    hurtAmount *= 0.25f;
                  }
                  if (NextSlimeSound < Engine.instance.Time)
                    Engine.instance.PlaySound("Combat_M_SlimeGun_Damage", ent, particle.Position);
                  CFunc.Hurt(ent.Character, null, particle.Position, hurtAmount, Vector2.Zero, false);
                  ent.NextLiquidHurt = Engine.instance.Time + 1;
                }
              }
            }
            else if (ent.Type == EntityType.OBJECT && ent.GameObject.Health > 0 && !ent.ImmuneToFluid)
            {
              actuallyHurt = true;
              if (ent.NextLiquidHurt < Engine.instance.Time)
              {
                if (NextSlimeSound < Engine.instance.Time)
                  Engine.instance.PlaySound("Combat_M_SlimeGun_Damage", ent, particle.Position);
                OFunc.ObjectDamage(ent.GameObject, hurtAmount, particle.Position, Vector2.Zero, false, null);
                ent.NextLiquidHurt = Engine.instance.Time + 1;
              }
            }
            else
            {
              // Entities that take no pinned damage have their timer lowered by 0.001 for each
              // stuck particle in each frame.
              ent.NextLiquidHurt -= 0.001f;
            }

            // The trail effect is drawn only on entities that were damage targets. Blue slime and
            // any type other than green slime use the first effect name.
            if (ent.NextLiquidHurt != 0)
            {
              if (actuallyHurt)
              {
                string effect = "_new_trail_googreen";
                if (particle.Type == ParticleType.BlueSlime)
                  effect = "_new_trail_googreen";
                else if (particle.Type == ParticleType.GreenSlime)
                  effect = "_new_trail_goo";
                Medusa.Particles.GameParticles[effect].Trigger(particle.Position);
              }
            }
          }
        }
      }
      // Compaction runs after all loops so that indices stay stable during the frame. For example,
      // 3 queued kills among 40 active particles leave 37 in both the list and the count.
      for (int i = 0; i < particlesToRemove.Count; i++)
      {
        ActiveParticles.Remove(particlesToRemove[i]);
      }
      // Both the list and the counter shrink by the number of queued kills, and the queue is then
      // cleared for the next frame.
      numActiveParticles -= particlesToRemove.Count;
      particlesToRemove.Clear();
    }
    #endregion
   
  }
}
