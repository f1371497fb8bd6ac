using System;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for HelperSentry entities.
	/// </summary>
	class HelperSentryFunc
	{
		public static void HelperSentryAI(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void HelperSentryRotate(Entity Ent)
		{
			throw new NotImplementedException();
		}
	}
}
