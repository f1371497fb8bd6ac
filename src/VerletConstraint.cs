/*
 * Defines constraints for verlet points, where each Solve call nudges point positions. The base
 * Solve does nothing, the pin variant snaps a point onto a Spine bone, and the distance variant
 * pulls two points toward a rest length.
 */
using Medusa.Physics.Common;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Spine;
using Microsoft.Xna.Framework.Audio;
using Medusa;

namespace Medusa
{
	public class VerletConstraint
	{
		public virtual void Solve()
		{
		}
	}
	
	public class VerletBonePinConstraint : VerletConstraint
	{
		public VerletPoint Point;
		
		public Entity Entity;
		public Bone Bone;
		
		public VerletBonePinConstraint(VerletPoint point, Entity entity, Bone bone)
		{
			Point = point;
			Entity = entity;
			Bone = bone;
		}
		
		public override void Solve()
		{
			Point.Position = SpineFunc.GetBonePosition(Entity, Bone);
		}
	}
	
	public class VerletDistanceConstraint : VerletConstraint
	{
		public VerletPoint PointA;
		public VerletPoint PointB;
		public float Distance;
		
		public VerletDistanceConstraint(VerletPoint pointA, VerletPoint pointB, float distance)
		{
			PointA = pointA;
			PointB = pointB;
			Distance = distance;
		}
		
		public override void Solve()
		{
			var delta = PointB.Position - PointA.Position;
			var currentDist = delta.Length();
			
			if (currentDist == 0f)
				return;
			
			// Each point moves half the error, so their midpoint stays put. At distance 10 with a
			// rest length of 8, diff is 0.2 and each point moves 1 toward the other; zero distance
			// returns early to avoid dividing by zero.
			var diff = (currentDist - Distance) / currentDist;
			
			var offset = delta * diff * 0.5f;
			
			PointA.Position += offset;
			PointB.Position -= offset;
		}
	}
}
