using System;

namespace Medusa
{
	/// <summary>
	/// A collision shape placed in a level.
	/// </summary>
	[Serializable]
	public class Collision : Entity
	{
	}
}
