// Replacement for the game's 2D physics engine (namespaces Medusa.Physics.*): own minimal code written from the game's calls.
// This file: rigid bodies, their fixtures, body types, collision categories and the collision callback types.
using System;
using System.Collections.Generic;
using Medusa.Physics.Collision;
using Medusa.Physics.Collision.Shapes;
using Medusa.Physics.Common;
using Medusa.Physics.Dynamics.Contacts;
using Medusa.Physics.Dynamics.Joints;
using Microsoft.Xna.Framework;

namespace Medusa.Physics.Dynamics
{
	/// <summary>Called on each of the two bodies when their fixtures start touching; any handler returning false turns the contact off until they separate.</summary>
	public delegate bool OnCollisionEventHandler(Fixture fixtureA, Fixture fixtureB, Contact contact);

	/// <summary>Called when two fixtures' boxes meet, before any contact exists; returning false keeps them from colliding.</summary>
	public delegate bool BeforeCollisionEventHandler(Fixture fixtureA, Fixture fixtureB);

	public enum BodyType
	{
		Static,
		Kinematic,
		Dynamic
	}

	[Flags]
	public enum Category
	{
		Cat1 = 1, Cat2 = 1 << 1, Cat3 = 1 << 2, Cat4 = 1 << 3, Cat5 = 1 << 4, Cat6 = 1 << 5, Cat7 = 1 << 6, Cat8 = 1 << 7,
		Cat9 = 1 << 8, Cat10 = 1 << 9, Cat11 = 1 << 10, Cat12 = 1 << 11, Cat13 = 1 << 12, Cat14 = 1 << 13, Cat15 = 1 << 14, Cat16 = 1 << 15,
		Cat17 = 1 << 16, Cat18 = 1 << 17, Cat19 = 1 << 18, Cat20 = 1 << 19, Cat21 = 1 << 20, Cat22 = 1 << 21, Cat23 = 1 << 22, Cat24 = 1 << 23,
		Cat25 = 1 << 24, Cat26 = 1 << 25, Cat27 = 1 << 26, Cat28 = 1 << 27, Cat29 = 1 << 28, Cat30 = 1 << 29, Cat31 = 1 << 30,
		All = int.MaxValue
	}

	/// <summary>A shape attached to a body, with its collision filter and surface settings.</summary>
	public class Fixture
	{
		public Body Body { get; private set; }
		public Shape Shape { get; private set; }
		public Category CollidesWith = Category.All;
		public event BeforeCollisionEventHandler BeforeCollision;

		internal Category Categories = Category.Cat1;
		internal float Friction = 0.2f;
		internal float Restitution;
		internal bool IsSensor;
		internal int Id;

		// World-space copy of the shape, refreshed when the body has moved.
		internal AABB Box;
		internal Vector2[] WorldVertices;
		internal Vector2[] WorldNormals;
		internal Vector2 WorldCenter;
		private int syncedVersion = -1;

		internal Fixture(Body body, Shape shape)
		{
			Body = body;
			Shape = shape;
			shape.Fixture = this;
			PolygonShape polygon = shape as PolygonShape;
			if (polygon != null)
			{
				WorldVertices = new Vector2[polygon.Vertices.Length];
				WorldNormals = new Vector2[polygon.Vertices.Length];
			}
			body.FixtureList.Add(this);
			body.World.AddFixture(this);
			body.ResetMassData();
		}

		public ShapeType ShapeType
		{
			get { return Shape.Type; }
		}

		public bool TestPoint(ref Vector2 point)
		{
			Synchronize();
			if (WorldVertices == null)
			{
				float r = ((CircleShape)Shape).Radius;
				return Vector2.DistanceSquared(point, WorldCenter) <= r * r;
			}
			for (int i = 0; i < WorldVertices.Length; i++)
			{
				if (Vector2.Dot(WorldNormals[i], point - WorldVertices[i]) > 0)
					return false;
			}
			return true;
		}

		internal void Synchronize()
		{
			if (syncedVersion == Body.TransformVersion)
				return;
			syncedVersion = Body.TransformVersion;
			Transform t;
			Body.GetTransform(out t);
			Shape.ComputeAABB(out Box, ref t, 0);
			PolygonShape polygon = Shape as PolygonShape;
			if (polygon != null)
			{
				for (int i = 0; i < WorldVertices.Length; i++)
				{
					WorldVertices[i] = MathUtils.Multiply(ref t, polygon.Vertices[i]);
					WorldNormals[i] = MathUtils.Multiply(ref t.R, polygon.Normals[i]);
				}
			}
			else
			{
				WorldCenter = MathUtils.Multiply(ref t, ((CircleShape)Shape).Position);
			}
		}

		/// <summary>Nearest point of the shape to p (p itself when inside).</summary>
		internal Vector2 ClosestPoint(Vector2 p)
		{
			Synchronize();
			if (WorldVertices == null)
			{
				float r = ((CircleShape)Shape).Radius;
				Vector2 d = p - WorldCenter;
				return d.LengthSquared() <= r * r ? p : WorldCenter + Vector2.Normalize(d) * r;
			}
			if (TestPoint(ref p))
				return p;
			Vector2 best = WorldVertices[0];
			float bestDistance = float.MaxValue;
			for (int i = 0; i < WorldVertices.Length; i++)
			{
				Vector2 a = WorldVertices[i], e = WorldVertices[(i + 1) % WorldVertices.Length] - a;
				float t = MathHelper.Clamp(Vector2.Dot(p - a, e) / Math.Max(e.LengthSquared(), 1e-12f), 0, 1);
				Vector2 q = a + e * t;
				float distance = Vector2.DistanceSquared(p, q);
				if (distance < bestDistance)
				{
					bestDistance = distance;
					best = q;
				}
			}
			return best;
		}

		internal bool PassesBeforeCollision(Fixture other)
		{
			if (BeforeCollision == null)
				return true;
			foreach (BeforeCollisionEventHandler handler in BeforeCollision.GetInvocationList())
			{
				if (!handler(this, other))
					return false;
			}
			return true;
		}
	}

	public class Body
	{
		internal World World;
		internal bool InWorld;
		internal int TransformVersion;
		internal List<Joint> Joints = new List<Joint>();
		private HashSet<Body> ignored;

		public List<Fixture> FixtureList { get; private set; }
		/// <summary>The game's entity owning this body (the game reads it without casts, so this library is built into the game).</summary>
		public Entity UserData;
		public event OnCollisionEventHandler OnCollision;

		public Vector2 LinearVelocity;
		public float AngularVelocity;
		public float LinearDamping;
		public float AngularDamping;
		public bool Enabled = true;
		public bool IgnoreGravity;
		/// <summary>While set, ApplyForce, ApplyTorque and ApplyLinearImpulse do nothing.</summary>
		public bool IgnoreForces;
		/// <summary>Also sweeps the body against other dynamic bodies (every fast dynamic body is swept against static and kinematic ones).</summary>
		public bool IsBullet;
		/// <summary>Marks a melee hit body for the game's collision filters.</summary>
		public bool IsMelee;
		/// <summary>Bodies never sleep here, so this setting changes nothing.</summary>
		public bool SleepingAllowed = true;

		private BodyType bodyType = BodyType.Static;
		private bool fixedRotation;
		private Vector2 origin;
		private float angle;
		private Mat22 rotation = new Mat22(0);
		private Vector2 localCenter;
		internal Vector2 WorldCenter;
		internal float InvMass;
		internal float InvInertia;
		private float mass;
		private float inertia;
		private float setInertia;
		private Vector2 force;
		private float torque;

		internal Body(World world)
		{
			FixtureList = new List<Fixture>();
			World = world;
			world.AddBody(this);
		}

		public BodyType BodyType
		{
			get { return bodyType; }
			set
			{
				bodyType = value;
				if (value == BodyType.Static)
				{
					LinearVelocity = Vector2.Zero;
					AngularVelocity = 0;
				}
				ResetMassData();
			}
		}

		public bool IsStatic
		{
			get { return bodyType == BodyType.Static; }
			set { BodyType = value ? BodyType.Static : BodyType.Dynamic; }
		}

		public bool FixedRotation
		{
			get { return fixedRotation; }
			set
			{
				fixedRotation = value;
				ResetMassData();
			}
		}

		public Vector2 Position
		{
			get { return origin; }
			set { SetTransform(ref value, angle); }
		}

		public float Rotation
		{
			get { return angle; }
			set { SetTransform(ref origin, value); }
		}

		public float Mass
		{
			get { return mass; }
		}

		/// <summary>
		/// Rotational inertia about the centre of mass, from the shapes unless a value was set. A set value
		/// is kept whatever the body type, so one set before the body turns dynamic still counts.
		/// </summary>
		public float Inertia
		{
			get { return inertia; }
			set
			{
				if (fixedRotation || value <= 0)
					return;
				setInertia = value;
				inertia = value;
				InvInertia = bodyType == BodyType.Dynamic ? 1 / value : 0;
			}
		}

		public float Friction
		{
			set { foreach (Fixture f in FixtureList) f.Friction = value; }
		}

		public float Restitution
		{
			set { foreach (Fixture f in FixtureList) f.Restitution = value; }
		}

		public bool IsSensor
		{
			set { foreach (Fixture f in FixtureList) f.IsSensor = value; }
		}

		public Category CollisionCategories
		{
			set { foreach (Fixture f in FixtureList) f.Categories = value; }
		}

		public Category CollidesWith
		{
			set { foreach (Fixture f in FixtureList) f.CollidesWith = value; }
		}

		public void SetTransform(ref Vector2 position, float rotation)
		{
			origin = position;
			angle = rotation;
			this.rotation = new Mat22(rotation);
			WorldCenter = origin + MathUtils.Multiply(ref this.rotation, localCenter);
			TransformVersion++;
		}

		public void SetTransform(Vector2 position, float rotation)
		{
			SetTransform(ref position, rotation);
		}

		/// <summary>Contacts are rebuilt every step here, so this is the same as SetTransform.</summary>
		public void SetTransformIgnoreContacts(ref Vector2 position, float rotation)
		{
			SetTransform(ref position, rotation);
		}

		public void GetTransform(out Transform transform)
		{
			transform.Position = origin;
			transform.R = rotation;
		}

		public Vector2 GetWorldPoint(Vector2 localPoint)
		{
			return origin + MathUtils.Multiply(ref rotation, localPoint);
		}

		public Vector2 GetLocalPoint(ref Vector2 worldPoint)
		{
			return MathUtils.MultiplyT(ref rotation, worldPoint - origin);
		}

		public Vector2 GetLocalPoint(Vector2 worldPoint)
		{
			return GetLocalPoint(ref worldPoint);
		}

		public void ApplyForce(Vector2 force)
		{
			if (bodyType == BodyType.Dynamic && !IgnoreForces)
				this.force += force;
		}

		public void ApplyForce(Vector2 force, Vector2 point)
		{
			if (bodyType != BodyType.Dynamic || IgnoreForces)
				return;
			this.force += force;
			torque += MathUtils.Cross(point - WorldCenter, force);
		}

		public void ApplyTorque(float torque)
		{
			if (bodyType == BodyType.Dynamic && !IgnoreForces)
				this.torque += torque;
		}

		public void ApplyLinearImpulse(Vector2 impulse)
		{
			if (bodyType == BodyType.Dynamic && !IgnoreForces)
				LinearVelocity += impulse * InvMass;
		}

		public void IgnoreCollisionWith(Body other)
		{
			if (ignored == null)
				ignored = new HashSet<Body>();
			ignored.Add(other);
		}

		public void RestoreCollisionWith(Body other)
		{
			if (ignored != null)
				ignored.Remove(other);
		}

		internal bool Ignores(Body other)
		{
			if (ignored != null && ignored.Contains(other))
				return true;
			foreach (Joint joint in Joints)
			{
				if (joint.BodyA == other || joint.BodyB == other)
					return true;
			}
			return false;
		}

		/// <summary>Recomputes mass, centre of mass and inertia from the fixtures (dynamic bodies only).</summary>
		internal void ResetMassData()
		{
			mass = inertia = InvMass = InvInertia = 0;
			localCenter = Vector2.Zero;
			if (bodyType == BodyType.Dynamic)
			{
				float about = 0;
				foreach (Fixture f in FixtureList)
				{
					float m = f.Shape.Density * f.Shape.Area;
					mass += m;
					localCenter += m * f.Shape.Centroid;
					about += f.Shape.Density * f.Shape.UnitInertia;
				}
				if (mass > 0)
				{
					localCenter /= mass;
					about -= mass * localCenter.LengthSquared();
				}
				else
				{
					mass = 1;
				}
				InvMass = 1 / mass;
				if (about > 0 && !fixedRotation)
				{
					inertia = about;
					InvInertia = 1 / about;
				}
			}
			if (setInertia > 0 && !fixedRotation)
			{
				inertia = setInertia;
				InvInertia = bodyType == BodyType.Dynamic ? 1 / setInertia : 0;
			}
			WorldCenter = origin + MathUtils.Multiply(ref rotation, localCenter);
		}

		internal void IntegrateVelocity(Vector2 gravity, float dt)
		{
			if (!IgnoreGravity)
				LinearVelocity += gravity * dt;
			LinearVelocity += force * (InvMass * dt);
			AngularVelocity += torque * (InvInertia * dt);
			LinearVelocity *= 1 / (1 + dt * LinearDamping);
			AngularVelocity *= 1 / (1 + dt * AngularDamping);
		}

		/// <summary>Moves the centre of mass by a displacement and turns the body, keeping the origin in step.</summary>
		internal void Advance(Vector2 move, float turn)
		{
			WorldCenter += move;
			if (turn != 0)
			{
				angle += turn;
				rotation = new Mat22(angle);
			}
			origin = WorldCenter - MathUtils.Multiply(ref rotation, localCenter);
			TransformVersion++;
		}

		internal void ClearForces()
		{
			force = Vector2.Zero;
			torque = 0;
		}

		internal bool FireOnCollision(Fixture mine, Fixture other, Contact contact)
		{
			if (OnCollision == null)
				return true;
			bool enabled = true;
			foreach (OnCollisionEventHandler handler in OnCollision.GetInvocationList())
				enabled &= handler(mine, other, contact);
			return enabled;
		}
	}
}
