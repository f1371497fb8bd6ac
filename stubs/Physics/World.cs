// Replacement for the game's 2D physics engine (namespaces Medusa.Physics.*): own minimal code written from the game's calls.
// This file: the world (body list, stepping, contact handling, queries and ray casts).
using System;
using System.Collections.Generic;
using Medusa.Physics.Collision;
using Medusa.Physics.Common;
using Medusa.Physics.Dynamics.Contacts;
using Medusa.Physics.Dynamics.Joints;
using Microsoft.Xna.Framework;

namespace Medusa.Physics.Dynamics
{
	/// <summary>Return -1 to skip the fixture, 0 to stop, the fraction to clip the ray there, or 1 to go on.</summary>
	public delegate float RayCastCallback(Fixture fixture, Vector2 point, Vector2 normal, float fraction);

	/// <summary>
	/// Each step: velocities (gravity, forces, damping), then positions (fast bodies are swept so they stop at
	/// walls), then contacts are found at the new positions and resolved with impulses and a position push-out.
	/// </summary>
	public class World
	{
		private const int VelocityIterations = 8;
		private const int PositionIterations = 3;
		private const float LinearSlop = 0.005f;

		public Vector2 Gravity;
		/// <summary>Game time scale; the game multiplies its step by it.</summary>
		public float SlowMo = 1f;

		internal List<Fixture> Fixtures = new List<Fixture>();
		private List<Body> bodies = new List<Body>();
		private List<Joint> joints = new List<Joint>();
		private Dictionary<long, Contact> contacts = new Dictionary<long, Contact>();
		private List<Contact> contactList = new List<Contact>();
		private List<Body> pendingAdd = new List<Body>();
		private List<Body> pendingRemove = new List<Body>();
		private bool stepping;
		private int nextFixtureId;

		public World(Vector2 gravity)
		{
			Gravity = gravity;
		}

		internal void AddBody(Body body)
		{
			if (stepping)
			{
				pendingAdd.Add(body);
				return;
			}
			bodies.Add(body);
			body.InWorld = true;
			foreach (Fixture f in body.FixtureList)
				Fixtures.Add(f);
		}

		internal void AddFixture(Fixture fixture)
		{
			fixture.Id = nextFixtureId++;
			if (fixture.Body.InWorld)
				Fixtures.Add(fixture);
		}

		/// <summary>Takes the body, its fixtures and its joints out of the world (after the step when called during one).</summary>
		public void RemoveBody(Body body)
		{
			if (stepping)
			{
				pendingRemove.Add(body);
				return;
			}
			if (!bodies.Remove(body))
			{
				pendingAdd.Remove(body);
				return;
			}
			body.InWorld = false;
			foreach (Fixture f in body.FixtureList)
				Fixtures.Remove(f);
			foreach (Joint joint in body.Joints.ToArray())
				RemoveJoint(joint);
		}

		public void AddJoint(Joint joint)
		{
			joints.Add(joint);
			joint.BodyA.Joints.Add(joint);
			if (joint.BodyB != null)
				joint.BodyB.Joints.Add(joint);
		}

		public void RemoveJoint(Joint joint)
		{
			joints.Remove(joint);
			joint.BodyA.Joints.Remove(joint);
			if (joint.BodyB != null)
				joint.BodyB.Joints.Remove(joint);
		}

		public void Step(float dt)
		{
			if (dt <= 0)
				return;
			stepping = true;
			try
			{
				foreach (Body b in bodies)
				{
					if (b.Enabled && b.BodyType == BodyType.Dynamic)
						b.IntegrateVelocity(Gravity, dt);
				}
				foreach (Body b in bodies)
				{
					if (b.Enabled && b.BodyType != BodyType.Static)
						b.Advance(Sweep(b, b.LinearVelocity * dt), b.AngularVelocity * dt);
				}
				UpdateContacts();
				Solve(dt);
				foreach (Body b in bodies)
					b.ClearForces();
			}
			finally
			{
				stepping = false;
			}
			foreach (Body b in pendingRemove)
				RemoveBody(b);
			foreach (Body b in pendingAdd)
				AddBody(b);
			pendingRemove.Clear();
			pendingAdd.Clear();
		}

		/// <summary>
		/// Shortens a fast dynamic body's move so its centre stops on the first wall in its path
		/// (static and kinematic bodies, and dynamic ones too for bullets); the contact then resolves it.
		/// </summary>
		private Vector2 Sweep(Body body, Vector2 move)
		{
			if (body.BodyType != BodyType.Dynamic || body.FixtureList.Count == 0)
				return move;
			AABB box = new AABB(new Vector2(float.MaxValue), new Vector2(float.MinValue));
			foreach (Fixture f in body.FixtureList)
			{
				f.Synchronize();
				box.LowerBound = Vector2.Min(box.LowerBound, f.Box.LowerBound);
				box.UpperBound = Vector2.Max(box.UpperBound, f.Box.UpperBound);
			}
			Vector2 size = box.UpperBound - box.LowerBound;
			float half = Math.Min(size.X, size.Y) / 2;
			if (move.LengthSquared() <= half * half)
				return move;

			Vector2 p1 = body.WorldCenter, p2 = p1 + move;
			AABB path = new AABB(Vector2.Min(p1, p2), Vector2.Max(p1, p2));
			float best = 1;
			foreach (Fixture other in Fixtures)
			{
				Body b = other.Body;
				if (b == body || !b.Enabled || other.IsSensor || (b.BodyType == BodyType.Dynamic && !body.IsBullet))
					continue;
				other.Synchronize();
				if (!other.Box.Overlaps(ref path))
					continue;
				foreach (Fixture mine in body.FixtureList)
				{
					if (mine.IsSensor || !ShouldCollide(mine, other))
						continue;
					Contact existing;
					if (contacts.TryGetValue(Key(mine, other), out existing) && !existing.Enabled)
						continue;
					Transform t;
					b.GetTransform(out t);
					float fraction;
					Vector2 normal;
					if (other.Shape.RayCast(ref t, p1, p2, best, out fraction, out normal)
						&& mine.PassesBeforeCollision(other) && other.PassesBeforeCollision(mine))
						best = fraction;
					break;
				}
			}
			return move * best;
		}

		private static long Key(Fixture a, Fixture b)
		{
			return a.Id < b.Id ? ((long)a.Id << 32) | (uint)b.Id : ((long)b.Id << 32) | (uint)a.Id;
		}

		private static bool ShouldCollide(Fixture a, Fixture b)
		{
			return (a.Categories & b.CollidesWith) != 0 && (b.Categories & a.CollidesWith) != 0
				&& !a.Body.Ignores(b.Body) && !b.Body.Ignores(a.Body);
		}

		/// <summary>Finds overlapping fixture pairs (sort and sweep on x), keeps the contact list and fires the callbacks.</summary>
		private void UpdateContacts()
		{
			foreach (Fixture f in Fixtures)
			{
				if (f.Body.Enabled)
					f.Synchronize();
			}
			for (int i = 1; i < Fixtures.Count; i++)
			{
				Fixture f = Fixtures[i];
				int j = i - 1;
				while (j >= 0 && Fixtures[j].Box.LowerBound.X > f.Box.LowerBound.X)
				{
					Fixtures[j + 1] = Fixtures[j];
					j--;
				}
				Fixtures[j + 1] = f;
			}

			foreach (Contact c in contactList)
				c.Seen = false;
			for (int i = 0; i < Fixtures.Count; i++)
			{
				Fixture a = Fixtures[i];
				if (!a.Body.Enabled)
					continue;
				for (int j = i + 1; j < Fixtures.Count; j++)
				{
					Fixture b = Fixtures[j];
					if (b.Box.LowerBound.X > a.Box.UpperBound.X)
						break;
					if (!b.Body.Enabled || a.Body == b.Body || (a.Body.BodyType != BodyType.Dynamic && b.Body.BodyType != BodyType.Dynamic)
						|| b.Box.LowerBound.Y > a.Box.UpperBound.Y || a.Box.LowerBound.Y > b.Box.UpperBound.Y)
						continue;
					long key = Key(a, b);
					Contact c;
					if (contacts.TryGetValue(key, out c))
					{
						c.Seen = ShouldCollide(a, b);
					}
					else if (ShouldCollide(a, b) && a.PassesBeforeCollision(b) && b.PassesBeforeCollision(a))
					{
						c = new Contact(a, b);
						c.Seen = true;
						contacts.Add(key, c);
						contactList.Add(c);
					}
				}
			}

			for (int i = contactList.Count - 1; i >= 0; i--)
			{
				Contact c = contactList[i];
				if (!c.Seen || !c.FixtureA.Body.InWorld || !c.FixtureB.Body.InWorld)
				{
					contacts.Remove(Key(c.FixtureA, c.FixtureB));
					contactList.RemoveAt(i);
				}
			}
			for (int i = 0; i < contactList.Count; i++)
			{
				Contact c = contactList[i];
				bool wasTouching = c.Touching;
				c.Evaluate();
				if (c.Touching && !wasTouching)
				{
					c.Enabled = c.FixtureA.Body.FireOnCollision(c.FixtureA, c.FixtureB, c)
						& c.FixtureB.Body.FireOnCollision(c.FixtureB, c.FixtureA, c);
				}
				else if (!c.Touching)
				{
					c.Enabled = true;
				}
			}
		}

		private void Solve(float dt)
		{
			List<Contact> active = new List<Contact>();
			foreach (Contact c in contactList)
			{
				if (c.Touching && c.Enabled && !c.FixtureA.IsSensor && !c.FixtureB.IsSensor
					&& c.FixtureA.Body.Enabled && c.FixtureB.Body.Enabled)
				{
					c.Prepare();
					active.Add(c);
				}
			}
			List<Joint> activeJoints = new List<Joint>();
			foreach (Joint joint in joints)
			{
				if (joint.BodyA.Enabled && (joint.BodyB == null || joint.BodyB.Enabled))
				{
					joint.Prepare(dt);
					activeJoints.Add(joint);
				}
			}
			for (int i = 0; i < VelocityIterations; i++)
			{
				foreach (Joint joint in activeJoints)
					joint.SolveVelocity(dt);
				foreach (Contact c in active)
					c.SolveVelocity();
			}
			for (int i = 0; i < PositionIterations; i++)
			{
				foreach (Contact c in active)
					c.SolvePosition(LinearSlop);
			}
		}

		public void QueryAABB(Func<Fixture, bool> callback, ref AABB aabb)
		{
			for (int i = 0; i < Fixtures.Count; i++)
			{
				Fixture f = Fixtures[i];
				if (!f.Body.Enabled)
					continue;
				f.Synchronize();
				if (f.Box.Overlaps(ref aabb) && !callback(f))
					return;
			}
		}

		/// <summary>Reports every fixture the segment enters, in no particular order (see RayCastCallback).</summary>
		public void RayCast(RayCastCallback callback, Vector2 point1, Vector2 point2, bool ignoreSensors)
		{
			float maxFraction = 1;
			for (int i = 0; i < Fixtures.Count; i++)
			{
				Fixture f = Fixtures[i];
				if (!f.Body.Enabled || (ignoreSensors && f.IsSensor))
					continue;
				f.Synchronize();
				Vector2 end = point1 + (point2 - point1) * maxFraction;
				AABB path = new AABB(Vector2.Min(point1, end), Vector2.Max(point1, end));
				if (!f.Box.Overlaps(ref path))
					continue;
				Transform t;
				f.Body.GetTransform(out t);
				float fraction;
				Vector2 normal;
				if (!f.Shape.RayCast(ref t, point1, point2, maxFraction, out fraction, out normal))
					continue;
				float value = callback(f, point1 + (point2 - point1) * fraction, normal, fraction);
				if (value == 0)
					return;
				if (value > 0)
					maxFraction = value;
			}
		}

		public List<Fixture> TestPointAll(Vector2 point)
		{
			return TestPointAll(point, new List<Fixture>());
		}

		/// <summary>Clears the list, fills it with every fixture containing the point and returns it.</summary>
		public List<Fixture> TestPointAll(Vector2 point, List<Fixture> result)
		{
			result.Clear();
			for (int i = 0; i < Fixtures.Count; i++)
			{
				Fixture f = Fixtures[i];
				if (f.Body.Enabled && f.TestPoint(ref point))
					result.Add(f);
			}
			return result;
		}
	}
}
