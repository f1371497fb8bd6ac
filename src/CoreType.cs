namespace Medusa
{
	/// <summary>
	/// Special core kinds; NONE is a plain core.
	/// </summary>
	public enum CoreType
	{
		NONE,
		HEART,
		CHOIR
	}
}
