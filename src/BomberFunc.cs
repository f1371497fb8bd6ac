using System;
using Spine;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for Bomber entities.
	/// </summary>
	class BomberFunc
	{
		public static void BomberBoneRotation(Character C, Bone B, double LookR)
		{
			throw new NotImplementedException();
		}

		public static void BomberAI(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void BomberAnimation(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void BomberStart(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void BomberUpdate(Entity Ent)
		{
			throw new NotImplementedException();
		}
	}
}
