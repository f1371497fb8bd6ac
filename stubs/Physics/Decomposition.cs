// Replacement for the game's 2D physics engine (namespaces Medusa.Physics.*): own minimal code written from the game's calls.
// This file: convex decomposition (ear clipping, then merging triangles into convex pieces), texture outline tracing and
// vertex reduction.
using System;
using System.Collections.Generic;
using Medusa.Physics.Common;
using Microsoft.Xna.Framework;

namespace Medusa.Physics.Common.Decomposition
{
	public static class EarclipDecomposer
	{
		public static List<Vertices> ConvexPartition(Vertices vertices)
		{
			return Triangulator.ConvexPartition(vertices);
		}
	}

	public static class BayazitDecomposer
	{
		public static List<Vertices> ConvexPartition(Vertices vertices)
		{
			return Triangulator.ConvexPartition(vertices);
		}
	}

	/// <summary>
	/// Splits a simple polygon (either winding; touching seams such as a keyhole ring are fine) into triangles by
	/// ear clipping, then greedily merges neighbours across shared diagonals while the result stays convex and
	/// within Settings.MaxPolygonVertices.
	/// </summary>
	internal static class Triangulator
	{
		private const float Epsilon = 1e-6f;

		/// <summary>Drops repeated consecutive points (also last against first).</summary>
		internal static List<Vector2> Clean(IList<Vector2> input)
		{
			List<Vector2> points = new List<Vector2>();
			foreach (Vector2 p in input)
			{
				if (points.Count == 0 || Vector2.DistanceSquared(points[points.Count - 1], p) > Epsilon * Epsilon)
					points.Add(p);
			}
			while (points.Count > 1 && Vector2.DistanceSquared(points[0], points[points.Count - 1]) <= Epsilon * Epsilon)
				points.RemoveAt(points.Count - 1);
			return points;
		}

		private static float Turn(Vector2 a, Vector2 b, Vector2 c)
		{
			return MathUtils.Cross(b - a, c - b);
		}

		/// <summary>True when no corner turns against the winding (straight corners allowed).</summary>
		internal static bool IsConvex(IList<Vector2> points)
		{
			int n = points.Count;
			float area = 0;
			for (int i = 0; i < n; i++)
				area += MathUtils.Cross(points[i], points[(i + 1) % n]);
			float sign = area >= 0 ? 1 : -1;
			for (int i = 0; i < n; i++)
			{
				if (sign * Turn(points[i], points[(i + 1) % n], points[(i + 2) % n]) < -Epsilon)
					return false;
			}
			return true;
		}

		internal static List<Vertices> ConvexPartition(Vertices vertices)
		{
			List<Vertices> result = new List<Vertices>();
			List<Vector2> points = Clean(vertices);
			if (points.Count < 3)
				return result;
			float area = 0;
			for (int i = 0; i < points.Count; i++)
				area += MathUtils.Cross(points[i], points[(i + 1) % points.Count]);
			if (area < 0)
				points.Reverse();

			List<List<int>> polygons = Merge(EarClip(points), points);
			foreach (List<int> polygon in polygons)
			{
				Vertices piece = new Vertices();
				foreach (int i in polygon)
					piece.Add(points[i]);
				result.Add(piece);
			}
			return result;
		}

		private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
		{
			return MathUtils.Cross(b - a, p - a) >= -Epsilon && MathUtils.Cross(c - b, p - b) >= -Epsilon && MathUtils.Cross(a - c, p - c) >= -Epsilon;
		}

		private static bool IsEar(List<int> ring, int at, List<Vector2> points)
		{
			int n = ring.Count;
			Vector2 a = points[ring[(at + n - 1) % n]], b = points[ring[at]], c = points[ring[(at + 1) % n]];
			if (Turn(a, b, c) <= Epsilon)
				return false;
			for (int k = 0; k < n; k++)
			{
				Vector2 p = points[ring[k]];
				if (p == a || p == b || p == c)
					continue;
				if (InTriangle(p, a, b, c))
					return false;
			}
			return true;
		}

		/// <summary>Triangles as index triples, counter-clockwise. Slivers with no area are left out.</summary>
		private static List<List<int>> EarClip(List<Vector2> points)
		{
			List<List<int>> triangles = new List<List<int>>();
			List<int> ring = new List<int>();
			for (int i = 0; i < points.Count; i++)
				ring.Add(i);
			int at = 0, misses = 0;
			while (ring.Count > 3)
			{
				at %= ring.Count;
				int n = ring.Count;
				if (IsEar(ring, at, points) || misses >= n)
				{
					// With no ear left (a self-touching outline), the current corner is cut anyway so the loop ends.
					int a = ring[(at + n - 1) % n], b = ring[at], c = ring[(at + 1) % n];
					if (Turn(points[a], points[b], points[c]) > Epsilon)
						triangles.Add(new List<int> { a, b, c });
					ring.RemoveAt(at);
					misses = 0;
				}
				else
				{
					at++;
					misses++;
				}
			}
			if (Turn(points[ring[0]], points[ring[1]], points[ring[2]]) > Epsilon)
				triangles.Add(new List<int>(ring));
			return triangles;
		}

		private static List<List<int>> Merge(List<List<int>> polygons, List<Vector2> points)
		{
			bool merged = true;
			while (merged)
			{
				merged = false;
				for (int i = 0; i < polygons.Count; i++)
				{
					for (int j = i + 1; j < polygons.Count; j++)
					{
						List<int> joined = Join(polygons[i], polygons[j], points);
						if (joined == null)
							continue;
						polygons[i] = joined;
						polygons.RemoveAt(j);
						j--;
						merged = true;
					}
				}
			}
			return polygons;
		}

		/// <summary>The union of two pieces sharing an edge, or null when they share none or the union is not convex or too big.</summary>
		private static List<int> Join(List<int> p, List<int> q, List<Vector2> points)
		{
			if (p.Count + q.Count - 2 > Settings.MaxPolygonVertices)
				return null;
			for (int k = 0; k < p.Count; k++)
			{
				int p0 = p[k], p1 = p[(k + 1) % p.Count];
				for (int l = 0; l < q.Count; l++)
				{
					if (q[l] != p1 || q[(l + 1) % q.Count] != p0)
						continue;
					List<int> joined = new List<int>();
					for (int m = 1; m <= p.Count; m++)
						joined.Add(p[(k + m) % p.Count]);
					for (int m = 2; m < q.Count; m++)
						joined.Add(q[(l + m) % q.Count]);
					List<Vector2> outline = new List<Vector2>();
					foreach (int index in joined)
						outline.Add(points[index]);
					return IsConvex(outline) ? joined : null;
				}
			}
			return null;
		}
	}
}

namespace Medusa.Physics.Common.PolygonManipulation
{
	public static class PolygonTools
	{
		/// <summary>
		/// Traces the outline of the first opaque shape (alpha of at least 128) met in row order in packed RGBA
		/// pixel data, walking pixel edges; one point per corner, in pixel units. Holes are not traced.
		/// </summary>
		public static Vertices CreatePolygon(uint[] data, int width, bool holeDetection)
		{
			int height = data.Length / width;
			Func<int, int, bool> solid = (x, y) => x >= 0 && y >= 0 && x < width && y < height && (data[y * width + x] >> 24) >= 128;
			Vertices outline = new Vertices();
			int start = Array.FindIndex(data, p => (p >> 24) >= 128);
			if (start < 0)
				return outline;

			// Walk corner to corner keeping solid pixels on the left (screen view). Directions: 0 up, 1 right, 2 down, 3 left.
			int sx = start % width, sy = start / width;
			int cx = sx, cy = sy, direction = 3;
			int[] dx = { 0, 1, 0, -1 }, dy = { -1, 0, 1, 0 };
			int limit = 4 * (width + 1) * (height + 1);
			do
			{
				bool tl = solid(cx - 1, cy - 1), tr = solid(cx, cy - 1), bl = solid(cx - 1, cy), br = solid(cx, cy);
				int next;
				if (tl && br && !tr && !bl)
					next = direction == 1 ? 0 : 2;
				else if (tr && bl && !tl && !br)
					next = direction == 0 ? 3 : 1;
				else if (tl && !tr)
					next = 0;
				else if (tr && !br)
					next = 1;
				else if (br && !bl)
					next = 2;
				else
					next = 3;
				if (next != direction)
					outline.Add(new Vector2(cx, cy));
				direction = next;
				cx += dx[direction];
				cy += dy[direction];
			}
			while ((cx != sx || cy != sy) && --limit > 0);
			return outline;
		}
	}

	public static class SimplifyTools
	{
		/// <summary>Drops points closer than the distance to the last kept one; outlines that would fall under three points are returned unchanged.</summary>
		public static Vertices ReduceByDistance(Vertices vertices, float distance)
		{
			if (vertices.Count <= 3)
				return vertices;
			float limit = distance * distance;
			Vertices result = new Vertices();
			foreach (Vector2 p in vertices)
			{
				if (result.Count == 0 || Vector2.DistanceSquared(result[result.Count - 1], p) >= limit)
					result.Add(p);
			}
			if (result.Count > 1 && Vector2.DistanceSquared(result[result.Count - 1], result[0]) < limit)
				result.RemoveAt(result.Count - 1);
			return result.Count < 3 ? vertices : result;
		}
	}
}
