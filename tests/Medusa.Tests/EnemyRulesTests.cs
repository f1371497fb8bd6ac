/*
 * Two styles of test live here. Some build bare characters with PlayerRulesTests and call one
 * type's rule function directly, then check the fields it sets. Others open the shipped test level
 * through Level and add characters of shipped classes with Add, so the behaviours they run are the
 * ones SetupFunctions gave them. Level always clears the shared ScreenManager and the static game
 * instances when it ends.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Spine;
using Xunit;

namespace Medusa.Tests
{
	public class EnemyRulesTests
	{
		static Character Enemy(Engine engine, CharacterType type)
		{
			// Each bare enemy gets a class with only its Type and a MinCombatDistance of 40, and
			// its CharPlayer is cleared.
			Character c = PlayerRulesTests.Character(engine, new CharacterClass { Type = type, MinCombatDistance = 40 });
			c.CharPlayer = null;
			return c;
		}

		static InventoryItem Weapon(Character c, InventorySlot slot, GameObjectClass cls)
		{
			// The item is built for the character's inventory and replaces whatever was in that
			// slot.
			var item = new InventoryItem(c.Inventory, slot) { GameObjectClass = cls };
			c.Inventory.Items[slot] = item;
			return item;
		}

		[Fact]
		public void PicketsOpenInCombatFlakBarrelsTakeTurnsAndAJockeysAimLocksNearFullCharge()
		{
			Engine engine = PlayerRulesTests.Game();
			Character picket = Enemy(engine, CharacterType.Picket);
			// The picket gets an animation state over a rig with just these four one-second clips.
			var rig = new SkeletonData();
			foreach (string clip in new[] { "idle", "open", "idle_open", "close" })
				rig.Animations.Add(new Spine.Animation { Name = clip, Duration = 1 });
			picket.AnimationState = new AnimationState(new AnimationStateData(rig));
			picket.AIState = AIState.COMBAT;
			PicketFunc.PicketAnimation(picket);
			Assert.Equal("open", picket.AnimationState.GetCurrent(0).Animation.Name);

			Character flak = Enemy(engine, CharacterType.FlakTurret);
			InventoryItem flakGun = Weapon(flak, InventorySlot.WEAPON_1, new GameObjectClass());
			// With no shots fired this reload, the update picks the left muzzle. After three
			// shots, the next update switches to the right muzzle.
			FlakTurretFunc.FlakTurretUpdate(flak);
			Assert.Equal("left_muzzle", flak.FlakCurrentMuzzle);
			flakGun.NumShotsThisReload = 3;
			FlakTurretFunc.FlakTurretUpdate(flak);
			Assert.Equal("right_muzzle", flak.FlakCurrentMuzzle);

			Character jockey = Enemy(engine, CharacterType.Jockey);
			// MaxCharge is 4. A charge of 2 (half) leaves the aim free, and a charge of 3.5
			// (87.5%) pushes NoAIAimingTime past the current time.
			InventoryItem cannon = Weapon(jockey, InventorySlot.WEAPON_1, new GameObjectClass { MaxCharge = 4 });
			cannon.IsWeaponCharging = true;
			cannon.CurrentWeaponCharge = 2;
			JockeyFunc.JockeyUpdate(jockey);
			Assert.True(jockey.NoAIAimingTime < engine.Time);
			cannon.CurrentWeaponCharge = 3.5f;
			JockeyFunc.JockeyUpdate(jockey);
			Assert.True(jockey.NoAIAimingTime > engine.Time);
		}

		[Fact]
		public void ATankHoldsFireBehindItsShieldAndADeadBlacksuitStopsShieldingThePod()
		{
			Engine engine = PlayerRulesTests.Game();
			Character tank = Enemy(engine, CharacterType.Tank);
			// A current shield holds fire and halves top speed. Clearing it brings the multiplier
			// back to 1.
			tank.CurrentShield = new InventoryItem(tank.Inventory, InventorySlot.ABILITY);
			TankFunc.Update(tank);
			Assert.True(tank.NoFiringTime > engine.Time);
			Assert.Equal(0.5f, tank.SpeedMaxMultiplier);
			tank.CurrentShield = null;
			TankFunc.Update(tank);
			Assert.Equal(1f, tank.SpeedMaxMultiplier);

			Character suit = Enemy(engine, CharacterType.Blacksuit);
			// Dying removes the blacksuit from the engine's list.
			engine.Blacksuits = new List<Character> { suit };
			BlacksuitFunc.BlacksuitDie(suit);
			Assert.Empty(engine.Blacksuits);
		}

		[Fact]
		public void ABomberLeavesItsWallForATargetAndBacksAwayWhenItComesClose()
		{
			Engine engine = PlayerRulesTests.Game();
			Character bomber = Enemy(engine, CharacterType.Bomber);
			// The bomber's target 30 units away makes it leave its wall and hold fire without
			// retreating. At 10 units it starts a retreat away from the target's position.
			bomber.State = CharacterState.ON_WALL;
			bomber.MinCombatDistance = 40;
			bomber.FindCharacter = Enemy(engine, CharacterType.Player);
			bomber.FindCharacter.Position = new Vector2(30, 0);

			BomberFunc.BomberAI(bomber);
			Assert.Equal(CharacterState.UP, bomber.State);
			Assert.True(bomber.NoFiringTime > engine.Time);
			Assert.True(bomber.AIRetreatTime < engine.Time);

			bomber.FindCharacter.Position = new Vector2(10, 0);
			BomberFunc.BomberAI(bomber);
			Assert.True(bomber.AIRetreatTime > engine.Time);
			Assert.Equal(new Vector2(10, 0), bomber.RetreatFrom);
		}

		[Fact]
		public void ABeeFacesItsTargetInCombatAndItsWayOtherwiseAndAPirateHoldsItsOtherTriggersInCombat()
		{
			Engine engine = PlayerRulesTests.Game();
			Character bee = Enemy(engine, CharacterType.Bee);
			bee.FindCharacter = Enemy(engine, CharacterType.Player);
			bee.FindCharacter.Position = new Vector2(0, 20);
			bee.AIState = AIState.COMBAT;
			// In combat the bee's Focus is the target's position (0,20). Out of combat, a velocity
			// of (-5,0) gives the unit direction (-1,0).
			BeeFunc.BeeUpdate(bee);
			Assert.Equal(new Vector2(0, 20), bee.Focus);
			bee.AIState = AIState.FINDENEMY;
			bee.Body.LinearVelocity = new Vector2(-5, 0);
			BeeFunc.BeeUpdate(bee);
			Assert.Equal(new Vector2(-1, 0), bee.Focus);

			Character pirate = Enemy(engine, CharacterType.Pirate);
			// In combat the pirate's second weapon fires while the first stays quiet. Outside
			// combat the second stops firing as well.
			pirate.NoFiringTime = 20;
			InventoryItem first = Weapon(pirate, InventorySlot.WEAPON_1, new GameObjectClass());
			InventoryItem second = Weapon(pirate, InventorySlot.WEAPON_2, new GameObjectClass());
			pirate.AIState = AIState.COMBAT;
			pirate.AimRotationMix = 1;
			PirateFunc.PirateAI(pirate);
			Assert.True(second.WeaponIsFiring);
			Assert.False(first.WeaponIsFiring);
			pirate.AIState = AIState.FINDENEMY;
			PirateFunc.PirateAI(pirate);
			Assert.False(second.WeaponIsFiring);
		}

		static readonly GameTime frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));

		/// <summary>
		/// Runs body in the shipped test level opened as -map opens it (its player at 20, -40).
		/// </summary>
		static void Level(Action<CryptarkGame> body)
		{
			ScreenManager sm = StartupTests.Loaded();
			// The campaign is cloned, so changes made in the level do not reach sm.Campaigns[0].
			CryptarkGame game = StartupTests.OpenLevel("test", Medusa.Physics.Common.SerializeHelper.CloneObject(sm.Campaigns[0]));
			try
			{
				body(game);
			}
			finally
			{
				// The screens, campaign, static instances and dialog events are cleared so the
				// next test starts from a fresh game.
				sm.RemoveAllScreens();
				sm.CurrentCampaign = null;
				Engine.instance = null;
				CryptarkGame.instance_crypt = null;
				sm.DialogEvents.Clear();
			}
		}

		/// <summary>
		/// A character of a shipped class, given its behaviour by SetupFunctions as it is added.
		/// </summary>
		static Character Add(CryptarkGame game, string classname, float x, float y = -40)
		{
			// Characters start in WANDER, and tests switch them to other AI states as needed.
			var c = new Character { Classname = classname, Position = new Vector2(x, y), AIState = AIState.WANDER };
			game.AddEntity(c);
			return c;
		}

		[Fact]
		public void ASawbladeOpensToLungeAndASlimerOpensToSpitSlimeThatSlowsWhatItSticksTo()
		{
			Level(game =>
			{
				Character saw = Add(game, "Sawblade", 35), slimer = Add(game, "Slimer", 40);
				saw.AIState = slimer.AIState = AIState.COMBAT;
				// Animation and Update are delegates that the class set on the character, called
				// with the character itself.
				saw.Animation(saw);
				slimer.Animation(slimer);
				Assert.Equal("open", saw.AnimationState.GetCurrent(1).Animation.Name);
				// The lunge is timed one second after now.
				Assert.Equal(game.Time + 1, saw.SawbladeLaunchTime, 3);
				Assert.Equal(AnimState.ACTIVE, slimer.AnimState);

				// A stuck drop slows its entity until it comes off (here by drying up).
				FluidSimulation fluid = game.FluidSimulation;
				fluid.CreateParticle(ParticleType.GreenSlime, game.Player.Position, Vector2.Zero, 1, slimer);
				// The newest drop is the last entry of ActiveParticles, which indexes into
				// Particles.
				Particle drop = fluid.Particles[fluid.ActiveParticles[fluid.ActiveParticles.Count - 1]];
				drop.Time = 1;
				fluid.Pin(game.Player, drop, Vector2.Zero);
				// One stuck drop leaves 0.97 of the player's movement, and removing it brings the
				// factor back to 1.
				Assert.Equal(0.97f, FluidSimulation.GetCryogelMovementFactor(game.Player), 3);
				fluid.KillParticle(drop);
				Assert.Equal(1f, FluidSimulation.GetCryogelMovementFactor(game.Player));
			});
		}

		[Fact]
		public void ATattletaleOpensItsScanOnItsTargetAndASeekerLauncherOpensItsCoffinsForANearPlayer()
		{
			Level(game =>
			{
				// The launcher is placed at (20, -20), next to the player, who starts at (20,
				// -40).
				Character tattletale = Add(game, "Tattletale", 35), launcher = Add(game, "SeekerLauncher", 20, -20);
				// The target is set by hand, with the sighting valid for ten more seconds.
				tattletale.FindCharacter = game.Player;
				tattletale.FindCharacterLastPosition = game.Player.Position;
				tattletale.FindCharacterTime = game.Time + 10;
				tattletale.Update(tattletale);
				launcher.Update(launcher);
				Assert.True(tattletale.CanAlarm);
				Assert.Equal("open_track", tattletale.AnimationState.GetCurrent(1).Animation.Name);
				// The two children are the opened coffins.
				Assert.Equal(2, launcher.Children.Count);
				Assert.Equal("open", launcher.AnimationState.GetCurrent(1).Animation.Name);
			});
		}

		[Fact]
		public void MrFixitHeadsForADamagedAllyADroneTargetsAnEnemyNearItsOwnerAndATankerThatFoundItsTargetSpeedsUp()
		{
			Level(game =>
			{
				Character fixit = Add(game, "MrFixit", 30), hurt = Add(game, "Tank", 45), tanker = Add(game, "Tanker", 50);
				hurt.Health = 5;
				// The slot is emptied before adding, and using the drone item then creates the
				// helper drone.
				game.Player.Inventory.Items.Remove(InventorySlot.ITEM_2);
				InventoryFunc.AddItem(game.Player, InventorySlot.ITEM_2, "Items\\drone", 1);
				ItemsFunc.Use(game.Player, game.Player.Inventory.Items[InventorySlot.ITEM_2]);
				tanker.FindCharacter = game.Player;
				tanker.FindCharacterTime = game.Time + 10;
				tanker.Update(tanker);
				// A tanker that has found its target runs at 2.5 times its top speed.
				Assert.Equal(2.5f, tanker.SpeedMaxMultiplier);
				Assert.Equal("open", tanker.AnimationState.GetCurrent(1).Animation.Name);

				// One frame lets MrFixit and the drone choose their targets.
				StartupTests.Frame(game, frame);
				Character drone = game.CharacterList.Find(c => c.Class.Type == CharacterType.HelperDrone);
				Assert.Same(hurt, fixit.FindEntity);
				Assert.Same(game.Player, drone.Owner);
				// The drone is on team 0 and its target on team 1.
				Assert.Equal(0, drone.Team);
				Assert.Equal(1, drone.FindCharacter.Team);
			});
		}
	}
}
