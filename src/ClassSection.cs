using System;
using System.Collections.Generic;

namespace Medusa
{
	/// <summary>
	/// Level sections an object offers only on ships of one class.
	/// </summary>
	[Serializable]
	public class ClassSection
	{
		public string Class;
		public bool Tutorial;
		public bool OverRide;
		public List<string> LevelNames = new List<string>();
	}
}
