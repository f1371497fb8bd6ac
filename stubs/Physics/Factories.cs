// Replacement for the game's 2D physics engine (namespaces Medusa.Physics.*): own minimal code written from the game's calls.
// This file: body and fixture factories (rectangles, ellipses, polygons, compound polygons, solid arcs).
using System;
using System.Collections.Generic;
using Medusa.Physics.Collision.Shapes;
using Medusa.Physics.Common;
using Medusa.Physics.Common.Decomposition;
using Medusa.Physics.Dynamics;
using Microsoft.Xna.Framework;

namespace Medusa.Physics.Factories
{
	/// <summary>New bodies are static, at the origin, in the given world.</summary>
	public static class BodyFactory
	{
		public static Body CreateRectangle(World world, float width, float height, float density)
		{
			return CreateRectangle(world, width, height, density, null);
		}

		public static Body CreateRectangle(World world, float width, float height, float density, object userData)
		{
			Body body = new Body(world);
			body.UserData = userData as Entity;
			FixtureFactory.AttachPolygon(FixtureFactory.Rectangle(width, height), density, body);
			return body;
		}

		public static Body CreateEllipse(World world, float xRadius, float yRadius, int edges, float density)
		{
			Body body = new Body(world);
			FixtureFactory.AttachEllipse(xRadius, yRadius, edges, density, body);
			return body;
		}

		/// <summary>Concave outlines are split into convex pieces.</summary>
		public static Body CreatePolygon(World world, Vertices vertices, float density)
		{
			Body body = new Body(world);
			FixtureFactory.AttachPolygon(vertices, density, body);
			return body;
		}

		public static Body CreateCompoundPolygon(World world, List<Vertices> list, float density, BodyType bodyType = BodyType.Static)
		{
			Body body = new Body(world);
			foreach (Vertices vertices in list)
				FixtureFactory.AttachPolygon(vertices, density, body);
			body.BodyType = bodyType;
			return body;
		}

		public static Body CreateSolidArc(World world, float density, float radians, int sides, float radius, Vector2 position, float angle)
		{
			Body body = new Body(world);
			FixtureFactory.AttachExactSolidArc(density, radians, sides, radius, position, angle, body);
			return body;
		}
	}

	public static class FixtureFactory
	{
		/// <summary>A circle when both radii are equal, otherwise a polygon with the given number of edges.</summary>
		public static Fixture AttachEllipse(float xRadius, float yRadius, int edges, float density, Body body)
		{
			if (xRadius == yRadius)
				return new Fixture(body, new CircleShape(xRadius, Vector2.Zero, density));
			Vertices vertices = new Vertices();
			for (int i = 0; i < edges; i++)
			{
				float a = MathHelper.TwoPi * i / edges;
				vertices.Add(new Vector2(xRadius * (float)Math.Cos(a), yRadius * (float)Math.Sin(a)));
			}
			return AttachPolygon(vertices, density, body)[0];
		}

		/// <summary>
		/// The circular segment between the arc and its chord: sides + 1 points on a circle of the given radius
		/// around position, spanning radians and centred on the direction angle.
		/// </summary>
		public static void AttachExactSolidArc(float density, float radians, int sides, float radius, Vector2 position, float angle, Body body)
		{
			Vertices vertices = new Vertices();
			for (int i = 0; i <= sides; i++)
			{
				float a = angle - radians / 2 + radians * i / sides;
				vertices.Add(position + radius * new Vector2((float)Math.Cos(a), (float)Math.Sin(a)));
			}
			AttachPolygon(vertices, density, body);
		}

		internal static Vertices Rectangle(float width, float height)
		{
			Vector2 h = new Vector2(width / 2, height / 2);
			return new Vertices(new[] { -h, new Vector2(h.X, -h.Y), h, new Vector2(-h.X, h.Y) });
		}

		/// <summary>Attaches one polygon fixture when the outline is convex and small enough, else one per convex piece.</summary>
		internal static List<Fixture> AttachPolygon(Vertices vertices, float density, Body body)
		{
			List<Fixture> fixtures = new List<Fixture>();
			List<Vector2> points = Triangulator.Clean(vertices);
			List<Vertices> pieces;
			if (points.Count >= 3 && points.Count <= Settings.MaxPolygonVertices && Triangulator.IsConvex(points))
				pieces = new List<Vertices> { new Vertices(points) };
			else
				pieces = Triangulator.ConvexPartition(vertices);
			foreach (Vertices piece in pieces)
				fixtures.Add(new Fixture(body, new PolygonShape(piece, density)));
			return fixtures;
		}
	}
}
