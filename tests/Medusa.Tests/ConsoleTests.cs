/*
 * Each test types commands into an in-game console one character at a time and reads the resulting
 * developer values back from the shared ScreenManager that StartupTests.Loaded returns. Every test
 * copies what it needs into locals and then calls Reset before asserting, so a failed assert still
 * leaves the shared game with no developer values set.
 */
using Microsoft.Xna.Framework;
using Xunit;

namespace Medusa.Tests
{
	public class ConsoleTests
	{
		/// <summary>
		/// Each line typed into the open console as the window hands its characters on, ended by
		/// Enter.
		/// </summary>
		static void Type(params string[] lines)
		{
			// Each call makes a new console and sets only Active, so the only effects the tests
			// can see are the values written to the shared ScreenManager.
			var console = new IngameConsole { Active = true };
			// The appended "\r" acts as Enter and ends each command.
			foreach (string line in lines)
				foreach (char character in line + "\r")
					console.OnCharacter(character);
		}

		/// <summary>
		/// The shared game is left with none of the developer values set.
		/// </summary>
		static void Reset(ScreenManager sm)
		{
			// Reset must clear every value that either test can set, or a later test would start
			// with it still set.
			sm.GodMode = sm.NoClip = sm.DialogTestMode = sm.NoHud = sm.NoCursor = sm.KeepViewDistance = sm.NoShipTransform = false;
			sm.SetSeed = 0;
			sm.Slowmo = sm.TestLineSpeed = sm.SetPosX = sm.SetPosY = 0;
			sm.SetShipClass = sm.SetShipOption = null;
		}

		[Fact]
		public void EachCommandSetsItsValueAFlagTogglesAndAnUnknownCommandOrABadValueChangesNothing()
		{
			ScreenManager sm = StartupTests.Loaded();
			Type("GodMode", "noclip", "DialogTestMode", "NoHud", "NoCursor", "KeepViewDistance", "NoShipTransform", "SetSeed 1234", "Slowmo 0.5",
				"TestLineSpeed 2", "SetShipClass Drifter", "SetShipOption 1\\Small Size", "SetPosX 300", "SetPosY -20.5");
			// The flags are read here, before the second batch types "NoClip" a second time and
			// turns that flag off again.
			bool[] flags = { sm.GodMode, sm.NoClip, sm.DialogTestMode, sm.NoHud, sm.NoCursor, sm.KeepViewDistance, sm.NoShipTransform };
			// Each of these is malformed: a misspelt name, values that are not numbers, "Slowmo"
			// with no value, and unknown class and option names. The final "NoClip" is the only
			// valid command.
			Type("GodMod", "SetSeed abc", "Slowmo", "TestLineSpeed fast", "SetShipClass Nothing", "SetShipOption 1\\Nothing", "SetPosX 3x", "NoClip");
			var values = (sm.GodMode, sm.NoClip, sm.SetSeed, sm.Slowmo, sm.TestLineSpeed, sm.SetShipClass, sm.SetShipOption, sm.SetPosX, sm.SetPosY);
			Reset(sm);

			Assert.All(flags, Assert.True);
			// The values from the first batch survive the bad second batch. NoClip is false
			// because it was typed twice, first as "noclip" and then as "NoClip".
			Assert.Equal((true, false, 1234, 0.5f, 2f, "Drifter", "1\\Small Size", 300f, -20.5f), values);
		}

		[Fact]
		public void WithAShipClassAndOptionSetAndNoEnemyChosenTheLevelBuildsTheTestEnemy()
		{
			ScreenManager sm = StartupTests.Loaded();
			// A level opened from the command line plays in a campaign with no enemy chosen.
			sm.CurrentCampaign = new Campaign();
			// With no enemy chosen, SetupEnemyOption has to build the test enemy from the console
			// values.
			sm.LastEnemyOption = null;
			Type("SetShipClass Drifter", "SetShipOption 1\\Small Size", "SetSeed 4321", "SetPosX 300", "SetPosY 150");
			// The game is named "test", and the enemy's Levelname is expected to be that name.
			Engine.instance = new CryptarkGame("test");
			var nemesis = new Nemesis();
			nemesis.SetupEnemyOption();
			EnemyOption enemy = nemesis.Enemy;
			// The test expects SetupEnemyOption to also store the enemy it builds in
			// LastEnemyOption.
			EnemyOption kept = sm.LastEnemyOption;
			Reset(sm);
			// The static instances are cleared so later tests do not see this game.
			sm.LastEnemyOption = null;
			sm.CurrentCampaign = null;
			Engine.instance = null;
			CryptarkGame.instance_crypt = null;

			Assert.True(enemy.TestEnemy);
			Assert.Same(Classes.ShipClasses["Drifter"], enemy.ShipClass);
			Assert.Same(Classes.ShipOptions["1\\Small Size"], enemy.ShipOption);
			Assert.Equal(4321, enemy.Seed);
			Assert.Equal(new Vector2(300, 150), enemy.MapPosition);
			Assert.Equal("test", enemy.Levelname);
			Assert.Same(enemy, kept);
		}
	}
}
