/*
 * Row kinds for a debrief box; the tech, money and graph rows all pass Text.
 */
namespace Medusa
{
	public enum DebriefEntryType
	{
		Text,
		Divider,
	}
}
