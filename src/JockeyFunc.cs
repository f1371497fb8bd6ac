using System;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for Jockey entities.
	/// </summary>
	class JockeyFunc
	{
		public static void JockeyAnimation(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void JockeyStart(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void JockeyUpdate(Entity Ent)
		{
			throw new NotImplementedException();
		}
	}
}
