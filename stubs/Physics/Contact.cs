// Replacement for the game's 2D physics engine (namespaces Medusa.Physics.*): own minimal code written from the game's calls.
// This file: a contact between two fixtures: shape-against-shape tests (circles and convex polygons) and the impulse solver.
using System;
using Medusa.Physics.Collision.Shapes;
using Medusa.Physics.Common;
using Microsoft.Xna.Framework;

namespace Medusa.Physics.Dynamics.Contacts
{
	public class Contact
	{
		public Fixture FixtureA { get; private set; }
		internal Fixture FixtureB;
		internal bool Seen;
		internal bool Touching;
		internal bool Enabled = true;

		// Manifold: normal from A to B, up to two points with their penetration depths.
		private Vector2 normal;
		private Vector2[] points = new Vector2[2];
		private float[] depths = new float[2];
		private int pointCount;

		// Solver data.
		private Vector2[] rA = new Vector2[2], rB = new Vector2[2];
		private float[] normalMass = new float[2], tangentMass = new float[2], bias = new float[2];
		private float[] normalImpulse = new float[2], tangentImpulse = new float[2];
		private Vector2 startA, startB;
		private float friction, restitution;

		internal Contact(Fixture a, Fixture b)
		{
			FixtureA = a;
			FixtureB = b;
		}

		public void GetWorldManifold(out Vector2 normal, out FixedArray2<Vector2> points)
		{
			normal = this.normal;
			points = new FixedArray2<Vector2>();
			for (int i = 0; i < pointCount; i++)
				points[i] = this.points[i];
		}

		/// <summary>Computes the manifold at the current positions.</summary>
		internal void Evaluate()
		{
			pointCount = 0;
			Fixture a = FixtureA, b = FixtureB;
			bool circleA = a.WorldVertices == null, circleB = b.WorldVertices == null;
			if (circleA && circleB)
				Circles(a.WorldCenter, ((CircleShape)a.Shape).Radius, b.WorldCenter, ((CircleShape)b.Shape).Radius);
			else if (circleB)
				PolygonCircle(a, b.WorldCenter, ((CircleShape)b.Shape).Radius, false);
			else if (circleA)
				PolygonCircle(b, a.WorldCenter, ((CircleShape)a.Shape).Radius, true);
			else
				Polygons(a, b);
			Touching = pointCount > 0;
		}

		private void AddPoint(Vector2 point, float depth)
		{
			points[pointCount] = point;
			depths[pointCount] = depth;
			pointCount++;
		}

		private void Circles(Vector2 ca, float ra, Vector2 cb, float rb)
		{
			Vector2 d = cb - ca;
			float distance = d.Length();
			if (distance > ra + rb)
				return;
			normal = distance > 1e-6f ? d / distance : Vector2.UnitY;
			float depth = ra + rb - distance;
			AddPoint(ca + normal * (ra - depth / 2), depth);
		}

		private void PolygonCircle(Fixture polygon, Vector2 c, float r, bool flip)
		{
			Vector2[] v = polygon.WorldVertices, n = polygon.WorldNormals;
			int edge = 0;
			float separation = float.MinValue;
			for (int i = 0; i < v.Length; i++)
			{
				float s = Vector2.Dot(n[i], c - v[i]);
				if (s > r)
					return;
				if (s > separation)
				{
					separation = s;
					edge = i;
				}
			}
			if (separation <= 0)
			{
				normal = n[edge];
				AddPoint(c - normal * r, r - separation);
			}
			else
			{
				Vector2 a = v[edge], e = v[(edge + 1) % v.Length] - a;
				float t = MathHelper.Clamp(Vector2.Dot(c - a, e) / Math.Max(e.LengthSquared(), 1e-12f), 0, 1);
				Vector2 q = a + e * t;
				Vector2 d = c - q;
				float distance = d.Length();
				if (distance > r)
					return;
				normal = distance > 1e-6f ? d / distance : n[edge];
				AddPoint(q, r - distance);
			}
			if (flip)
				normal = -normal;
		}

		/// <summary>Edge of p1 whose normal separates the polygons most (positive when apart).</summary>
		private static float MaxSeparation(Fixture p1, Fixture p2, out int edge)
		{
			edge = 0;
			float best = float.MinValue;
			Vector2[] v1 = p1.WorldVertices, n1 = p1.WorldNormals, v2 = p2.WorldVertices;
			for (int i = 0; i < v1.Length; i++)
			{
				float s = float.MaxValue;
				foreach (Vector2 w in v2)
					s = Math.Min(s, Vector2.Dot(n1[i], w - v1[i]));
				if (s > best)
				{
					best = s;
					edge = i;
				}
			}
			return best;
		}

		private void Polygons(Fixture a, Fixture b)
		{
			int edgeA, edgeB;
			float separationA = MaxSeparation(a, b, out edgeA);
			if (separationA > 0)
				return;
			float separationB = MaxSeparation(b, a, out edgeB);
			if (separationB > 0)
				return;

			// The reference face belongs to the polygon with the larger separation; the other gives the incident edge.
			Fixture reference = a, incident = b;
			int edge = edgeA;
			bool flip = false;
			if (separationB > separationA + 0.1f * 0.005f)
			{
				reference = b;
				incident = a;
				edge = edgeB;
				flip = true;
			}
			Vector2[] rv = reference.WorldVertices, iv = incident.WorldVertices, inormals = incident.WorldNormals;
			Vector2 n = reference.WorldNormals[edge];
			int incidentEdge = 0;
			float smallest = float.MaxValue;
			for (int i = 0; i < inormals.Length; i++)
			{
				float dot = Vector2.Dot(n, inormals[i]);
				if (dot < smallest)
				{
					smallest = dot;
					incidentEdge = i;
				}
			}
			Vector2 p = iv[incidentEdge], q = iv[(incidentEdge + 1) % iv.Length];
			Vector2 r1 = rv[edge], r2 = rv[(edge + 1) % rv.Length];
			Vector2 tangent = r2 - r1;
			if (tangent.LengthSquared() < 1e-12f)
				return;
			tangent.Normalize();
			if (!Clip(ref p, ref q, tangent, Vector2.Dot(tangent, r1)) || !Clip(ref p, ref q, -tangent, -Vector2.Dot(tangent, r2)))
				return;

			normal = flip ? -n : n;
			float sp = Vector2.Dot(n, p - r1), sq = Vector2.Dot(n, q - r1);
			if (sp <= 0)
				AddPoint(p, -sp);
			if (sq <= 0)
				AddPoint(q, -sq);
		}

		/// <summary>Keeps the part of segment p-q where dot(direction, x) >= offset.</summary>
		private static bool Clip(ref Vector2 p, ref Vector2 q, Vector2 direction, float offset)
		{
			float dp = Vector2.Dot(direction, p) - offset, dq = Vector2.Dot(direction, q) - offset;
			if (dp < 0 && dq < 0)
				return false;
			if (dp < 0)
				p += (q - p) * (dp / (dp - dq));
			else if (dq < 0)
				q = p + (q - p) * (dp / (dp - dq));
			return true;
		}

		private static float InvMass(Body b)
		{
			return b.BodyType == BodyType.Dynamic ? b.InvMass : 0;
		}

		private static float InvInertia(Body b)
		{
			return b.BodyType == BodyType.Dynamic ? b.InvInertia : 0;
		}

		internal void Prepare()
		{
			Body a = FixtureA.Body, b = FixtureB.Body;
			float mA = InvMass(a), mB = InvMass(b), iA = InvInertia(a), iB = InvInertia(b);
			friction = (float)Math.Sqrt(FixtureA.Friction * FixtureB.Friction);
			restitution = FixtureA.Restitution * FixtureB.Restitution;
			startA = a.WorldCenter;
			startB = b.WorldCenter;
			Vector2 tangent = new Vector2(normal.Y, -normal.X);
			for (int i = 0; i < pointCount; i++)
			{
				rA[i] = points[i] - a.WorldCenter;
				rB[i] = points[i] - b.WorldCenter;
				float rnA = MathUtils.Cross(rA[i], normal), rnB = MathUtils.Cross(rB[i], normal);
				float k = mA + mB + iA * rnA * rnA + iB * rnB * rnB;
				normalMass[i] = k > 0 ? 1 / k : 0;
				float rtA = MathUtils.Cross(rA[i], tangent), rtB = MathUtils.Cross(rB[i], tangent);
				k = mA + mB + iA * rtA * rtA + iB * rtB * rtB;
				tangentMass[i] = k > 0 ? 1 / k : 0;
				normalImpulse[i] = tangentImpulse[i] = 0;
				// Bounce only off approaching speeds above 1 unit per second.
				float approach = Vector2.Dot(RelativeVelocity(a, b, i), normal);
				bias[i] = approach < -1 ? -restitution * approach : 0;
			}
		}

		private Vector2 RelativeVelocity(Body a, Body b, int i)
		{
			return b.LinearVelocity + MathUtils.Cross(b.AngularVelocity, rB[i]) - a.LinearVelocity - MathUtils.Cross(a.AngularVelocity, rA[i]);
		}

		private void ApplyImpulse(Body a, Body b, int i, Vector2 impulse)
		{
			if (a.BodyType == BodyType.Dynamic)
			{
				a.LinearVelocity -= impulse * a.InvMass;
				a.AngularVelocity -= a.InvInertia * MathUtils.Cross(rA[i], impulse);
			}
			if (b.BodyType == BodyType.Dynamic)
			{
				b.LinearVelocity += impulse * b.InvMass;
				b.AngularVelocity += b.InvInertia * MathUtils.Cross(rB[i], impulse);
			}
		}

		internal void SolveVelocity()
		{
			Body a = FixtureA.Body, b = FixtureB.Body;
			Vector2 tangent = new Vector2(normal.Y, -normal.X);
			for (int i = 0; i < pointCount; i++)
			{
				float maxFriction = friction * normalImpulse[i];
				float lambda = -tangentMass[i] * Vector2.Dot(RelativeVelocity(a, b, i), tangent);
				float total = MathHelper.Clamp(tangentImpulse[i] + lambda, -maxFriction, maxFriction);
				ApplyImpulse(a, b, i, (total - tangentImpulse[i]) * tangent);
				tangentImpulse[i] = total;

				lambda = -normalMass[i] * (Vector2.Dot(RelativeVelocity(a, b, i), normal) - bias[i]);
				total = Math.Max(normalImpulse[i] + lambda, 0);
				ApplyImpulse(a, b, i, (total - normalImpulse[i]) * normal);
				normalImpulse[i] = total;
			}
		}

		/// <summary>Pushes the bodies apart along the normal, shared by inverse mass; the depth is updated from how far they already moved.</summary>
		internal void SolvePosition(float slop)
		{
			Body a = FixtureA.Body, b = FixtureB.Body;
			float mA = InvMass(a), mB = InvMass(b);
			if (mA + mB == 0 || pointCount == 0)
				return;
			float depth = Math.Max(depths[0], pointCount > 1 ? depths[1] : 0);
			depth -= Vector2.Dot(normal, (b.WorldCenter - startB) - (a.WorldCenter - startA));
			float correction = Math.Max(depth - slop, 0) * 0.8f / (mA + mB);
			if (correction <= 0)
				return;
			if (mA > 0)
				a.Advance(-normal * correction * mA, 0);
			if (mB > 0)
				b.Advance(normal * correction * mB, 0);
		}
	}
}
