/*
 * A search node: one waypoint, its running score, and a link back to the node it extended.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;


namespace Medusa
{
	public class AIPath
	{
		public AIPath()
		{
		}
		public float Score = 0;
		public GameObject Waypoint;
		public AIPath PreviousPath;
		
		public void Clear()
		{
			Score = 0;
			Waypoint = null;
			PreviousPath = null;
		}
	}
}
