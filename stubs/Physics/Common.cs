// Replacement for the game's 2D physics engine (namespaces Medusa.Physics.*): own minimal code written from the game's calls.
// This file: engine settings, debug view flags, the vertex list and the small math types (Transform, Mat22, MathUtils, FixedArray2).
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Medusa.Physics
{
	public static class Settings
	{
		/// <summary>Most vertices one polygon shape may have; bigger outlines are split into several fixtures.</summary>
		public const int MaxPolygonVertices = 32;
	}

	[Flags]
	public enum DebugViewFlags
	{
		None = 0,
		Shape = 1,
		Game = 2
	}
}

namespace Medusa.Physics.Common
{
	/// <summary>A polygon outline: a list of points in order.</summary>
	public class Vertices : List<Vector2>
	{
		public Vertices()
		{
		}

		public Vertices(IEnumerable<Vector2> points) : base(points)
		{
		}

		public Vector2 GetCentroid()
		{
			float area = 0;
			Vector2 c = Vector2.Zero;
			for (int i = 0; i < Count; i++)
			{
				Vector2 a = this[i], b = this[(i + 1) % Count];
				float cross = MathUtils.Cross(a, b);
				area += cross;
				c += (a + b) * cross;
			}
			if (Math.Abs(area) < 1e-9f)
			{
				// Degenerate outline: the plain average of the points.
				c = Vector2.Zero;
				foreach (Vector2 p in this)
					c += p;
				return Count > 0 ? c / Count : c;
			}
			return c / (3 * area);
		}

		public void Translate(ref Vector2 offset)
		{
			for (int i = 0; i < Count; i++)
				this[i] += offset;
		}

		public void Scale(ref Vector2 scale)
		{
			for (int i = 0; i < Count; i++)
				this[i] *= scale;
		}
	}

	/// <summary>Two values behind an indexer (contact points).</summary>
	public struct FixedArray2<T>
	{
		private T value0;
		private T value1;

		public T this[int index]
		{
			get
			{
				if (index == 0) return value0;
				if (index == 1) return value1;
				throw new IndexOutOfRangeException();
			}
			set
			{
				if (index == 0) value0 = value;
				else if (index == 1) value1 = value;
				else throw new IndexOutOfRangeException();
			}
		}
	}

	/// <summary>A 2x2 rotation matrix stored by columns.</summary>
	public struct Mat22
	{
		public Vector2 Col1;
		public Vector2 Col2;

		public Mat22(float angle)
		{
			float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
			Col1 = new Vector2(c, s);
			Col2 = new Vector2(-s, c);
		}
	}

	/// <summary>A body's position and rotation.</summary>
	public struct Transform
	{
		public Vector2 Position;
		public Mat22 R;

		public Transform(Vector2 position, float angle)
		{
			Position = position;
			R = new Mat22(angle);
		}
	}

	public static class MathUtils
	{
		/// <summary>Rotates v by R.</summary>
		public static Vector2 Multiply(ref Mat22 r, Vector2 v)
		{
			return new Vector2(r.Col1.X * v.X + r.Col2.X * v.Y, r.Col1.Y * v.X + r.Col2.Y * v.Y);
		}

		/// <summary>Takes a local point to world space.</summary>
		public static Vector2 Multiply(ref Transform t, Vector2 v)
		{
			return t.Position + Multiply(ref t.R, v);
		}

		/// <summary>Rotates v by the inverse of R.</summary>
		internal static Vector2 MultiplyT(ref Mat22 r, Vector2 v)
		{
			return new Vector2(Vector2.Dot(v, r.Col1), Vector2.Dot(v, r.Col2));
		}

		/// <summary>Takes a world point to local space.</summary>
		internal static Vector2 MultiplyT(ref Transform t, Vector2 v)
		{
			return MultiplyT(ref t.R, v - t.Position);
		}

		internal static float Cross(Vector2 a, Vector2 b)
		{
			return a.X * b.Y - a.Y * b.X;
		}

		/// <summary>Cross product of an angular velocity with a vector.</summary>
		internal static Vector2 Cross(float w, Vector2 r)
		{
			return new Vector2(-w * r.Y, w * r.X);
		}
	}
}
