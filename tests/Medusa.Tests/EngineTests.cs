using System;
using System.Linq;
using System.Threading;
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

			LevelEngine engine = new LevelEngine("test");
			sm.AddScreen(engine);
			engine.LoadContent();
			engine.Camera.Position = ConvertUnits.ToDisplayUnits(new Vector2(40, -40));
			engine.Camera.Jump2Target();
			GameTime frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));
			engine.Update(frame, false, false);
			Character player = engine.CharacterList.Single();
			Vector2 start = player.Position;
			player.Body.LinearVelocity = new Vector2(6, 0);
			// The physics thread steps while a frame is drawn, between two updates.
			for (int i = 0; i < 30; i++)
			{
				engine.Update(frame, false, false);
				Thread.Sleep(10);
			}
			Vector2 hit = engine.Raycast(new Vector2(20, -60), new Vector2(100, -60), player.Body);
			engine.UnloadContent();

			Assert.InRange(player.Position.X - start.X, 1f, 3.2f);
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
