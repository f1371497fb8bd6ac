namespace Medusa
{
	/// <summary>
	/// Two level systems linked together (shielding, alarm or repair), drawn as a line on the maps.
	/// </summary>
	public class SystemLink
	{
		public GameObject Obj1;
		public GameObject Obj2;
	}
}
