/*
 * Tests of the ship's systems: each builds the first wave's derelict holding only the systems
 * named, drives it frame by frame with Run, reads the systems back through the lists on
 * Nemesis.instance, and calls Leave to clear the shared ScreenManager before its asserts. Results
 * are kept in locals and the asserts come after Leave, so the manager is cleared even when an
 * assert fails. Run goes through StartupTests.Frame, which waits out each physics step before the
 * test touches the world again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Medusa.Physics.Common;
using Nuclex.UserInterface;
using Xunit;

namespace Medusa.Tests
{
	public class SystemRulesTests
	{
		static readonly GameTime frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));

		/// <summary>
		/// The first wave's derelict with these systems (and its core), played with the default
		/// suit once the loadout is paid.
		/// </summary>
		static CryptarkGame Ship(params string[] systems)
		{
			ScreenManager sm = StartupTests.Loaded();
			sm.PreloadInGameContent();
			sm.CurrentCampaign = new Campaign { TotalWaves = 7 };
			var enemy = new EnemyOption { ShipClass = SerializeHelper.CloneObject(Classes.ShipClasses["Derelict"]), ShipOption = SerializeHelper.CloneObject(Classes.ShipOptions["1\\Derelict"]), Levelname = "derelict", Seed = 5 };
			// The ship holds exactly the systems given: SystemAmount is their count with no random
			// extra, so Ship("repair", "jammer") asks for two.
			enemy.ShipClass.IncludedSystems = new List<string>(systems);
			enemy.ShipOption.SystemAmount = systems.Length;
			enemy.ShipOption.SystemAmountRandom = 0;
			CryptarkGame.SetupEnemy(enemy, 0);
			CryptarkGame game = CampaignTests.StartLevel(enemy);
			game.LoadoutPaid = true;
			return game;
		}

		static void Run(CryptarkGame game, int frames)
		{
			// Each frame is 1/60 s of game time, so Run(game, 150) covers two and a half seconds
			// and Run(game, 480) eight.
			for (int i = 0; i < frames; i++)
			{
				// The suit is kept alive through the ship's fire.
				game.Player.Health = 9;
				StartupTests.Frame(game, frame);
			}
		}

		static void Leave()
		{
			// ScreenManager.instance is static and shared by every test, so its screens, campaign
			// and last enemy are reset here for the next test.
			ScreenManager sm = ScreenManager.instance;
			sm.RemoveAllScreens();
			sm.CurrentCampaign = null;
			sm.LastEnemyOption = null;
		}

		[Fact]
		public void AnAlarmOpensOnASuitInSightFiresItsBeamsWhenItsRigSaysBaresItsEyeAndShutsOnceItLosesIt()
		{
			CryptarkGame game = Ship("alarm");
			GameObject alarm = Assert.Single(Nemesis.instance.Alarms);
			// Read before any frame runs, while the suit is still away from the alarm.
			bool firedShut = alarm.AlarmCanFire;
			// The suit is put 10 physics units from the alarm toward (60, -40), and the camera is
			// set in display units so the alarm is on screen.
			game.Player.Body.Position = alarm.Position + Vector2.Normalize(new Vector2(60, -40) - alarm.Position) * 10;
			game.Camera.Position = ConvertUnits.ToDisplayUnits(game.Player.Body.Position);
			Run(game, 180);
			// Sampled after three seconds with the suit in sight.
			bool openAndFiring = alarm.AlarmIsOpen && alarm.AlarmCanFire;
			// Out of its sight it shuts once its sweep time is up, and its close animation plays
			// through.
			game.Player.Body.Position = alarm.Position + new Vector2(0, 200);
			Run(game, 480);
			Leave();

			Assert.False(firedShut);
			Assert.True(openAndFiring);
			Assert.False(alarm.Children[0].ImmuneToProjectiles);
			Assert.False(alarm.AlarmIsOpen);
			Assert.Null(alarm.AnimationState.GetCurrent(1));
		}

		[Fact]
		public void AFactoryBuildsItsShipsDronesAndItsFallKillsThemAndLeavesAVortex()
		{
			CryptarkGame game = Ship("factory");
			GameObject factory = Assert.Single(Nemesis.instance.Factories);
			Run(game, 2);
			factory.NextSystemAbility = game.Time;
			// A drone built in view comes out of a warp two seconds later.
			Run(game, 150);
			Character drone = game.CharacterList.Find(c => c.OriginFactory == factory);
			Assert.NotNull(drone);
			Assert.True(drone.Class.DroneFactory);

			// Damage to the factory's first child brings it down; three frames later its drone
			// must be dead and a vortex present.
			OFunc.ObjectDamage(factory.Children[0], 100, factory.Position, Vector2.UnitX);
			Run(game, 3);
			Leave();

			Assert.True(drone.Health < 0);
			Assert.Contains(game.GameObjectsList, g => g.Class.Type == GameObjectType.VORTEX);
		}

		/// <summary>
		/// A frame in which the suit holds interact and has just pressed the key.
		/// </summary>
		static void Press(CryptarkGame game, Keys key)
		{
			// Interact is down in both the last and the current state, so it reads as held while
			// the given key reads as newly pressed.
			Keys interact = ScreenManager.instance.KeysBinds["互动"].Key;
			typeof(InputHelper).GetField("_lastKeyboardState", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(InputHelper.instance, new KeyboardState(interact));
			typeof(InputHelper).GetField("_currentKeyboardState", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(InputHelper.instance, new KeyboardState(interact, key));
			game.HandleInput(InputHelper.instance, frame);
			Run(game, 1);
		}

		[Fact]
		public void ADoorSystemsCodesOpenItsDoorsOutermostFirstAndThenBareItsCore()
		{
			CryptarkGame game = Ship("door");
			GameObject door = Assert.Single(Nemesis.instance.DoorSystems);
			game.Player.Body.Position = door.Position + Vector2.Normalize(new Vector2(60, -40) - door.Position) * 8;
			game.Camera.Position = ConvertUnits.ToDisplayUnits(door.Position);
			game.Camera.Jump2Target();
			// Input is taken a moment after the level's screen has the focus.
			Run(game, 30);
			// Children 14, 13 and 12 are the lock panels; only the outermost one, 14, should take
			// input at first.
			bool onlyOuterPanel = !door.Children[14].InteractDisabled && door.Children[13].InteractDisabled && door.Children[12].InteractDisabled;
			bool coreShut = door.Children[0].ImmuneToProjectiles;
			// The outer panel's code is keyed in by the suit standing at it.
			Dictionary<string, Keybind> keys = ScreenManager.instance.KeysBinds;
			// Each code is turned into the keybind name for that direction, and each key gets its
			// own frame.
			foreach (InteractionCode code in door.Children[14].InteractionCodes)
				Press(game, keys[code == InteractionCode.UP ? "Up" : code == InteractionCode.DOWN ? "下" : code == InteractionCode.LEFT ? "左" : "右"].Key);
			Run(game, 1);
			bool outerOpen = !door.Door3Locked;
			for (int panel = 13; panel >= 12; panel--)
			{
				GameObject lockPanel = door.Children[panel];
				// The inner panels are finished by setting their progress to the full code length
				// rather than keying them in; two frames each let the door react.
				lockPanel.InteractionCodeProgress = lockPanel.InteractionCodes.Length;
				Run(game, 2);
			}
			Leave();

			Assert.True(onlyOuterPanel && coreShut);
			Assert.True(outerOpen);
			Assert.False(door.Door1Locked || door.Door2Locked || door.Door3Locked);
			Assert.False(door.Children[0].ImmuneToProjectiles);
		}

		[Fact]
		public void AHitRepairSystemLoosesDronesFromItsRigsMuzzlesAndRebuildsABrokenSystem()
		{
			CryptarkGame game = Ship("repair", "jammer");
			GameObject repair = Assert.Single(Nemesis.instance.RepairSystems);
			GameObject jammer = Assert.Single(Nemesis.instance.Jammers);
			// Bees already aboard are counted first so that loosed holds only the ones the hit
			// releases.
			int bees = game.CharacterList.FindAll(c => c.Classname == "Bee").Count;
			// One point of damage is enough to set off the repair system, while 100 breaks the
			// jammer so there is something to rebuild.
			OFunc.ObjectDamage(repair.Children[0], 1, repair.Position, Vector2.UnitX);
			OFunc.ObjectDamage(jammer.Children[0], 100, jammer.Position, Vector2.UnitX);
			Run(game, 200);
			int loosed = game.CharacterList.FindAll(c => c.Classname == "Bee").Count - bees;
			bool broken = Nemesis.instance.BrokenSystems.Contains(jammer);
			// A full repair percentage completes the rebuild.
			jammer.RepairedPercentage = 1;
			// The warp that brings the rebuilt system back takes two seconds.
			Run(game, 150);
			Leave();

			Assert.Equal(10, loosed);
			Assert.Equal(4, repair.RepairCurrentMuzzleIndex);
			Assert.True(broken);
			// The rebuilt jammer replaces the broken one rather than being added beside it.
			Assert.Single(Nemesis.instance.Jammers);
		}

		[Fact]
		public void BreakingAnArmourSystemsTubeDropsItsHelmetAndBaresItsSkull()
		{
			CryptarkGame game = Ship("dronehealth");
			GameObject armour = Assert.Single(Nemesis.instance.DroneHealthSystems);
			// The helmet is taken before the hit because breaking the tube removes it from
			// Children.
			GameObject helmet = armour.Children[4];
			OFunc.ObjectDamage(armour.Children[1], 100, armour.Position, Vector2.UnitX);
			Run(game, 3);
			Leave();

			Assert.True(armour.IsOpen);
			Assert.DoesNotContain(helmet, armour.Children);
			Assert.False(armour.Children[0].ImmuneToProjectiles);
		}
	}
}
