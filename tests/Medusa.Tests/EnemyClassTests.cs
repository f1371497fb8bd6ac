using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Xunit;

namespace Medusa.Tests
{
	/// <summary>
	/// The shipped enemy classes in the shipped test level, given their behaviours by the game's
	/// SetupFunctions as the level adds them.
	/// </summary>
	public class EnemyClassTests
	{
		static readonly GameTime frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));

		/// <summary>
		/// The test level opened as from the command line (no enemy ship), its player moved to the
		/// given spot, and the enemies of the given classes added at their spots.
		/// </summary>
		static CryptarkGame Level(Vector2 player, params (string Class, Vector2 At, CharacterState State)[] enemies)
		{
			CryptarkGame game = StartupTests.OpenLevel("test", new Campaign());
			game.Player.Body.Position = player;
			foreach (var enemy in enemies)
				game.AddEntity(new Character { Classname = enemy.Class, Position = enemy.At, State = enemy.State });
			return game;
		}

		static Character Enemy(CryptarkGame game, string cls)
		{
			return game.CharacterList.Find(c => c.Classname == cls);
		}

		static void Play(CryptarkGame game, int frames)
		{
			for (int i = 0; i < frames; i++)
				StartupTests.Frame(game, frame);
		}

		static void Close(ScreenManager sm)
		{
			sm.RemoveAllScreens();
			sm.CurrentCampaign = null;
		}

		[Fact]
		public void AJackalDozesOnItsWallOutOfSightAndAnEntrencherInSightLeavesItsWall()
		{
			// The jackal is on the far room's wall behind the middle wall, the entrencher in the
			// player's room.
			CryptarkGame game = Level(new Vector2(45, -40), ("Jackal", new Vector2(90, -76), CharacterState.ON_WALL), ("Entrencher", new Vector2(20, -76), CharacterState.ON_WALL));
			Play(game, 30);
			Character jackal = Enemy(game, "Jackal"), entrencher = Enemy(game, "Entrencher");
			Close(game.ScreenManager);

			Assert.Equal(CharacterState.ON_WALL, jackal.State);
			Assert.True(jackal.EnemyDeactivated);
			Assert.Equal(CharacterState.UP, entrencher.State);
			Assert.False(entrencher.EnemyDeactivated);
		}

		[Fact]
		public void HuntersJuggernautsAndLeviathansKnowWhereThePlayerIsAndALeviathanLetsOutItsSwarm()
		{
			// All three wait in the far room, the middle wall between them and the player.
			CryptarkGame game = Level(new Vector2(45, -40), ("Hunter", new Vector2(75, -70), CharacterState.NONE), ("Juggernaut", new Vector2(75, -12), CharacterState.NONE), ("Leviathan", new Vector2(80, -70), CharacterState.NONE));
			Play(game, 60);
			Character player = game.Player, leviathan = Enemy(game, "Leviathan");
			var seekers = new[] { Enemy(game, "Hunter"), Enemy(game, "Juggernaut"), leviathan };
			var found = seekers.Select(seeker => seeker.FindCharacter).ToList();
			// With no one left to look for, each drops its target.
			foreach (Character seeker in seekers)
				seeker.SearchTargets.Clear();
			Play(game, 10);
			Close(game.ScreenManager);

			Assert.All(found, target => Assert.Same(player, target));
			Assert.All(seekers, seeker => Assert.Null(seeker.FindCharacter));
			Assert.Equal("Bee", Assert.Single(leviathan.CharsSpawned).Classname);
		}

		[Fact]
		public void ASentinelFiresABullyOpensToAttackAndAHitGundogTwitches()
		{
			// Each stands in the player's room, looking its way (towards the level's origin).
			CryptarkGame game = Level(new Vector2(20, -20), ("Sentinel", new Vector2(45, -50), CharacterState.NONE), ("Bully", new Vector2(40, -35), CharacterState.NONE), ("Gundog", new Vector2(50, -25), CharacterState.NONE));
			Play(game, 40);
			Character gundog = Enemy(game, "Gundog");
			CFunc.Hurt(gundog, game.Player, gundog.Position, 1, Vector2.UnitX);
			Play(game, 1);
			string sentinel = Enemy(game, "Sentinel").AnimationState.GetCurrent(0).Animation.Name;
			string bully = Enemy(game, "Bully").AnimationState.GetCurrent(2).Animation.Name;
			Close(game.ScreenManager);

			Assert.Equal("fire", sentinel);
			Assert.Contains(bully, new List<string> { "open", "attack" });
			Assert.Equal("twitch", gundog.AnimationState.GetCurrent(0).Animation.Name);
		}
	}
}
