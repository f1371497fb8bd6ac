// Replacement for the Poly2Tri base types (namespace Poly2Tri): own minimal code written from the game's calls.
// This file: the triangulation point and constraint edge that the game's Poly2Tri sources derive from.
using System.Collections.Generic;
using Poly2Tri.Triangulation.Delaunay;

namespace Poly2Tri.Triangulation
{
	public class TriangulationPoint
	{
		public double X;
		public double Y;
		private List<TriangulationConstraint> edges;

		public TriangulationPoint(double x, double y)
		{
			X = x;
			Y = y;
		}

		/// <summary>Records a constraint edge that ends at this point.</summary>
		public void AddEdge(TriangulationConstraint edge)
		{
			if (edges == null)
				edges = new List<TriangulationConstraint>();
			edges.Add(edge);
		}
	}
}

namespace Poly2Tri.Triangulation.Delaunay
{
	/// <summary>An edge between two points that a triangulation must keep.</summary>
	public class TriangulationConstraint
	{
		public TriangulationPoint P;
		public TriangulationPoint Q;
	}
}
