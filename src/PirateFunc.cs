using System;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for Pirate entities: rival salvagers in player suits (they use the
	/// player's animation hooks). EnemyAI fires their first weapon; in combat, with the aim on the
	/// target, they hold the triggers of their other weapons as a player would.
	/// </summary>
	class PirateFunc
	{
		public static void PirateAI(Entity Ent)
		{
			Character C = Ent.Character;
			bool fire = C.AIState == AIState.COMBAT && C.AimRotationMix > 0.9f && C.StunTime < Engine.instance.Time;
			for (int i = 1; i < InventoryFunc.IndexedWeaponSlots.Length; i++)
			{
				InventoryItem weapon;
				if (C.Inventory.Items.TryGetValue(InventoryFunc.IndexedWeaponSlots[i], out weapon))
					PlayerFunc.HoldTrigger(C, weapon, fire);
			}
		}
	}
}
