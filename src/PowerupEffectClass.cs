using System.Xml.Serialization;
using TexturePackingRuntime;

namespace Medusa
{
	/// <summary>
	/// A powerup effect as read from a class file.
	/// </summary>
	public class PowerupEffectClass
	{
		public PowerupEffectType Type;
		public float Amount;
		public float Duration;
		public bool OverwritesSameType;
		public float HealthRegenAmount;
		public float HealthRegenRate;
		public bool RemoveOnFire;
		public bool HudDraw;

		[XmlIgnore]
		public TextureBounds PowerupTexture;
	}
}
