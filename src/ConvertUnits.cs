using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// The physics world works in simulation units, drawing in display units (pixels). Start sets
	/// how many pixels one simulation unit spans; everything else converts through here.
	/// </summary>
	public static class ConvertUnits
	{
		public static float DisplayUnitsPerSimUnit = 1f;

		/// <summary>
		/// Particles are triggered at simulation positions but their emitters are set up in
		/// pixels, so the particle library takes the same ratio.
		/// </summary>
		public static void SetDisplayUnitToSimUnitRatio(float Ratio)
		{
			DisplayUnitsPerSimUnit = Ratio;
			ProjectMercury.ParticleEffect.PositionScale = Ratio;
		}

		public static float ToDisplayUnits(float SimUnits)
		{
			return SimUnits * DisplayUnitsPerSimUnit;
		}

		public static Vector2 ToDisplayUnits(this Vector2 SimUnits)
		{
			return SimUnits * DisplayUnitsPerSimUnit;
		}

		public static Vector3 ToDisplayUnits(Vector3 SimUnits)
		{
			return SimUnits * DisplayUnitsPerSimUnit;
		}

		public static float ToSimUnits(float DisplayUnits)
		{
			return DisplayUnits / DisplayUnitsPerSimUnit;
		}

		public static Vector2 ToSimUnits(Vector2 DisplayUnits)
		{
			return DisplayUnits / DisplayUnitsPerSimUnit;
		}
	}
}
