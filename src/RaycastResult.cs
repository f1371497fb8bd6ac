namespace Medusa
{
	/// <summary>
	/// An entity hit by a ray and the fraction along the ray where it was hit.
	/// </summary>
	public class RaycastResult
	{
		public Entity Entity;
		public float Fraction;

		public RaycastResult(Entity entity, float fraction)
		{
			this.Entity = entity;
			this.Fraction = fraction;
		}
	}
}
