/*
 * A triangulation point that also links to the next and previous points of its polygon.
 */
namespace Poly2Tri.Triangulation.Polygon
{
	public class PolygonPoint : TriangulationPoint
	{
		public PolygonPoint(double x, double y) : base(x, y) { }
		public PolygonPoint Next { get; set; }
		public PolygonPoint Previous { get; set; }
	}
}
