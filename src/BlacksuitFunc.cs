using System;
using Spine;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for Blacksuit entities.
	/// </summary>
	class BlacksuitFunc
	{
		public static void BoneRotation(Character C, Bone B, double LookR)
		{
			throw new NotImplementedException();
		}

		public static void Animation(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void BlacksuitAI(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void BlacksuitDie(Entity Ent)
		{
			throw new NotImplementedException();
		}
	}
}
