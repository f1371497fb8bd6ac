using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// Four local vertices are rotated about the local origin, then offset by Position.
	/// </summary>
	public class CustomBoundingBox
	{
		private Matrix rotate;
        //Position to offset the vertices from
        public Vector2 Position;
        //Vertices in local space
        public Vector2 LocalP1;
        public Vector2 LocalP2;
        public Vector2 LocalP3;
        public Vector2 LocalP4;
        //Rotation to rotate the box by
        public float Rotation;
        //Vertices in world space
        public Vector2 WorldP1;
        public Vector2 WorldP2;
        public Vector2 WorldP3;
        public Vector2 WorldP4;
        //Lower and upper extents of the box in world space (for quick AABB checks)
        public Vector2 Lower;
        public Vector2 Upper;
        /// <summary>
        /// Leaves world vertices and extents at zero until Update is called.
        /// </summary>
        public CustomBoundingBox() { }
        public CustomBoundingBox(Vector2 position, Vector2 localP1, Vector2 localP2, Vector2 localP3, Vector2 localP4, float rotation)
        {
            this.Position = position;
            this.LocalP1 = localP1;
            this.LocalP2 = localP2;
            this.LocalP3 = localP3;
            this.LocalP4 = localP4;
            this.Rotation = rotation;
            Update();
        }
         
        /// <summary>
        /// Call after changing Position, Rotation or any local vertex, since world fields are not
        /// recomputed otherwise. Rotation is in radians, e.g. local (1,0) at pi/2 becomes (0,1).
        /// </summary>
        public void Update()
        {
            rotate = Matrix.CreateRotationZ(Rotation);
            WorldP1 = Position + Vector2.Transform(LocalP1, rotate);
            WorldP2 = Position + Vector2.Transform(LocalP2, rotate);
            WorldP3 = Position + Vector2.Transform(LocalP3, rotate);
            WorldP4 = Position + Vector2.Transform(LocalP4, rotate);
             
            // Axis-aligned extents enclosing the rotated box.
            Lower = Vector2.Min(Vector2.Min(Vector2.Min(WorldP1, WorldP2), WorldP3), WorldP4);
            Upper = Vector2.Max(Vector2.Max(Vector2.Max(WorldP1, WorldP2), WorldP3), WorldP4);
        }
	}
}
