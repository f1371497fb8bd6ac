using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Xunit;

namespace Medusa.Tests
{
	public class ShipDefenceTests
	{
		static readonly GameTime frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));

		/// <summary>
		/// The level of a star-map enemy of the wave's tier (the first of the ship class named, or
		/// the wave's only one), with the systems given in place of those it was generated with,
		/// played with the default suit once the loadout is paid.
		/// </summary>
		static CryptarkGame Play(int wave, string shipClass, params string[] systems)
		{
			ScreenManager sm = StartupTests.Loaded();
			sm.PreloadInGameContent();
			sm.CurrentCampaign = new Campaign { TotalWaves = 7, WaveNumber = wave };
			sm.LastEnemyOption = null;
			CryptarkGame.GenerateWave(Vector2.Zero);
			EnemyOption enemy = sm.CurrentCampaign.Waves[0].Enemies.First(e => shipClass == null || e.ShipClass.Name == shipClass);
			if (systems.Length > 0)
				enemy.IncludedSystems = new List<string>(systems);
			CryptarkGame game = CampaignTests.StartLevel(enemy);
			game.LoadoutPaid = true;
			// The mission, and with it the player's loadout, starts a second into the level.
			Run(game, 1.1);
			return game;
		}

		static void Run(CryptarkGame game, double seconds)
		{
			for (double end = game.Time + seconds; game.Time < end; )
				StartupTests.Frame(game, frame);
		}

		static void Leave()
		{
			ScreenManager sm = StartupTests.Loaded();
			sm.RemoveAllScreens();
			sm.CurrentCampaign = null;
			sm.LastEnemyOption = null;
		}

		static GameObject System(string classfile)
		{
			return Nemesis.instance.Systems.Single(s => s.Classfile == "System\\" + classfile);
		}

		[Fact]
		public void ShuffledSystemsSwapPlacesAndTheFailsafeAndDestructSystemsAnswerTheNextSystemDestroyed()
		{
			CryptarkGame game = Play(3, "Bulwark", "core_2", "destruct_2", "failsafe_2", "jammer", "shield", "shuffle_2");
			GameObject core = System("core_2");
			List<GameObject> systems = Nemesis.instance.Systems.ToList();
			List<Vector2> places = systems.Select(s => s.Position).ToList();
			System("shuffle_2").NextShuffle = (float)game.Time;
			Run(game, 0.1);
			List<Vector2> shuffled = systems.Select(s => s.Position).ToList();
			// The core's shield is shown again where the core now stands.
			Vector2 coreShield = core.SystemShieldedEffect.Position;

			// The jammer is shot down: the failsafe becomes a jammer in its place and the destruct
			// system blows up where the jammer stood.
			GameObject jammer = System("jammer"), failsafe = System("failsafe_2");
			OFunc.ObjectDamage(jammer.Children[0], 100, jammer.Position, Vector2.UnitX);
			Run(game, 0.1);
			GameObject newJammer = Nemesis.instance.FailsafeSystems.Single();
			GameObject blast = game.GameObjectsList.Single(g => g.Classfile == "Hazards\\destruct_explosion");
			OFunc.ObjectDamage(System("destruct_2").Children[0], 100, Vector2.Zero, Vector2.UnitX);
			OFunc.ObjectDamage(System("shield").Children[0], 100, Vector2.Zero, Vector2.UnitX);
			Run(game, 0.1);
			Leave();

			Assert.NotEqual(places, shuffled);
			Assert.Equal(places.OrderBy(p => p.X).ThenBy(p => p.Y), shuffled.OrderBy(p => p.X).ThenBy(p => p.Y));
			Assert.Equal(core.Position, coreShield);
			Assert.Equal("System\\jammer", newJammer.Classfile);
			Assert.True(newJammer.IsFailsafe);
			Assert.Equal(failsafe.Position, newJammer.Position);
			Assert.InRange(Vector2.Distance(jammer.Position, blast.Position), 0, 5);
			Assert.Contains(Nemesis.instance.BrokenSystems, s => s.Classfile == "System\\destruct_2");
			// With the shield system down, the failsafe takes up its shield over the core.
			Assert.Equal("System\\shield", core.ShieldedBy.Classfile);
			Assert.True(core.ShieldedBy.IsFailsafe);
		}

		[Fact]
		public void AHazardSystemSeedsMinesUpToTheShipsCapAndItsCodeOpensIt()
		{
			CryptarkGame game = Play(3, "Bulwark", "core_2", "hazard_2");
			GameObject hazard = System("hazard_2");
			GameObject lockPart = hazard.Children[0], codePanel = hazard.Children[1];
			Run(game, 90);
			int mines = game.GameObjectsList.Count(g => g.Class.Type == GameObjectType.HAZARD_MINE);
			// A mine laid beside the player goes off only once its class's delay has passed.
			var mine = new GameObject { Classfile = "Hazards\\mine", Position = game.Player.Position + Vector2.UnitX };
			game.AddEntity(mine);
			Run(game, 0.1);
			bool mineWaited = !mine.Removed;
			Run(game, mine.Class.MineDetonateDelay);
			bool mineWentOff = mine.Removed;
			bool lockedAtFirst = lockPart.ImmuneToProjectiles;
			codePanel.InteractionCodeProgress = codePanel.InteractionCodes.Length;
			Run(game, 0.1);
			bool opened = hazard.IsOpen && !lockPart.ImmuneToProjectiles;
			OFunc.ObjectDamage(lockPart, 100, lockPart.Position, Vector2.UnitX);
			Run(game, 0.1);
			int minesAfter = game.GameObjectsList.Count(g => g.Class.Type == GameObjectType.HAZARD_MINE && !g.Removed);
			Leave();

			Assert.Equal(Classes.ShipOptions["2\\Large"].HazardSystemMineMax, mines);
			Assert.True(mineWaited && mineWentOff);
			Assert.True(lockedAtFirst && opened);
			Assert.Contains(hazard, Nemesis.instance.BrokenSystems);
			Assert.Equal(0, minesAfter);
		}

		[Fact]
		public void TheMothershipsHeartAndChoirCoresOpenOnePartAtATime()
		{
			// No shield system, which may guard either core.
			CryptarkGame game = Play(7, null, "core_3", "core_3", "jammer");
			GameObject heart = System("core_heart");
			System("core_choir");
			List<GameObject> open = heart.Children.Where(p => !p.ImmuneToProjectiles).ToList();
			OFunc.ObjectDamage(open[0], 100, open[0].Position, Vector2.UnitX);
			Run(game, 0.1);
			List<GameObject> next = heart.Children.Where(p => !p.ImmuneToProjectiles).ToList();
			Leave();

			Assert.Equal("heart01", Assert.Single(open).BoneToFollow.Data.Name);
			Assert.Equal("heart02", Assert.Single(next).BoneToFollow.Data.Name);
			Assert.Equal(2, Nemesis.instance.Cores.Count);
		}

		[Fact]
		public void StationsRefillHullAndAmmoForMoneyATerminalGivesAKeyAndObjectivesNameTheSystems()
		{
			CryptarkGame game = Play(3, "Bulwark");
			Character player = game.Player;
			player.Health = 2;
			InventoryItem gun = player.Inventory.Items.Values.First(i => i.GameObjectClass.AmmoBoxQuantity > 0);
			gun.Ammo = 0;
			int money = StartupTests.Loaded().CurrentCampaign.Money;
			foreach (GameObject station in game.GameObjectsList.Where(g => g.Class.Type == GameObjectType.STATION).ToList())
			{
				station.Interact(station, null, player, true);
				Stations.ConfirmStationUse(station);
			}
			GameObject terminal = game.GameObjectsList.Single(g => g.Class.Type == GameObjectType.TERMINAL);
			terminal.Interact(terminal, null, player, true);
			int spent = money - StartupTests.Loaded().CurrentCampaign.Money;
			Leave();

			Assert.Equal(player.MaxHealth, player.Health);
			Assert.Equal(gun.FullAmmo, gun.Ammo);
			Assert.True(spent > 0);
			Assert.Equal(1, player.Inventory.Items[InventorySlot.KEYS].ItemQuantity);
			Assert.Equal("Keep Hazard Systems", new AdditionalObjective { NoSystem = "hazard" }.ShortDescription());
			Assert.Equal("Destroy Tankers", new AdditionalObjective { System = "tanker" }.ShortDescription());
		}
	}
}
