using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// Called when an entity hears a sound made by Source at Position.
	/// </summary>
	public delegate void HearSoundFunc(Entity Ent, Vector2 Position, Entity Source, bool Alarm, string Sound);
}
