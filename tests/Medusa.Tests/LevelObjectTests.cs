/*
 * Checks placed objects of the derelict level against a test enemy of the first-tier Derelict,
 * opened through HazardTests.Level with god mode on. RunAt moves the player and snaps the camera
 * onto a spot before running frames, so the objects there are in view while they update. Each test
 * gathers its values, calls HazardTests.Leave to reset the shared ScreenManager, and only then
 * asserts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Medusa.Physics.Dynamics;
using Microsoft.Xna.Framework;
using Xunit;

namespace Medusa.Tests
{
	public class LevelObjectTests
	{
		static readonly GameTime frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));

		/// <summary>
		/// The derelict against a test enemy of the first tier's Derelict, with the suit given.
		/// </summary>
		static CryptarkGame Level(string suit = null)
		{
			return HazardTests.Level("Derelict", "1\\Derelict", suit);
		}

		/// <summary>
		/// Puts the player (and the camera) at the spot and runs the frames.
		/// </summary>
		static void RunAt(CryptarkGame game, Vector2 spot, int frames)
		{
			game.Player.Body.Position = spot;
			// The body position is in simulation units while the camera works in display units,
			// hence the conversion. Jump2Target snaps the camera instead of letting it ease over.
			game.Camera.Position = ConvertUnits.ToDisplayUnits(spot);
			game.Camera.Jump2Target();
			Run(game, frames);
		}

		static void Run(CryptarkGame game, int frames)
		{
			for (int i = 0; i < frames; i++)
				StartupTests.Frame(game, frame);
		}

		static GameObject Placed(CryptarkGame game, string classfile)
		{
			// Find returns the first match, or null when the level has none.
			return game.GameObjectsList.Find(o => o.Classfile == classfile);
		}

		[Fact]
		public void ABlastBreaksACrateIntoDebrisPlacedFixedDebrisStaysASectionIsFilledAndAViperTrailsItsTail()
		{
			CryptarkGame game = Level();
			GameObject section = (GameObject)game.Entities.Single(e => e.Type == EntityType.OBJECT && e.GameObject.Classfile == "Level\\section_cargo");
			int filled = section.InSection.Count;
			GameObject crate = Placed(game, "Destroyable\\crate");
			// Debris is counted after two frames near the crate, so broken counts only the pieces
			// the crate itself breaks into.
			RunAt(game, crate.Position + new Vector2(0, -8), 2);
			int debris = game.GameObjectsList.Count(o => o.Class.Type == GameObjectType.DEBRIS);
			// The crate takes 10 damage at its own position, pushed along +X.
			OFunc.ObjectDamage(crate, 10, crate.Position, Vector2.UnitX, true);
			RunAt(game, crate.Position + new Vector2(0, -8), 2);
			int broken = game.GameObjectsList.Count(o => o.Class.Type == GameObjectType.DEBRIS) - debris;
			// The placed strut must stay static while the placed panel stays dynamic.
			BodyType strut = Placed(game, "Debris\\strut").Body.BodyType, panel = Placed(game, "Debris\\panel").Body.BodyType;
			Character viper = game.CharacterList.Find(c => c.Class.Type == CharacterType.Viper);
			RunAt(game, viper.Position, 10);
			GameObject tail = viper.Children.Single(o => o.Class.Type == GameObjectType.VERLET_TAIL);
			// The first tail point should be pinned to the viper's tail bone, within 0.5 units.
			Vector2 pin = SpineFunc.GetBonePosition(viper, "tail");
			HazardTests.Leave();

			Assert.Equal(3, filled);
			Assert.True(crate.Removed);
			Assert.Equal(4, broken);
			Assert.Equal(BodyType.Static, strut);
			Assert.Equal(BodyType.Dynamic, panel);
			Assert.Equal(8, tail.VerletPoints.Length);
			Assert.True(Vector2.Distance(tail.VerletPoints[0].Position, pin) < 0.5f);
			// Neighbouring tail points are expected to stay between 0.5 and 0.7 units apart.
			Assert.InRange(Vector2.Distance(tail.VerletPoints[1].Position, tail.VerletPoints[0].Position), 0.5f, 0.7f);
		}

		[Fact]
		public void TheMuleSkiffFiresOnAPlayerInRangeAndBreaksUpWithItsHullAndTheHiveOpens()
		{
			CryptarkGame game = Level();
			GameObject mule = Placed(game, "Hazards\\mule_skiff"), hive = Placed(game, "Hazards\\bee_hive");
			// The player stands 12 units left of the skiff for 90 frames, about 1.5 s, which is
			// long enough for it to fire.
			RunAt(game, mule.Position + new Vector2(-12, 0), 90);
			bool fired = mule.LastFire > 0;
			string lid = hive.AnimationState.GetCurrent(0).Animation.Name;
			// Damaging the first child, its hull, breaks up and removes the whole skiff.
			OFunc.ObjectDamage(mule.Children[0], 100, mule.Position, Vector2.UnitX);
			RunAt(game, mule.Position + new Vector2(-12, 0), 3);
			HazardTests.Leave();

			Assert.True(fired);
			Assert.Contains(lid, new[] { "open", "idle_open" });
			Assert.True(mule.Removed);
		}

		[Fact]
		public void AWarpMovesWhatAVortexTookWithoutThePlayerToARoomAndCasingsStopOnlyAtWalls()
		{
			CryptarkGame game = Level();
			GameObject rubble = Placed(game, "Props\\rubble");
			RunAt(game, rubble.Position, 1);
			// A bare GameObject carries only the entity list for VortexTeleport. The call must add
			// a single warp spawner that moves the rubble.
			SystemsFunc.VortexTeleport(new GameObject { VortexTeleportEntities = new List<Entity> { rubble } });
			GameObject warp = game.GameObjectsList.Single(o => o.Class.Type == GameObjectType.WARP_SPAWNER);
			Vector2 before = rubble.Position;
			// 150 frames give about 2.5 s for the warp to carry the rubble to its location.
			RunAt(game, rubble.Position, 150);
			bool ringsBuilt = warp.MeshEffects.All(ring => ring.NumVertices > 0);

			InventoryItem gun = game.Player.Inventory.Items.Values.First(i => i.GameObjectClass.CasingClassfile != null);
			WeaponsFunc.Fire(game.Player, gun);
			GameObject casing = game.GameObjectsList.Last(o => o.Class.Type == GameObjectType.CASING);
			Fixture wall = game.BrushEntities.First(b => b.Solid).Body.FixtureList[0];
			// ObjectBeforeCollision reports whether a contact goes ahead. A casing must collide
			// with a solid wall but pass through the player.
			bool wallStops = OFunc.ObjectBeforeCollision(casing.Body.FixtureList[0], wall);
			bool playerStops = OFunc.ObjectBeforeCollision(casing.Body.FixtureList[0], game.Player.Body.FixtureList[0]);
			HazardTests.Leave();

			Assert.True(Vector2.Distance(rubble.Position, warp.WarpTeleportLocation.Position) < 8);
			Assert.True(Vector2.Distance(before, rubble.Position) > 8);
			Assert.True(ringsBuilt);
			Assert.True(wallStops);
			Assert.False(playerStops);
		}

		[Fact]
		public void TheSpysSecondPullTakesBackItsTranslocatorDiscAndTheSpyArrivesWhereItWas()
		{
			CryptarkGame game = Level("Players\\Spy");
			Character spy = game.Player;
			// The spy stands at (30, -40). The aim is 20 units to the left, so the disc should
			// land at an X below 25.
			RunAt(game, new Vector2(30, -40), 2);
			InventoryItem translocator = spy.Inventory.Items[InventorySlot.ABILITY];
			spy.Focus = spy.Position + new Vector2(-20, 0);
			PlayerFunc.HoldTrigger(spy, translocator, true);
			// Pressing and then releasing the trigger throws the disc. The next press recalls it
			// and moves the spy to it.
			PlayerFunc.HoldTrigger(spy, translocator, false);
			GameObject disc = translocator.Projectiles.Single();
			Run(game, 20);
			Vector2 thrown = disc.Position;
			PlayerFunc.HoldTrigger(spy, translocator, true);
			Run(game, 3);
			Vector2 arrived = spy.Body.Position;
			HazardTests.Leave();

			Assert.True(thrown.X < 25);
			Assert.True(disc.Removed);
			// Recalling the disc leaves the translocator with 1 round.
			Assert.Equal(1, translocator.Ammo);
			Assert.True(Vector2.Distance(arrived, thrown) < 1);
		}
	}
}
