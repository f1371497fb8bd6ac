// Replacement for the Spine runtime (namespace Spine): own minimal code written from the game's calls.
// A plain skeleton renderer: each visible region attachment becomes a textured quad placed by its bone's
// world transform, batched per texture and drawn with DrawUserIndexedPrimitives through a BasicEffect.
// The game's passes (colour, flash, flat normal, normal map, emissive, refraction, outline, silhouette)
// pick the texture and, for solid passes, a fog colour that replaces the texel colour but keeps its alpha.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Spine
{
	public class SkeletonMeshRenderer
	{
		public BasicEffect ColorEffect, NormalRotationEffect, OutlineEffect, SilhEffect, CurrentEffect;
		GraphicsDevice device;
		Matrix transform;
		Color? solid;
		float solidAlpha = 1;
		Texture2D batchTexture;
		List<VertexPositionColorTexture> vertices = new List<VertexPositionColorTexture>();
		List<short> indices = new List<short>();
		float[] world = new float[8];

		public SkeletonMeshRenderer(GraphicsDevice device)
		{
			this.device = device;
			ColorEffect = NewEffect();
			NormalRotationEffect = NewEffect();
			OutlineEffect = NewEffect();
			SilhEffect = NewEffect();
			CurrentEffect = ColorEffect;
		}

		BasicEffect NewEffect()
		{
			return new BasicEffect(device) { TextureEnabled = true, VertexColorEnabled = true };
		}

		/// <summary>Colour pass. A flashing skeleton draws solid white; flatNormal draws the flat "facing the viewer" normal colour.</summary>
		public void BeginColor(Matrix transform, bool flash = false, bool flatNormal = false)
		{
			Begin(transform, flash ? Color.White : flatNormal ? new Color(0.5f, 0.5f, 1f) : (Color?)null, 1);
		}

		/// <summary>Normal-map pass (the Draw call asks for the normal textures).</summary>
		public void BeginNormals(Matrix transform)
		{
			Begin(transform, null, 1);
		}

		/// <summary>Outline pass in a premultiplied colour; Draw with outline set draws the silhouette shifted around the sprite.</summary>
		public void BeginOutline(Matrix transform, Color color)
		{
			var c = color.ToVector4();
			Begin(transform, c.W > 0 ? new Color(c.X / c.W, c.Y / c.W, c.Z / c.W) : Color.Transparent, c.W);
		}

		/// <summary>Solid silhouette in a straight (non-premultiplied) colour.</summary>
		public void BeginSilhouette(Matrix transform, Vector4 color)
		{
			Begin(transform, new Color(color.X, color.Y, color.Z), color.W);
		}

		void Begin(Matrix transform, Color? solid, float solidAlpha)
		{
			this.transform = transform;
			this.solid = solid;
			this.solidAlpha = solidAlpha;
		}

		public void Draw(Skeleton skeleton)
		{
			Draw(skeleton, false, false, false, false);
		}

		/// <summary>Queues the skeleton's visible regions with the page maps the flags ask for (normal, emissive or refraction; the colour texture otherwise).</summary>
		public void Draw(Skeleton skeleton, bool normals, bool outline, bool emissive, bool refraction)
		{
			if (outline)
			{
				const float d = 2f;
				DrawSkeleton(skeleton, normals, emissive, refraction, -d, 0);
				DrawSkeleton(skeleton, normals, emissive, refraction, d, 0);
				DrawSkeleton(skeleton, normals, emissive, refraction, 0, -d);
				DrawSkeleton(skeleton, normals, emissive, refraction, 0, d);
			}
			else
				DrawSkeleton(skeleton, normals, emissive, refraction, 0, 0);
		}

		void DrawSkeleton(Skeleton skeleton, bool normals, bool emissive, bool refraction, float dx, float dy)
		{
			foreach (Slot slot in skeleton.DrawOrder)
			{
				var region = slot.Attachment as RegionAttachment;
				if (region == null || slot.Disabled)
					continue;
				Texture2D texture = normals ? region.Normal : emissive ? region.Emissive : refraction ? region.Refraction : region.Texture;
				if (texture == null)
					continue;
				if (texture != batchTexture)
				{
					Flush();
					batchTexture = texture;
				}
				float a = skeleton.A * slot.A * slot.CustomA;
				Color color;
				if (solid.HasValue)
					color = new Color(1f, 1f, 1f, a * solidAlpha);
				else
					color = new Color(skeleton.R * slot.R * a, skeleton.G * slot.G * a, skeleton.B * slot.B * a, a);
				region.ComputeWorldVertices(slot.Bone, world);
				short first = (short)vertices.Count;
				for (int i = 0; i < 8; i += 2)
					vertices.Add(new VertexPositionColorTexture(new Vector3(world[i] + dx, world[i + 1] + dy, 0), color, new Vector2(region.UVs[i], region.UVs[i + 1])));
				indices.Add(first);
				indices.Add((short)(first + 1));
				indices.Add((short)(first + 2));
				indices.Add(first);
				indices.Add((short)(first + 2));
				indices.Add((short)(first + 3));
				if (vertices.Count > short.MaxValue - 4)
					Flush();
			}
		}

		public void End()
		{
			Flush();
			batchTexture = null;
		}

		void Flush()
		{
			if (vertices.Count == 0)
				return;
			BasicEffect effect = CurrentEffect ?? ColorEffect;
			Viewport vp = device.Viewport;
			effect.World = Matrix.Identity;
			effect.View = transform;
			effect.Projection = Matrix.CreateOrthographicOffCenter(0, vp.Width, vp.Height, 0, 0, 1);
			effect.Texture = batchTexture;
			// With start equal to end the effect is fully fogged: every texel takes the fog colour
			// (scaled by its alpha), which gives the solid passes.
			effect.FogEnabled = solid.HasValue;
			if (solid.HasValue)
			{
				effect.FogColor = solid.Value.ToVector3();
				effect.FogStart = effect.FogEnd = 0;
			}
			device.BlendState = BlendState.AlphaBlend;
			device.DepthStencilState = DepthStencilState.None;
			device.RasterizerState = RasterizerState.CullNone;
			device.SamplerStates[0] = SamplerState.LinearClamp;
			var v = vertices.ToArray();
			var ix = indices.ToArray();
			foreach (var pass in effect.CurrentTechnique.Passes)
			{
				pass.Apply();
				device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, v, 0, v.Length, ix, 0, ix.Length / 3);
			}
			vertices.Clear();
			indices.Clear();
		}
	}
}
