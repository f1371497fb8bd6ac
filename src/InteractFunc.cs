using Medusa.Physics.Dynamics;

namespace Medusa
{
	/// <summary>
	/// Called when a character interacts with an entity through one of its fixtures.
	/// </summary>
	public delegate void InteractFunc(Entity Ent, Fixture Fixture, Character C, bool New);
}
