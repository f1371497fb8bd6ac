using System;

namespace Medusa.Edit
{
	/// <summary>
	/// A saved group of entities, placed by their PrefabOffset from the first one.
	/// </summary>
	[Serializable]
	public class Prefab
	{
		public Entity[] Entities;
	}
}
