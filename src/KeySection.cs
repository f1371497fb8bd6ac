namespace Medusa
{
	/// <summary>
	/// The group a keybind is listed under in the options menu.
	/// </summary>
	public enum KeySection
	{
		Movement,
		Weapons,
		Items,
		Other,
	}
}
