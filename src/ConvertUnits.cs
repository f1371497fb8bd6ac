using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// Converts between display units (pixels) and the physics world's simulation units.
	/// </summary>
	public static class ConvertUnits
	{
		private static float _displayUnitsToSimUnitsRatio = 1f;
		private static float _simUnitsToDisplayUnitsRatio = 1f;

		public static void SetDisplayUnitToSimUnitRatio(float displayUnitsPerSimUnit)
		{
			_displayUnitsToSimUnitsRatio = displayUnitsPerSimUnit;
			_simUnitsToDisplayUnitsRatio = 1 / displayUnitsPerSimUnit;
		}

		public static float ToDisplayUnits(float simUnits)
		{
			return simUnits * _displayUnitsToSimUnitsRatio;
		}

		public static Vector2 ToDisplayUnits(this Vector2 simUnits)
		{
			return simUnits * _displayUnitsToSimUnitsRatio;
		}

		public static Vector3 ToDisplayUnits(Vector3 simUnits)
		{
			return simUnits * _displayUnitsToSimUnitsRatio;
		}

		public static float ToSimUnits(float displayUnits)
		{
			return displayUnits * _simUnitsToDisplayUnitsRatio;
		}

		public static Vector2 ToSimUnits(Vector2 displayUnits)
		{
			return displayUnits * _simUnitsToDisplayUnitsRatio;
		}

		public static Vector3 ToSimUnits(Vector3 displayUnits)
		{
			return displayUnits * _simUnitsToDisplayUnitsRatio;
		}
	}
}
