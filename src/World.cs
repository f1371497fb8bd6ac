using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// The physics world, with the layer and entity kind the editor works on.
	/// </summary>
	public class World : Medusa.Physics.Dynamics.World
	{
		public Layer SelectLayer;
		public EntityType GameLayerEntityType;
		public GameObjectType GameLayerGameObjectType;

		public World(Vector2 gravity) : base(gravity)
		{
		}
	}
}
