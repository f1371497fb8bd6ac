/*
 * Checks item and weapon rules on the shipped test level. Each test opens the level with Level,
 * replaces a slot's item with Give, then drives ItemsFunc, WeaponsFunc or PlayerFunc directly or
 * runs frames. Close runs before any assertion, so a failing assert cannot leave the level, its
 * campaign or the static engine instances behind for the next test sharing the ScreenManager.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Nuclex.UserInterface;
using Xunit;

namespace Medusa.Tests
{
	public class ItemRulesTests
	{
		static readonly GameTime frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));

		/// <summary>
		/// The shipped test level as -map opens it (the default suit or the one given, no enemy
		/// chosen), its first frame run and the loadout paid, so items can be used.
		/// </summary>
		static CryptarkGame Level(ScreenManager sm, string suit = null)
		{
			CryptarkGame game = StartupTests.OpenLevel("test", new Campaign(), suit);
			game.LoadoutPaid = true;
			return game;
		}

		static void Close(ScreenManager sm)
		{
			sm.RemoveAllScreens();
			sm.CurrentCampaign = null;
			// Both static instances are cleared, so a later test cannot reach this level's engine
			// through them.
			Engine.instance = null;
			CryptarkGame.instance_crypt = null;
		}

		/// <summary>
		/// The class in the slot instead of what the loadout put there.
		/// </summary>
		static InventoryItem Give(Character player, InventorySlot slot, string classfile, int? quantity = null)
		{
			// The slot is emptied first so that AddItem fills it with the requested class.
			player.RemoveItem(slot);
			return player.AddItem(slot, classfile, quantity);
		}

		static GameObject Dropped(CryptarkGame game, GameObjectType type)
		{
			// Single throws unless exactly one live object of the type exists, so this also checks
			// that a use dropped just one.
			return game.GameObjectsList.Single(o => o.Class.Type == type && !o.Removed);
		}

		[Fact]
		public void ATeleporterDropsItsBeaconThenTakesThePlayerBackAndARemoteChargeGoesOffOnlyOnceArmed()
		{
			ScreenManager sm = StartupTests.Loaded();
			CryptarkGame game = Level(sm);
			Character player = game.Player;
			InventoryItem teleporter = Give(player, InventorySlot.ITEM_2, "Items\\teleporter");
			InventoryItem remote = Give(player, InventorySlot.ITEM_3, "Items\\demo_bomb_remote");

			// The first use drops the beacon. The second use, made 20 units away, teleports the
			// player to the beacon and removes it, leaving a quantity of 0.
			ItemsFunc.Use(player, teleporter, true);
			GameObject beacon = Dropped(game, GameObjectType.TELEPORTER);
			player.Body.Position += new Vector2(20, 0);
			ItemsFunc.Use(player, teleporter, true);
			Teleport back = game.Teleports.Single();

			ItemsFunc.Use(player, remote, true);
			GameObject charge = Dropped(game, GameObjectType.DEMO_BOMB_REMOTE);
			// The charge is triggered before its code is entered, and it must not go off.
			ItemsFunc.Use(player, remote, true);
			bool offUnarmed = charge.Removed;
			// Progress equal to the code length counts as the whole code entered, and the next
			// frame acts on it.
			charge.InteractionCodeProgress = charge.InteractionCodes.Length;
			StartupTests.Frame(game, frame);
			ItemsFunc.Use(player, remote, true);
			Close(sm);

			Assert.True(beacon.Removed);
			Assert.Equal(beacon.Position, back.Destination);
			Assert.Equal(0, teleporter.ItemQuantity);
			Assert.False(offUnarmed);
			Assert.True(charge.Removed);
		}

		[Fact]
		public void HoldingInteractAtADroppedChargeEntersItsCodeWhichStartsItsTimer()
		{
			ScreenManager sm = StartupTests.Loaded();
			CryptarkGame game = Level(sm);
			Character player = game.Player;
			ItemsFunc.Use(player, Give(player, InventorySlot.ITEM_2, "Items\\demo_bomb"), true);
			GameObject charge = Dropped(game, GameObjectType.DEMO_BOMB);
			InputHelper input = sm._input;
			// Reflection sets the private keyboard states, so interact reads as held in both the
			// previous and the current state.
			FieldInfo last = typeof(InputHelper).GetField("_lastKeyboardState", BindingFlags.NonPublic | BindingFlags.Instance);
			FieldInfo current = typeof(InputHelper).GetField("_currentKeyboardState", BindingFlags.NonPublic | BindingFlags.Instance);
			Keys interact = sm.KeysBinds["互动"].Key;
			// The index of each entry is a code's numeric value, so this order must follow the
			// InteractionCode values.
			string[] directions = { "Up", "下", "左", "右" };

			// Each update ends the code entry the last interaction began, as between two frames;
			// the direction pressed with interact held must still count.
			for (int i = 0; i < 20; i++)
				StartupTests.Frame(game, frame);
			foreach (InteractionCode code in charge.InteractionCodes)
			{
				// A frame runs before each key press, so the update between two entries ends the
				// previous entry as in play.
				StartupTests.Frame(game, frame);
				last.SetValue(input, new KeyboardState(interact));
				current.SetValue(input, new KeyboardState(interact, sm.KeysBinds[directions[(int)code]].Key));
				PlayerFunc.PlayerInput(player);
			}
			StartupTests.Frame(game, frame);
			// The states are emptied because the InputHelper is shared, and held keys would
			// otherwise leak into later tests.
			last.SetValue(input, new KeyboardState());
			current.SetValue(input, new KeyboardState());
			Close(sm);

			Assert.True(charge.TimerSet);
			// The timer starts near 5. The last frame takes about 1/60 s off it, which gives
			// roughly 4.98.
			Assert.InRange(charge.Timer, 4.9f, 5f);
		}

		[Fact]
		public void AnEmpChargeStunsTheEnemyInItsFieldAndASlowBlastHurtsIt()
		{
			ScreenManager sm = StartupTests.Loaded();
			CryptarkGame game = Level(sm);
			Character player = game.Player;
			// The tank sits 8 units to the player's right, and the aim is put on it.
			var tank = new Character { Classname = "Tank", Position = player.Position + new Vector2(8, 0) };
			game.AddEntity(tank);
			player.Focus = tank.Position;
			float health = tank.Health;

			WeaponsFunc.Fire(player, Give(player, InventorySlot.WEAPON_2, "Weapons\\emp_launcher", 3));
			for (int i = 0; i < 40; i++)
				StartupTests.Frame(game, frame);
			// The tank counts as stunned while StunTime is still ahead of the game clock.
			bool stunned = tank.StunTime > game.Time;
			WeaponsFunc.Fire(player, Give(player, InventorySlot.WEAPON_4, "Weapons\\slow_blast_launcher", 3));
			for (int i = 0; i < 60; i++)
				StartupTests.Frame(game, frame);
			Close(sm);

			Assert.True(stunned);
			Assert.True(tank.Health < health);
		}

		[Fact]
		public void APullOfTheSawLauncherThrowsABurstOfThreeSpinningBlades()
		{
			ScreenManager sm = StartupTests.Loaded();
			CryptarkGame game = Level(sm);
			Character player = game.Player;
			player.Focus = player.Position + new Vector2(10, 0);
			InventoryItem launcher = Give(player, InventorySlot.WEAPON_2, "Weapons\\saw_launcher", 24);

			// Two trigger holds make a single pull. The burst then takes 3 rounds, so the ammo
			// falls from 24 to 21.
			PlayerFunc.HoldTrigger(player, launcher, true);
			PlayerFunc.HoldTrigger(player, launcher, true);
			for (int i = 0; i < 40; i++)
				StartupTests.Frame(game, frame);
			GameObject[] saws = game.GameObjectsList.Where(o => o.Class.Type == GameObjectType.SAW).ToArray();
			// The minimum over all blades means every blade must spin faster than 10.
			float spin = saws.Min(saw => Math.Abs(saw.Body.AngularVelocity));
			Close(sm);

			Assert.Equal(3, saws.Length);
			Assert.Equal(21, launcher.Ammo);
			Assert.True(spin > 10);
		}

		[Fact]
		public void TheSlowmoSuitsAbilitySlowsTheWorldWhileItsChargeDrains()
		{
			ScreenManager sm = StartupTests.Loaded();
			CryptarkGame game = Level(sm, "Players\\Slowmo");
			// The suit's ability lives in the ABILITY slot, and its charge is compared with the
			// class maximum afterwards.
			InventoryItem ability = game.Player.Inventory.Items[InventorySlot.ABILITY];

			ItemsFunc.Use(game.Player, ability);
			for (int i = 0; i < 30; i++)
				StartupTests.Frame(game, frame);
			float slowMo = game.World.SlowMo;
			Close(sm);

			Assert.InRange(slowMo, 0.35f, 0.5f);
			Assert.True(ability.CurrentItemCharge < ability.GameObjectClass.MaxCharge);
		}
	}
}
