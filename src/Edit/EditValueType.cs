/*
 * Says which value a colour or direction editor window changes; Editor sets it when opening one.
 */
namespace Medusa.Edit
{
	public enum EditValueType
	{
		GO_LIGHT_DIRECTION,
		LEVEL_AMBIENT_COLOR,
		LEVEL_BACKGROUND_COLOR,
	}
}
