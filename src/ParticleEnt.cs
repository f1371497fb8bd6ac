using System;

namespace Medusa
{
	/// <summary>
	/// A particle effect placed in a level.
	/// </summary>
	[Serializable]
	public class ParticleEnt : Entity
	{
		public ParticleEnt()
		{
			this.Type = EntityType.PARTICLE;
		}
	}
}
