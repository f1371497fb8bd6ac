namespace Poly2Tri.Triangulation.Delaunay.Sweep
{
	public class DTSweepConstraint : TriangulationConstraint
	{
		/// <summary>
		/// Give two points in any order. Will always be ordered so
		/// that q.y > p.y and q.x > p.x if same y value
		/// </summary>
		public DTSweepConstraint(TriangulationPoint p1, TriangulationPoint p2)
		{
			this.P = p1;
			this.Q = p2;
			if(p1.Y > p2.Y)
			{
				this.Q = p1;
				this.P = p2;
			}
			else if(p1.Y == p2.Y)
			{
				if(p1.X > p2.X)
				{
					Q = p1;
					P = p2;
				}
			}
			// Runs after the ordering above, so the edge is always registered on the upper
			// endpoint Q only.
			this.Q.AddEdge(this);
		}
	}
}
