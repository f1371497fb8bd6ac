namespace Medusa
{
	/// <summary>
	/// A level section candidate with the flips and rotation to place it with.
	/// </summary>
	public class SectionToTry
	{
		public string Name;
		public bool FlipH;
		public bool FlipV;
		public float Rotation;
		public bool FinalPod;
		public bool CryptarkCore;

		public SectionToTry(string name, bool flipH = false, bool flipV = false, float rotation = 0f, bool finalPod = false, bool cryptarkCore = false)
		{
			Name = name;
			FlipH = flipH;
			FlipV = flipV;
			Rotation = rotation;
			FinalPod = finalPod;
			CryptarkCore = cryptarkCore;
		}
	}
}
