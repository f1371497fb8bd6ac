// Replacement for the game's 2D physics engine (namespaces Medusa.Physics.*): own minimal code written from the game's calls.
// This file: the axis-aligned box and the two shapes (circle, convex polygon) with their mass, point and ray tests.
using System;
using System.Collections.Generic;
using Medusa.Physics.Common;
using Medusa.Physics.Dynamics;
using Microsoft.Xna.Framework;

namespace Medusa.Physics.Collision
{
	public struct AABB
	{
		public Vector2 LowerBound;
		public Vector2 UpperBound;

		public AABB(Vector2 min, Vector2 max)
		{
			LowerBound = min;
			UpperBound = max;
		}

		internal bool Overlaps(ref AABB other)
		{
			return other.LowerBound.X <= UpperBound.X && LowerBound.X <= other.UpperBound.X
				&& other.LowerBound.Y <= UpperBound.Y && LowerBound.Y <= other.UpperBound.Y;
		}
	}
}

namespace Medusa.Physics.Collision.Shapes
{
	public enum ShapeType
	{
		Circle,
		Polygon
	}

	public abstract class Shape
	{
		internal Fixture Fixture;
		private float density;

		// Mass properties for a density of 1: area, centre of the area and inertia about the body origin.
		internal float Area;
		internal Vector2 Centroid;
		internal float UnitInertia;

		protected Shape(float density)
		{
			this.density = density;
		}

		/// <summary>Changing the density updates the owning body's mass at once.</summary>
		public float Density
		{
			get { return density; }
			set
			{
				density = value;
				if (Fixture != null)
					Fixture.Body.ResetMassData();
			}
		}

		internal abstract ShapeType Type { get; }

		public void ComputeAABB(out AABB aabb, ref Transform transform, int childIndex)
		{
			aabb = new AABB(new Vector2(float.MaxValue), new Vector2(float.MinValue));
			Extend(ref aabb, ref transform);
		}

		internal abstract void Extend(ref AABB aabb, ref Transform transform);

		/// <summary>Ray from p1 towards p2 in world space; a hit only counts when the ray enters the shape from outside.</summary>
		internal abstract bool RayCast(ref Transform transform, Vector2 p1, Vector2 p2, float maxFraction, out float fraction, out Vector2 normal);
	}

	public class CircleShape : Shape
	{
		public Vector2 Position;
		public float Radius;

		internal CircleShape(float radius, Vector2 position, float density) : base(density)
		{
			Radius = radius;
			Position = position;
			Area = MathHelper.Pi * radius * radius;
			Centroid = position;
			UnitInertia = Area * (0.5f * radius * radius + position.LengthSquared());
		}

		internal override ShapeType Type { get { return ShapeType.Circle; } }

		internal override void Extend(ref AABB aabb, ref Transform transform)
		{
			Vector2 c = MathUtils.Multiply(ref transform, Position);
			aabb.LowerBound = Vector2.Min(aabb.LowerBound, c - new Vector2(Radius));
			aabb.UpperBound = Vector2.Max(aabb.UpperBound, c + new Vector2(Radius));
		}

		internal override bool RayCast(ref Transform transform, Vector2 p1, Vector2 p2, float maxFraction, out float fraction, out Vector2 normal)
		{
			fraction = 0;
			normal = Vector2.Zero;
			Vector2 s = p1 - MathUtils.Multiply(ref transform, Position);
			Vector2 d = p2 - p1;
			float b = s.LengthSquared() - Radius * Radius;
			float c = Vector2.Dot(s, d);
			float rr = d.LengthSquared();
			float sigma = c * c - rr * b;
			if (sigma < 0 || rr < 1e-12f)
				return false;
			float a = -(c + (float)Math.Sqrt(sigma));
			if (a < 0 || a > maxFraction * rr)
				return false;
			fraction = a / rr;
			normal = Vector2.Normalize(s + fraction * d);
			return true;
		}
	}

	/// <summary>A convex polygon, counter-clockwise, with outward edge normals.</summary>
	public class PolygonShape : Shape
	{
		public Vector2[] Vertices;
		public Vector2[] Normals;

		/// <summary>The points must form a convex outline of at most Settings.MaxPolygonVertices points, in either winding.</summary>
		internal PolygonShape(IList<Vector2> points, float density) : base(density)
		{
			int n = points.Count;
			Vertices = new Vector2[n];
			Normals = new Vector2[n];
			float signedArea = 0;
			for (int i = 0; i < n; i++)
				signedArea += MathUtils.Cross(points[i], points[(i + 1) % n]);
			for (int i = 0; i < n; i++)
				Vertices[i] = signedArea >= 0 ? points[i] : points[n - 1 - i];

			float area = 0, inertia = 0;
			Vector2 centroid = Vector2.Zero;
			for (int i = 0; i < n; i++)
			{
				Vector2 a = Vertices[i], b = Vertices[(i + 1) % n];
				Vector2 edge = b - a;
				Normals[i] = Vector2.Normalize(new Vector2(edge.Y, -edge.X));
				float cross = MathUtils.Cross(a, b);
				area += cross / 2;
				centroid += (a + b) * cross / 6;
				inertia += cross / 12 * (Vector2.Dot(a, a) + Vector2.Dot(a, b) + Vector2.Dot(b, b));
			}
			Area = area;
			Centroid = area > 0 ? centroid / area : Vector2.Zero;
			UnitInertia = inertia;
		}

		internal override ShapeType Type { get { return ShapeType.Polygon; } }

		internal override void Extend(ref AABB aabb, ref Transform transform)
		{
			foreach (Vector2 v in Vertices)
			{
				Vector2 w = MathUtils.Multiply(ref transform, v);
				aabb.LowerBound = Vector2.Min(aabb.LowerBound, w);
				aabb.UpperBound = Vector2.Max(aabb.UpperBound, w);
			}
		}

		internal override bool RayCast(ref Transform transform, Vector2 p1, Vector2 p2, float maxFraction, out float fraction, out Vector2 normal)
		{
			fraction = 0;
			normal = Vector2.Zero;
			// Clip the ray against every edge's half plane in local space.
			Vector2 a = MathUtils.MultiplyT(ref transform, p1);
			Vector2 d = MathUtils.MultiplyT(ref transform, p2) - a;
			float lower = 0, upper = maxFraction;
			int index = -1;
			for (int i = 0; i < Vertices.Length; i++)
			{
				float numerator = Vector2.Dot(Normals[i], Vertices[i] - a);
				float denominator = Vector2.Dot(Normals[i], d);
				if (denominator == 0)
				{
					if (numerator < 0)
						return false;
				}
				else if (denominator < 0 && numerator < lower * denominator)
				{
					lower = numerator / denominator;
					index = i;
				}
				else if (denominator > 0 && numerator < upper * denominator)
				{
					upper = numerator / denominator;
				}
				if (upper < lower)
					return false;
			}
			if (index < 0)
				return false;
			fraction = lower;
			normal = MathUtils.Multiply(ref transform.R, Normals[index]);
			return true;
		}
	}
}
