using System;

namespace Medusa
{
	public class Play
	{
		/// <summary>
		/// Base of the game modes that run a level.
		/// </summary>
		[Serializable]
		public class GameMode
		{
			public virtual void LoadContent(CryptarkGame game)
			{
			}

			public virtual void SetupFunctions(Entity Ent)
			{
			}

			public virtual void Update(Engine Engine)
			{
			}
		}
	}
}
