using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Medusa.Physics.Dynamics;
using Medusa.Physics.Factories;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Medusa.Tests
{
	public class PlayerRulesTests
	{
		/// <summary>
		/// A game whose constructor never ran, with a world and a clock: enough for the behaviour
		/// hooks that only read those.
		/// </summary>
		public static Engine Game()
		{
			var engine = (Engine)RuntimeHelpers.GetUninitializedObject(typeof(CryptarkGame));
			engine.World = new World(Vector2.Zero);
			engine.Time = 10;
			Engine.instance = engine;
			return engine;
		}

		public static Character Character(Engine engine, CharacterClass cls)
		{
			// A character reads its class from the registry by name.
			cls.Classfile = "Tests\\" + Classes.CharacterClasses.Count;
			Classes.CharacterClasses[cls.Classfile] = cls;
			var c = new Character { Classname = cls.Classfile, CharPlayer = new CharPlayer(), Position = Vector2.Zero, Focus = new Vector2(10, 0) };
			c.Body = BodyFactory.CreateEllipse(engine.World, 1, 1, 8, 1);
			c.Body.BodyType = BodyType.Dynamic;
			c.Character = c;
			c.Inventory = new Inventory(c);
			return c;
		}

		[Fact]
		public void SteeringPushesAlongTheControlsUpToTheCapWhichSpaceTriplesAndABoostDashesOncePerCooldown()
		{
			Engine engine = Game();
			Character c = Character(engine, new CharacterClass { BaseMovementForce = 50, Maxspeed_Fly = 10 });
			c.CharPlayer.Controls.Move = new Vector2(0, -1);

			PlayerFunc.PlayerMovement(c);
			engine.World.Step(0.1f);
			Assert.True(c.Body.LinearVelocity.Y < 0);

			c.Body.LinearVelocity = new Vector2(0, -100);
			PlayerFunc.PlayerMovement(c);
			Assert.Equal(10f, c.Body.LinearVelocity.Length(), 3);
			c.CharPlayer.Spacemode = true;
			c.Body.LinearVelocity = new Vector2(0, -100);
			PlayerFunc.PlayerMovement(c);
			Assert.Equal(30f, c.Body.LinearVelocity.Length(), 3);

			c.CharPlayer.Controls = new Controls { Boost = true };
			PlayerFunc.PlayerMovement(c);
			Assert.Equal(new Vector2(75, 0), c.Body.LinearVelocity);
			Assert.Equal(11.0, c.CharPlayer.NextDash, 3);

			// Let go and boost again inside the cooldown: the dash is over and none starts.
			c.CharPlayer.PreviousControls = new Controls();
			engine.Time = 10.5;
			c.Body.LinearVelocity = Vector2.Zero;
			PlayerFunc.PlayerMovement(c);
			Assert.Equal(Vector2.Zero, c.Body.LinearVelocity);

			// Knocked back (NoAirControlTime) the suit takes no steering; the step first applies
			// the forces queued above.
			engine.World.Step(0.1f);
			c.Body.LinearVelocity = Vector2.Zero;
			c.NoAirControlTime = 20;
			c.CharPlayer.Controls.Move = new Vector2(1, 0);
			PlayerFunc.PlayerMovement(c);
			engine.World.Step(0.1f);
			Assert.Equal(Vector2.Zero, c.Body.LinearVelocity);
		}

		[Fact]
		public void ARaisedShieldHoldsTheOtherTriggersTillItsUpdateClearsItOnceLoweredAndThenTheyFire()
		{
			// The test level as -map opens it: the default suit with its start loadout (a shield on
			// Q, grenades on R).
			ScreenManager sm = StartupTests.Loaded();
			CryptarkGame game = StartupTests.OpenLevel("test", Medusa.Physics.Common.SerializeHelper.CloneObject(sm.Campaigns[0]));
			GameTime frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));
			// A frame as the ScreenManager gives it: the update, then the input.
			Action<int> play = frames =>
			{
				for (int i = 0; i < frames; i++)
				{
					StartupTests.Frame(game, frame);
					game.HandleInput(InputHelper.instance, frame);
				}
			};
			// The players' input is read from a quarter second in. The player is then taken to the
			// space beyond the ship, where the camera no longer sees the spot the level began at.
			play(20);
			game.Player.Body.SetTransform(new Vector2(300, -40), 0);
			play(120);
			InventoryItem shield = game.Player.Inventory.Items.Values.Single(item => item.GameObjectClass.Type == GameObjectType.SHIELD);
			InventoryItem grenades = game.Player.Inventory.Items.Values.Single(item => item.GameObjectClass.Classfile == "Weapons\\bomb_launcher");
			float grenadesBefore = grenades.Ammo;

			StartupTests.HoldKeys(Keys.Q, Keys.R);
			play(10);
			bool raised = game.Player.CurrentShield == shield && shield.ShieldObject.Body.Enabled;
			float grenadesRaised = grenades.Ammo;
			// Let go: the shield is cleared once its deactivation has played.
			StartupTests.HoldKeys(Keys.R);
			play(40);
			InventoryItem cleared = game.Player.CurrentShield;
			play(70);
			StartupTests.HoldKeys();
			sm.RemoveAllScreens();
			sm.CurrentCampaign = null;

			Assert.True(raised);
			Assert.Equal(grenadesBefore, grenadesRaised);
			Assert.Null(cleared);
			Assert.True(grenades.Ammo < grenadesBefore);
		}
	}
}
