using System.Runtime.CompilerServices;
using Medusa.Physics.Dynamics;
using Medusa.Physics.Factories;
using Microsoft.Xna.Framework;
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
	}
}
