// Replacement for the game's 2D physics engine (namespaces Medusa.Physics.*): own minimal code written from the game's calls.
// This file: the explosion helper that finds the fixtures of moving bodies in a blast radius and pushes them away.
using System;
using System.Collections.Generic;
using Medusa.Physics.Collision;
using Medusa.Physics.Dynamics;
using Microsoft.Xna.Framework;

namespace Medusa.Physics.Common.PhysicsLogic
{
	public class Explosion
	{
		/// <summary>Fixtures reached by the last blast, with the nearest point of each to the centre.</summary>
		public Dictionary<Fixture, List<Vector2>> ExplodedOn = new Dictionary<Fixture, List<Vector2>>();
		private World world;

		public Explosion(World world)
		{
			this.world = world;
		}

		/// <summary>The bodies of the fixtures now in ExplodedOn (including any added by hand after Activate).</summary>
		public List<Body> ExplodedOnBodyList
		{
			get
			{
				List<Body> bodies = new List<Body>();
				foreach (Fixture f in ExplodedOn.Keys)
				{
					if (!bodies.Contains(f.Body))
						bodies.Add(f.Body);
				}
				return bodies;
			}
		}

		/// <summary>
		/// Fills ExplodedOn with the fixtures of non-static bodies within radius of the centre (the game damages the
		/// static ones by distance itself), leaving out the source body and bodies whose user data (the game's
		/// entity) is on the given team; the game passes a team no one has to reach everybody. Each body reached
		/// gets an impulse of up to maxForce away from the centre, fading to nothing at the edge.
		/// </summary>
		public void Activate(Vector2 position, float radius, float maxForce, Body source, int team)
		{
			ExplodedOn.Clear();
			AABB box = new AABB(position - new Vector2(radius), position + new Vector2(radius));
			world.QueryAABB(fixture =>
			{
				Body body = fixture.Body;
				if (body == source || body.BodyType == BodyType.Static || (body.UserData != null && body.UserData.Team == team))
					return true;
				Vector2 closest = fixture.ClosestPoint(position);
				if (Vector2.Distance(closest, position) <= radius)
					ExplodedOn[fixture] = new List<Vector2> { closest };
				return true;
			}, ref box);

			if (maxForce <= 0)
				return;
			List<Body> pushed = new List<Body>();
			foreach (KeyValuePair<Fixture, List<Vector2>> hit in ExplodedOn)
			{
				Body body = hit.Key.Body;
				if (pushed.Contains(body))
					continue;
				pushed.Add(body);
				Vector2 away = body.WorldCenter - position;
				if (away.LengthSquared() < 1e-12f)
					continue;
				float falloff = 1 - Math.Min(Vector2.Distance(hit.Value[0], position) / radius, 1);
				body.ApplyLinearImpulse(Vector2.Normalize(away) * maxForce * falloff);
			}
		}
	}
}
