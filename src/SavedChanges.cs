using System.Collections.Generic;

namespace Medusa
{
	/// <summary>
	/// One undo step of the editor: copies of the entities as they were before a change, and the
	/// editor's list of entities added before it (those added after it are removed by the undo).
	/// </summary>
	public class SavedChanges
	{
		public List<Entity> Entities;
		public List<long> AddedEntities;
	}
}
