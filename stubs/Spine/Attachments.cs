// Replacement for the Spine runtime (namespace Spine): own minimal code written from the game's calls.
// Slot attachments (textured regions and bounding-box polygons), the SpriteAttacher that makes a region
// from loose textures, and SkeletonBounds with the hit tests the game runs against bounding boxes.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace Spine
{
	public abstract class Attachment
	{
		public string Name;
	}

	/// <summary>A textured quad placed in its bone's space. Corners are kept as BL, TL, TR, BR pairs.</summary>
	public class RegionAttachment : Attachment
	{
		public float X, Y, ScaleX = 1, ScaleY = 1;
		internal float Rotation, Width, Height;
		internal Texture2D Texture, Normal, Emissive, Refraction;
		internal float[] Offsets = new float[8], UVs = new float[8];

		/// <summary>
		/// Places the quad and its texture coordinates for a packed rectangle (x, y, w, h) on a page of
		/// pageW x pageH, cut from an original image of origW x origH whose blank margin starts at
		/// (offX, offY) from its bottom left. A rotated rectangle is stored turned a quarter turn
		/// counter-clockwise on the page.
		/// </summary>
		internal void SetRegion(int pageW, int pageH, int x, int y, int w, int h, int origW, int origH, int offX, int offY, bool rotate)
		{
			float sx = Width / origW, sy = Height / origH;
			float left = -Width / 2 + offX * sx, bottom = -Height / 2 + offY * sy;
			float right = left + w * sx, top = bottom + h * sy;
			float[] local = { left, bottom, left, top, right, top, right, bottom };
			float cos = (float)Math.Cos(Rotation * Math.PI / 180), sin = (float)Math.Sin(Rotation * Math.PI / 180);
			for (int i = 0; i < 8; i += 2)
			{
				float lx = local[i] * ScaleX, ly = local[i + 1] * ScaleY;
				Offsets[i] = X + lx * cos - ly * sin;
				Offsets[i + 1] = Y + lx * sin + ly * cos;
			}
			float u = (float)x / pageW, v = (float)y / pageH;
			if (rotate)
			{
				float u2 = (float)(x + h) / pageW, v2 = (float)(y + w) / pageH;
				SetUVs(u2, v2, u, v2, u, v, u2, v);
			}
			else
			{
				float u2 = (float)(x + w) / pageW, v2 = (float)(y + h) / pageH;
				SetUVs(u, v2, u, v, u2, v, u2, v2);
			}
		}

		void SetUVs(params float[] uvs)
		{
			Array.Copy(uvs, UVs, 8);
		}

		internal void ComputeWorldVertices(Bone bone, float[] world)
		{
			Transform(bone, Offsets, world);
		}

		internal static void Transform(Bone bone, float[] local, float[] world)
		{
			float x = bone.Skeleton.X + bone.WorldX, y = bone.Skeleton.Y + bone.WorldY;
			for (int i = 0; i + 1 < local.Length; i += 2)
			{
				float lx = local[i], ly = local[i + 1];
				world[i] = x + lx * bone.M00 + ly * bone.M01;
				world[i + 1] = y + lx * bone.M10 + ly * bone.M11;
			}
		}
	}

	/// <summary>A polygon in its bone's space, as x, y pairs.</summary>
	public class BoundingBoxAttachment : Attachment
	{
		public float[] Vertices;

		/// <summary>Writes the polygon in skeleton-world coordinates (skeleton position included).</summary>
		public void ComputeWorldVertices(Bone bone, float[] worldVertices)
		{
			RegionAttachment.Transform(bone, Vertices, worldVertices);
		}
	}

	public static class SpriteAttacher
	{
		/// <summary>A region attachment that shows a whole texture (with its normal and refraction maps).</summary>
		public static RegionAttachment NewRegionAttachment(Texture2D texture, Texture2D normal, Texture2D refraction, string name, float x, float y, float scaleX, float scaleY)
		{
			var a = new RegionAttachment {
				Name = name, X = x, Y = y, ScaleX = scaleX, ScaleY = scaleY,
				Width = texture.Width, Height = texture.Height,
				Texture = texture, Normal = normal, Refraction = refraction
			};
			a.SetRegion(texture.Width, texture.Height, 0, 0, texture.Width, texture.Height, texture.Width, texture.Height, 0, 0, false);
			return a;
		}
	}

	/// <summary>The world polygons of a skeleton's attached bounding boxes, with their bounding rectangle.</summary>
	public class SkeletonBounds
	{
		public List<BoundingBoxAttachment> BoundingBoxes = new List<BoundingBoxAttachment>();
		List<float[]> polygons = new List<float[]>();
		float minX, minY, maxX, maxY;

		public void Update(Skeleton skeleton, bool updateAabb)
		{
			BoundingBoxes.Clear();
			int count = 0;
			foreach (var slot in skeleton.Slots)
			{
				var box = slot.Attachment as BoundingBoxAttachment;
				if (box == null)
					continue;
				if (count == polygons.Count || polygons[count].Length != box.Vertices.Length)
				{
					if (count == polygons.Count)
						polygons.Add(null);
					polygons[count] = new float[box.Vertices.Length];
				}
				box.ComputeWorldVertices(slot.Bone, polygons[count]);
				BoundingBoxes.Add(box);
				count++;
			}
			polygons.RemoveRange(count, polygons.Count - count);
			if (!updateAabb)
				return;
			minX = minY = float.MaxValue;
			maxX = maxY = float.MinValue;
			foreach (var p in polygons)
			{
				for (int i = 0; i + 1 < p.Length; i += 2)
				{
					minX = Math.Min(minX, p[i]);
					maxX = Math.Max(maxX, p[i]);
					minY = Math.Min(minY, p[i + 1]);
					maxY = Math.Max(maxY, p[i + 1]);
				}
			}
		}

		public bool AabbContainsPoint(float x, float y)
		{
			return x >= minX && x <= maxX && y >= minY && y <= maxY;
		}

		/// <summary>The first bounding box whose polygon holds the point, or null.</summary>
		public BoundingBoxAttachment ContainsPoint(float x, float y)
		{
			for (int b = 0; b < polygons.Count; b++)
			{
				float[] p = polygons[b];
				bool inside = false;
				for (int i = 0, j = p.Length - 2; i < p.Length; j = i, i += 2)
				{
					float yi = p[i + 1], yj = p[j + 1];
					if ((yi > y) != (yj > y) && x < p[i] + (y - yi) / (yj - yi) * (p[j] - p[i]))
						inside = !inside;
				}
				if (inside)
					return BoundingBoxes[b];
			}
			return null;
		}
	}
}
