using Spine;

namespace Medusa
{
	/// <summary>
	/// The skeleton of a gibbed entity, still drawn until RemoveTime (engine time).
	/// </summary>
	public class GibbedSkeleton
	{
		public Skeleton Skeleton;
		public float RemoveTime;

		public GibbedSkeleton(Skeleton skeleton, float removeTime)
		{
			Skeleton = skeleton;
			RemoveTime = removeTime;
		}
	}
}
