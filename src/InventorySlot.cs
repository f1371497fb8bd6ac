/*
 * Keys for an inventory's Items and an item's Slot; NONE is 0, the default.
 */
namespace Medusa
{
	public enum InventorySlot
	{
		NONE,
		WEAPON_1,
		WEAPON_2,
		WEAPON_3,
		WEAPON_4,
		ITEM_1,
		ITEM_2,
		ITEM_3,
		ITEM_4,
		ITEM_5,
		ITEM_6,
		ABILITY,
		SHIELD,
		KEYS,
		PASSIVES
	}
}
