using System;

namespace Medusa
{
	/// <summary>
	/// A sound placed in a level.
	/// </summary>
	[Serializable]
	public class SoundEffectEnt : Entity
	{
		public SoundEffectEnt()
		{
			this.Type = EntityType.SOUNDEFFECT;
		}
	}
}
