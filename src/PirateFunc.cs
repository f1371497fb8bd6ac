using System;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for Pirate entities.
	/// </summary>
	class PirateFunc
	{
		public static void PirateAI(Entity Ent)
		{
			throw new NotImplementedException();
		}
	}
}
