/*
 * Holds a polygon as a triangle fan and produces textured, coloured vertices for drawing at a
 * given position and rotation. The constructor copies the points, builds fan indices around vertex
 * 0 and maps texture coordinates from a rectangle. GetTriangleList returns the same index and
 * vertex arrays on every call, and rebuilds the vertices only when position or rotation change or
 * a rebuild is forced.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TexturePolygonLib
{
	public class TexturePolygon
	{
		/// <summary>
		/// Static and shared by every instance. It holds transformed points only for the length of
		/// one rebuild and grows when a polygon has more than its current length.
		/// </summary>
		private static Vector2[] _scratchVertBuffer = new Vector2[12];
		private Vector2[] _points;
		private int _triangleCount;
		private Vector2[] _uvs;
		private Color _color;

		private int[] _cachedIndices;

		public Vector2[] Points
		{
			get { return _points; }
			private set { _points = value; }
		}

		public int Count
		{
			get { return _points.Length; }
		}

		public TexturePolygon(Vector2[] points, Vector2 topLeft, Vector2 bottomRight, Color color)
		{
			// The points are copied, so later changes to the caller's array do not move this
			// polygon.
			_points = new Vector2[points.Length];
			Array.Copy(points, _points, points.Length);
			int count = _points.Length;

			cachedPoints = new VertexPositionColorTexture[count];
			_uvs = new Vector2[count];

			_color = color;

			List<int> indices = new List<int>();
			// Fan indices, e.g. with 4 points: (0,1,2), (0,2,3), (0,3,0); the modulo wraps the
			// last index back to 0.
			for (int i = 1; i < count; i++)
			{
				indices.Add(0);
				indices.Add(i);
				indices.Add((i + 1) % count);
				_triangleCount++;
			}
			_cachedIndices = indices.ToArray();

			Map(topLeft, bottomRight);
		}

		public void Map(Vector2 topLeft, Vector2 bottomRight)
		{
			// Each UV is the absolute value of (point + topLeft) divided by the rectangle size,
			// e.g. topLeft (0,0), bottomRight (100,50), point (50,25) gives (0.5,0.5).
			float width = bottomRight.X - topLeft.X;
			float height = bottomRight.Y - topLeft.Y;
			for (int i = 0; i < _points.Length; i++)
			{
				_uvs[i] = new Vector2(
					Math.Abs((Points[i].X + topLeft.X) / width),
					Math.Abs((Points[i].Y + topLeft.Y) / height));
			}
		}

		Vector2 lastPosition;
		/// <summary>
		/// NaN compares unequal to every value, so the first GetTriangleList call always rebuilds.
		/// </summary>
		float lastRoation = float.NaN;

		VertexPositionColorTexture[] cachedPoints;
		public void GetTriangleList(Vector2 position,
			float rotation,
			out VertexPositionColorTexture[] points,
			out int vertexCount,
			out int[] indices,
			out int triangleCount,
			bool forceRebuild = false)
		{
			triangleCount = _triangleCount;
			indices = _cachedIndices;
			vertexCount = _points.Length;

			// Vertices are rebuilt on the first call, when forced, or when position or rotation differ
			// from the last build; otherwise the cached vertices are handed back.
			if (forceRebuild || lastPosition != position || lastRoation != rotation)
			{
				Matrix transform;
				// A zero rotation needs only a translation matrix.
				if (rotation == 0)
				{
					transform = Matrix.CreateTranslation(new Vector3(position, 0));
				}
				else
				{
					ProjectMercury.Util.CreateTransformationMatrix(ref position, rotation, out transform);
				}

				if (_scratchVertBuffer.Length < Count)
				{
					_scratchVertBuffer = new Vector2[Count];
				}
				Vector2.Transform(_points, ref transform, _scratchVertBuffer);

				for (int i = 0; i < Count; i++)
				{
					cachedPoints[i] = new VertexPositionColorTexture(new Vector3(_scratchVertBuffer[i], 0), _color, _uvs[i]);
				}

				// Callers receive the internal cached array, which the next rebuild overwrites in
				// place.
				points = cachedPoints;
				lastPosition = position;
				lastRoation = rotation;
			}
			else
			{
				points = cachedPoints;
			}
		}
	}
}
