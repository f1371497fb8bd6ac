using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Xunit;

namespace Medusa.Tests
{
	public class HazardTests
	{
		static readonly GameTime frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));

		/// <summary>
		/// The shipped enemy level against a test enemy of the ship class and option (as the
		/// console's SetShipClass and SetShipOption make it), the player out of his ship with the
		/// loadout paid and in god mode: hazards hurt him and kill nobody. He wears the suit given
		/// (else the default one).
		/// </summary>
		internal static CryptarkGame Level(string shipClass, string option, string suit = null)
		{
			ScreenManager sm = StartupTests.Loaded();
			sm.SetShipClass = shipClass;
			sm.SetShipOption = option;
			sm.SetSeed = 7;
			sm.GodMode = true;
			CryptarkGame game = StartupTests.OpenLevel("derelict", new Campaign(), suit);
			game.LoadoutPaid = true;
			return game;
		}

		internal static void Leave()
		{
			ScreenManager sm = ScreenManager.instance;
			sm.RemoveAllScreens();
			sm.CurrentCampaign = null;
			sm.LastEnemyOption = null;
			sm.SetShipClass = null;
			sm.SetShipOption = null;
			sm.SetSeed = 0;
			sm.GodMode = false;
		}

		static GameObject Spawn(CryptarkGame game, string classfile, Vector2 position)
		{
			var obj = new GameObject { Classfile = classfile, Position = position };
			game.AddEntity(obj);
			return obj;
		}

		[Fact]
		public void AFirstTierDrifterHasItsWallHazardsAndItsCrusherHurtsWhomItsPistonSlamsOn()
		{
			CryptarkGame game = Level("Drifter", "1\\Small Size");
			var hazards = game.GameObjectsList.Select(o => o.Classfile).ToList();
			GameObject crusher = game.GameObjectsList.Single(o => o.Classfile == "Hazards\\crusher_single");
			Character player = game.Player;
			// Between the crusher's plates, under its piston.
			player.Body.Position = crusher.Position + ProjectMercury.Util.RotateZ(new Vector2(0, -2.5f), crusher.Rotation);
			for (int i = 0; i < 240 && player.LastAttacker != crusher; i++)
				StartupTests.Frame(game, frame);
			Entity hurtBy = player.LastAttacker;
			Leave();

			Assert.Contains("Hazards\\tripwire", hazards);
			Assert.Contains("Hazards\\zapcable", hazards);
			// The stasis arm comes from tier 2 on.
			Assert.DoesNotContain("Hazards\\stasis_arm", hazards);
			Assert.Same(crusher, hurtBy);
		}

		[Fact]
		public void TheIncineratorWheelSpraysFireOnItsRigsCueAndTheCageGeneratorHoldsThePlayerIn()
		{
			CryptarkGame game = Level("Drifter", "1\\Small Size");
			Character player = game.Player;
			player.Body.Position = new Vector2(30, -40);
			GameObject wheel = Spawn(game, "Hazards\\incinerator_wheel", new Vector2(36, -40));
			GameObject cage = Spawn(game, "Hazards\\cage_generator", new Vector2(30, -44));
			bool fired = false;
			for (int i = 0; i < 120; i++)
			{
				StartupTests.Frame(game, frame);
				fired |= wheel.IsSpraying && game.ProjectilesList.Any(flame => flame.Owner == wheel);
			}
			bool caged = cage.CageActive && cage.Children.Any(c => c.Class.Type == GameObjectType.CAGE_GENERATOR_SHIELD);
			// The player makes for the way out, away from the generator.
			for (int i = 0; i < 60; i++)
			{
				player.Body.LinearVelocity = new Vector2(0, -20);
				StartupTests.Frame(game, frame);
			}
			float distance = Vector2.Distance(player.Position, cage.Position);
			Leave();

			Assert.True(fired);
			Assert.True(caged);
			Assert.InRange(distance, 0, cage.Class.CageRadius);
		}
	}
}
