/*
 * Puts test classes into the shared class registries and checks the campaign's purchase and resale
 * pricing of a loadout. AddClass registers each object class under its name with a price, a box
 * size and a start quantity.
 */
using Xunit;

namespace Medusa.Tests
{
	public class LoadoutPriceTests
	{
		static GameObjectClass AddClass(string name, float price, float ammoBoxQuantity = 0, int startItemQuantity = 0)
		{
			var objClass = new GameObjectClass { Classfile = name, Price = price, AmmoBoxQuantity = ammoBoxQuantity, StartItemQuantity = startItemQuantity };
			// The registry is shared with the game's class preload thread, which locks it the same way.
			lock (Classes.GameObjectClasses)
				Classes.GameObjectClasses[name] = objClass;
			return objClass;
		}

		[Fact]
		public void LoadPriceSumsTheSuitsSlotsAtTheirBoxesPlusFiveAHullPoint()
		{
			AddClass("Test\\gun", 4, 10);
			AddClass("Test\\blade", 15);
			AddClass("Test\\pack", 6, 0, 2);
			AddClass("Test\\none", 0);
			var campaign = new Campaign();
			campaign.ActivePlayerProperties.Add(new PlayerProperties
			{
				PlayerSlot = 1, ArmorLevel = 9,
				Weapon1 = "Test\\gun", Weapon1AmmoBox = 3, Weapon2 = "Test\\blade", Weapon3 = "Test\\gun", Weapon3AmmoBox = 1, Weapon4 = "Test\\none",
				Item1 = "Test\\pack", Item2 = "Test\\pack", Item3 = "Test\\none", Item4 = "Test\\none", Item5 = "Test\\pack", Item6 = "Test\\none",
			});
			lock (Classes.CharacterClasses)
			{
				Classes.CharacterClasses["Test\\Gunhead"] = new CharacterClass { Classfile = "Test\\Gunhead", PlayerType = PlayerType.Gunhead };
				Classes.CharacterClasses["Test\\Engineer"] = new CharacterClass { Classfile = "Test\\Engineer", PlayerType = PlayerType.Engineer };
			}
			// Both characters use slot 1, the PlayerSlot of the properties added above.
			var gunhead = new Character { ActivePlayerSlot = 1, Classname = "Test\\Gunhead" };
			var engineer = new Character { ActivePlayerSlot = 1, Classname = "Test\\Engineer" };

			// Armor level 9 at 5 per hull point gives 45.
			Assert.Equal(45f, Campaign.GetArmorPrice(gunhead.Class, 9));
			// For the gunhead: Weapon1 is 3 boxes × 4 = 12, the blade 15, Weapon3 is 1 box × 4 =
			// 4, two packs at 6 make 12, and armor adds 45. The pack in Item5 is not counted.
			Assert.Equal(12 + 15 + 4 + 12 + 45f, campaign.GetLoadPrice(gunhead));
			// The engineer's sum drops the blade and counts all three packs, 3 × 6 = 18.
			Assert.Equal(12 + 4 + 18 + 45f, campaign.GetLoadPrice(engineer));
		}

		[Fact]
		public void ResellPriceGivesBackRoundsAndPiecesLeftAndUnspentGearInFull()
		{
			var player = new Character();
			player.Inventory = new Inventory(player);
			player.Inventory.Items[InventorySlot.WEAPON_1] = new InventoryItem(player.Inventory, InventorySlot.WEAPON_1) { GameObjectClass = AddClass("Test\\gun", 4, 10), Ammo = 25, FullAmmo = 30 };
			player.Inventory.Items[InventorySlot.WEAPON_2] = new InventoryItem(player.Inventory, InventorySlot.WEAPON_2) { GameObjectClass = AddClass("Test\\blade", 15) };
			player.Inventory.Items[InventorySlot.ITEM_1] = new InventoryItem(player.Inventory, InventorySlot.ITEM_1) { GameObjectClass = AddClass("Test\\pack", 6, 0, 2), ItemQuantity = 1 };

			// The gun holds 25 rounds, which is 2.5 boxes of 10 at 4 each, giving 10. The blade
			// returns its full 15. The pack holds 1 of its 2 start pieces, giving half of 6, which
			// is 3.
			Assert.Equal(10 + 15 + 3f, new Campaign().GetResellLoadPrice(player));
		}
	}
}
