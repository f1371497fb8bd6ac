// Replacement for the Mercury particle library (namespace ProjectMercury.Modifiers): own minimal code written from the game's calls.
// Modifiers change live particles each update; the game uses the scale modifier.
namespace ProjectMercury.Modifiers
{
	public abstract class Modifier
	{
		/// <summary>
		/// Changes the first count particles; lifetime is the emitter's, in seconds.
		/// </summary>
		public abstract void Process(Particle[] particles, int count, float lifetime);
	}

	/// <summary>
	/// Grows or shrinks each particle from InitialScale at release to UltimateScale at death.
	/// </summary>
	public class ScaleModifier : Modifier
	{
		public float InitialScale;
		public float UltimateScale;

		public override void Process(Particle[] particles, int count, float lifetime)
		{
			for (int i = 0; i < count; i++)
				particles[i].Scale = InitialScale + (UltimateScale - InitialScale) * (particles[i].Age / lifetime);
		}
	}
}
