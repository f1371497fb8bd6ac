using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Xunit;

namespace Medusa.Tests
{
	public class EngineTests
	{
		/// <summary>
		/// The engine with no game mode on top: the shipped level runs without the player's and
		/// the enemies' behaviour.
		/// </summary>
		class LevelEngine : Engine
		{
			public LevelEngine(string level)
			{
				Levelname = level;
			}
		}

		[Fact]
		public void TheShippedLevelLoadsAndRunsAndItsWallsStopRays()
		{
			ScreenManager sm = StartupTests.Loaded();
			// The level's player plays without campaign properties, whatever campaign an earlier
			// test left in the shared game.
			sm.CurrentCampaign = null;

			LevelEngine engine = new LevelEngine("test");
			sm.AddScreen(engine);
			engine.Camera.Position = ConvertUnits.ToDisplayUnits(new Vector2(40, -40));
			engine.Camera.Jump2Target();
			GameTime frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));
			StartupTests.Frame(engine, frame);
			Character player = engine.CharacterList.Single();
			Vector2 start = player.Position;
			player.Body.LinearVelocity = new Vector2(6, 0);
			// The physics thread steps between two updates, once for each.
			for (int i = 0; i < 30; i++)
				StartupTests.Frame(engine, frame);
			float travelled = player.Position.X - start.X;
			// A body that code moves while it is off screen (the level start places the player)
			// is refiled where it now is, and comes on screen there.
			player.Body.Position = new Vector2(400, -40);
			StartupTests.Frame(engine, frame);
			StartupTests.Frame(engine, frame);
			bool wentOff = player.OffScreen;
			player.Body.Position = new Vector2(40, -40);
			StartupTests.Frame(engine, frame);
			sm.RemoveScreen(engine);
			Vector2 hit = engine.Raycast(new Vector2(20, -60), new Vector2(100, -60), player.Body);

			Assert.InRange(travelled, 1f, 3.2f);
			Assert.True(wentOff && !player.OffScreen);
			Assert.Contains(player, engine.EntityGrid[Engine.GetEntityGridKey(player.Position)]);
			Assert.Equal(8, engine.WaypointGrid.Values.Sum(cell => cell.Count));
			GameObject leftRoom = engine.WaypointList.Single(w => w.Position == new Vector2(30, -60));
			Assert.Contains(leftRoom.WaypointList, w => w.Position == new Vector2(60, -40));
			Assert.DoesNotContain(leftRoom.WaypointList, w => w.Position == new Vector2(90, -60));
			// The middle wall's face is at x 58; the right wall, out of view, is switched off.
			Assert.Equal(58, hit.X, 3);
			Assert.Equal(Vector2.Zero, engine.Raycast(new Vector2(100, -40), new Vector2(130, -40), null));
		}
	}
}
