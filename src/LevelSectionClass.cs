/*
 * Plain data holder for a class string, level names and two flags.
 */
using System.Collections.Generic;

namespace Medusa
{
	public class LevelSectionClass
	{
		public string Class;
		
		public List<string> LevelNames;
		
		public bool OverRide;
		
		public bool Tutorial;
		
		public LevelSectionClass()
		{
		}
	}
}
