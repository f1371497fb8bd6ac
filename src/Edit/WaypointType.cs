/*
 * An enumeration with no named members, so only its default value exists.
 */
namespace Medusa.Edit
{
	public enum WaypointType
	{
	}
}
