using System;
using Spine;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for Viper entities.
	/// </summary>
	class ViperFunc
	{
		public static void BoneRotation(Character C, Bone B, double LookR)
		{
			throw new NotImplementedException();
		}

		public static void Animation(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void Update(Entity Ent)
		{
			throw new NotImplementedException();
		}
	}
}
