namespace Medusa
{
	/// <summary>
	/// A behaviour hook on an entity (update, start, movement, animation...).
	/// </summary>
	public delegate void EntityFunc(Entity Ent);
}
