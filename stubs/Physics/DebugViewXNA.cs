// Replacement for the game's 2D physics engine (namespaces Medusa.Physics.*): own minimal code written from the game's calls.
// This file: a plain debug renderer that draws every fixture's outline as lines.
using System;
using System.Collections.Generic;
using Medusa.Physics.Collision.Shapes;
using Medusa.Physics.Dynamics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa.Physics.DebugViews
{
	public class DebugViewXNA
	{
		/// <summary>None by default. Shape draws the outlines; the other flags are read by the game.</summary>
		public DebugViewFlags Flags;
		private World world;
		private BasicEffect effect;
		private List<VertexPositionColor> lines = new List<VertexPositionColor>();

		public DebugViewXNA(World world)
		{
			this.world = world;
		}

		public void LoadContent(GraphicsDevice device)
		{
			effect = new BasicEffect(device);
			effect.VertexColorEnabled = true;
		}

		/// <summary>Draws the outlines in simulation units: green dynamic, blue kinematic, grey static, red disabled.</summary>
		public void RenderDebugData(Matrix projection, Matrix view)
		{
			if (effect == null || (Flags & DebugViewFlags.Shape) == 0)
				return;
			lines.Clear();
			foreach (Fixture f in world.Fixtures)
			{
				Color color = !f.Body.Enabled ? Color.Red : f.Body.BodyType == BodyType.Dynamic ? Color.LightGreen
					: f.Body.BodyType == BodyType.Kinematic ? Color.LightBlue : Color.Gray;
				f.Synchronize();
				Vector2[] outline = f.WorldVertices;
				if (outline == null)
				{
					float r = ((CircleShape)f.Shape).Radius;
					outline = new Vector2[16];
					for (int i = 0; i < outline.Length; i++)
					{
						float a = MathHelper.TwoPi * i / outline.Length;
						outline[i] = f.WorldCenter + r * new Vector2((float)Math.Cos(a), (float)Math.Sin(a));
					}
				}
				for (int i = 0; i < outline.Length; i++)
				{
					lines.Add(new VertexPositionColor(new Vector3(outline[i], 0), color));
					lines.Add(new VertexPositionColor(new Vector3(outline[(i + 1) % outline.Length], 0), color));
				}
			}
			if (lines.Count == 0)
				return;
			effect.Projection = projection;
			effect.View = view;
			effect.World = Matrix.Identity;
			VertexPositionColor[] data = lines.ToArray();
			foreach (EffectPass pass in effect.CurrentTechnique.Passes)
			{
				pass.Apply();
				effect.GraphicsDevice.DrawUserPrimitives(PrimitiveType.LineList, data, 0, data.Length / 2);
			}
		}
	}
}
