using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Nuclex.UserInterface;
using Spine;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for the player's character: input, movement and animation.
	/// </summary>
	class PlayerFunc
	{
		// In space the suit flies as a ship three times as fast; helper drones triple their own cap
		// there to keep up with it.
		const float SpaceSpeedMultiply = 3f;
		// A boost is a short straight dash above the normal speed cap, then a cooldown that the
		// HUD shows as a bar (TotalDashTime).
		const float DashDuration = 0.25f;
		const float DashDelay = 1f;
		const float DashSpeedMultiply = 2.5f;
		// Gamepad states are read without a dead zone, so small stick readings are dropped here.
		const float StickDeadZone = 0.2f;
		// On a gamepad the "xhold" objects of the player's own ship take a held button (real time).
		const float InteractHoldTime = 1f;
		// Input is ignored this long after another screen had the focus, so the press that closed
		// it does not also act in the game.
		const double InputDelayAfterScreen = 0.25;

		/// <summary>
		/// True while the bound key, mouse button or wheel turn, or the gamepad button, is held.
		/// </summary>
		public static bool IsDown(InputHelper input, Keybind keybind)
		{
			if (keybind.HasButton && input.GamePadState.IsButtonDown(keybind.Button))
				return true;
			if (keybind.OnlyButton)
				return false;
			if (keybind.isWheelup)
				return input.MouseState.ScrollWheelValue > input.PreviousMouseState.ScrollWheelValue;
			if (keybind.isWheeldown)
				return input.MouseState.ScrollWheelValue < input.PreviousMouseState.ScrollWheelValue;
			if (keybind.hasMouseButton)
				return input.IsMouseButtonDown(keybind.MButton);
			return input.KeyboardState.IsKeyDown(keybind.Key);
		}

		/// <summary>
		/// True only on the frame the binding goes down.
		/// </summary>
		public static bool IsDownNew(InputHelper input, Keybind keybind)
		{
			if (keybind.HasButton && input.IsNewButtonPress(keybind.Button))
				return true;
			if (keybind.OnlyButton)
				return false;
			if (keybind.isWheelup || keybind.isWheeldown)
				return IsDown(input, keybind);
			if (keybind.hasMouseButton)
				return input.IsNewMouseButtonPress(keybind.MButton);
			return input.IsNewKeyPress(keybind.Key);
		}

		/// <summary>
		/// The first player (GamepadPlayer -1) plays on the keyboard, mouse and the shared pad;
		/// every other player only on the buttons of its own pad.
		/// </summary>
		static bool Held(Character C, Keybind keybind)
		{
			if (C.CharPlayer.GamepadPlayer == -1)
				return IsDown(InputHelper.instance, keybind);
			return keybind.HasButton && Pad(C).IsButtonDown(keybind.Button);
		}

		static bool Pressed(Character C, Keybind keybind)
		{
			if (C.CharPlayer.GamepadPlayer == -1)
				return IsDownNew(InputHelper.instance, keybind);
			return keybind.HasButton && PadPressed(C, keybind.Button);
		}

		static GamePadState Pad(Character C)
		{
			InputHelper input = InputHelper.instance;
			return C.CharPlayer.GamepadPlayer == -1 ? input.GamePadState : input.CurrentGamePadStates[C.CharPlayer.GamepadPlayer];
		}

		static bool PadPressed(Character C, Buttons button)
		{
			InputHelper input = InputHelper.instance;
			int pad = C.CharPlayer.GamepadPlayer;
			if (pad == -1)
				return input.IsNewButtonPress(button);
			return input.CurrentGamePadStates[pad].IsButtonDown(button) && input.LastGamePadStates[pad].IsButtonUp(button);
		}

		/// <summary>
		/// A stick reading turned into world directions, where -Y is up.
		/// </summary>
		static Vector2 Stick(Vector2 thumbstick)
		{
			return new Vector2(thumbstick.X, -thumbstick.Y);
		}

		/// <summary>
		/// Called by WeaponsFunc.Fire when the trigger is pulled on an empty weapon, at most once a
		/// second (LastNoAmmoText).
		/// </summary>
		public static void NoAmmo(Character C, InventoryItem Weapon)
		{
			Engine.instance.AddConsoleText(Weapon.GameObjectClass.Displayname + ": No Ammo", true);
			ScreenManager.instance.PlayUISound("unavailable");
			Engine.instance.LastNoAmmoText = Engine.instance.Time + 1;
		}

		/// <summary>
		/// One frame of a trigger: the firing edge flags and sounds, then the shot. A shield goes up
		/// on the press and down on the release, a charge weapon charges while held and fires when
		/// released or full, a burst weapon queues its burst on the press, a grapple lets go on the
		/// release, anything else fires while held. The AI characters that hold a trigger the same way
		/// (turrets, pirates) use this too.
		/// </summary>
		public static void HoldTrigger(Character C, InventoryItem Weapon, bool Held)
		{
			GameObjectClass weaponClass = Weapon.GameObjectClass;
			bool released = Weapon.WeaponIsFiring && !Held;
			Weapon.WeaponIsFiringNew = Held && !Weapon.WeaponIsFiring;
			Weapon.WeaponIsFiring = Held;
			// WeaponSounds reads the flag as "let go this frame"; UpdateInventory and Fire read it
			// as "not held", which it is set to afterwards.
			Weapon.WeaponIsReleased = released;
			WeaponsFunc.WeaponSounds(C, Weapon);
			Weapon.WeaponIsReleased = !Held;

			if (weaponClass.Type == GameObjectType.SHIELD)
			{
				if (Weapon.WeaponIsFiringNew && C.CurrentShield == null)
					WeaponsFunc.ActivateShield(C, Weapon);
				else if (released && C.CurrentShield == Weapon && !Weapon.ShieldObject.ShieldDeactivating)
					WeaponsFunc.DeactivateShield(Weapon.ShieldObject);
			}
			else if (weaponClass.RechargeRate > 0)
			{
				Weapon.IsWeaponCharging = Held;
				if (released || Weapon.CurrentWeaponCharge >= weaponClass.MaxCharge)
					WeaponsFunc.Fire(C, Weapon);
			}
			else if (weaponClass.RecoverAmmoOnSecondFire && Weapon.Projectiles.Count > 0)
			{
				// A second pull takes back what the weapon has out, with the ammo each shot cost.
				if (Weapon.WeaponIsFiringNew)
				{
					foreach (GameObject proj in Weapon.Projectiles)
					{
						Engine.instance.RemoveEntity(proj);
						Weapon.Ammo += proj.Class.AmmoPerShot;
					}
				}
			}
			else if (weaponClass.AutoFireCount > 0)
			{
				// A press queues a burst, which UpdateInventory fires shot by shot.
				if (Weapon.WeaponIsFiringNew && Weapon.CurrentAutoFireCount == 0)
					Weapon.CurrentAutoFireCount = weaponClass.AutoFireCount;
			}
			else if (Held || (released && weaponClass.GrappleOnFire))
			{
				WeaponsFunc.Fire(C, Weapon);
			}
		}

		public static void PlayerInput(Entity Ent)
		{
			Character C = Ent.Character;
			CharPlayer P = C.CharPlayer;
			Engine engine = Engine.instance;
			Dictionary<string, Keybind> keys = ScreenManager.instance.KeysBinds;

			P.PreviousControls = P.Controls;
			P.Controls = default(Controls);

			// Nothing is read while dead, while another screen (map, armoury, message box) has the
			// input, or just after; held triggers then count as let go.
			bool allow = C.State != CharacterState.DEAD && !engine.OtherScreenHasFocus && engine.RealTime > engine.LastOtherScreenHasFocus + InputDelayAfterScreen;
			// Interacting first: a code panel's interaction lasts less than a frame, so the code
			// is entered in the frame that holds it.
			Interact(C, allow && Held(C, keys["互动"]));
			if (allow)
			{
				// While a code is being entered the directions enter it instead of moving.
				if (P.IsInteractCode)
					EnterCode(C);
				else
					P.Controls.Move = ReadMove(C);
				P.Controls.Boost = (P.GamepadPlayer == -1 && InputHelper.instance.KeyboardState.IsKeyDown(Keys.Space)) || Pad(C).IsButtonDown(Buttons.A);
				Aim(C);
			}

			// Weapons fire only inside a ship, and none but the raised shield while one is up.
			bool canFire = allow && !P.Spacemode;
			for (int i = 0; i < InventoryFunc.IndexedWeaponSlots.Length; i++)
			{
				InventoryItem weapon;
				if (C.Inventory.Items.TryGetValue(InventoryFunc.IndexedWeaponSlots[i], out weapon) && weapon.GameObjectClass.LoadoutCategory != LoadoutCategory.None)
					HoldTrigger(C, weapon, canFire && (C.CurrentShield == null || C.CurrentShield == weapon) && Held(C, keys["攻击" + (i + 1)]));
			}

			// The suit ability (shield stop, translocator, blink, slow motion) is an item used on
			// the press or a weapon held like the others.
			InventoryItem ability;
			if (C.Inventory.Items.TryGetValue(InventorySlot.ABILITY, out ability))
			{
				if (ability.GameObjectClass.Type == GameObjectType.ITEM)
				{
					if (allow && Pressed(C, keys["能力"]))
						ItemsFunc.Use(C, ability, false, true);
				}
				else
				{
					HoldTrigger(C, ability, canFire && Held(C, keys["能力"]));
				}
			}

			// Items are used only once the loadout is paid; the HUD shows them dimmed before.
			if (allow && engine.LoadoutPaid)
			{
				for (int i = 0; i < 6; i++)
				{
					InventoryItem item;
					if (C.Inventory.Items.TryGetValue(InventorySlot.ITEM_1 + i, out item) && !item.GameObjectClass.PassiveItem && Pressed(C, keys["道具" + (i + 1)]))
						ItemsFunc.Use(C, item, false, true);
				}
			}

			if (allow && Pressed(C, keys["本地地图"]) && CryptarkGame.instance_crypt.CanPlayerOpenMap())
			{
				ScreenManager.instance.PlayUISound("UI_ST_Menu_SelectA");
				ScreenManager.instance.AddScreen(new MapScreen { Owner = P });
			}
		}

		static Vector2 ReadMove(Character C)
		{
			Dictionary<string, Keybind> keys = ScreenManager.instance.KeysBinds;
			Vector2 move = Vector2.Zero;
			if (Held(C, keys["左"]))
				move.X -= 1;
			if (Held(C, keys["右"]))
				move.X += 1;
			if (Held(C, keys["Up"]))
				move.Y -= 1;
			if (Held(C, keys["下"]))
				move.Y += 1;

			// While the camera looks around, the left stick moves the view, not the suit.
			bool lookAround = C == Engine.instance.Player && CryptarkGame.instance_crypt.LookAroundOn && InputHelper.instance.GamepadMode;
			Vector2 stick = Stick(Pad(C).ThumbSticks.Left);
			if (!lookAround && stick.Length() > StickDeadZone)
				move += stick;

			if (move.Length() > 1)
				move.Normalize();
			return move;
		}

		/// <summary>
		/// The focus follows the mouse cursor in the world, or lies CursorDistance out along the
		/// right stick (the left stick with AimWithMovement, the last direction when both rest). In
		/// space the suit looks where it flies.
		/// </summary>
		static void Aim(Character C)
		{
			CharPlayer P = C.CharPlayer;
			InputHelper input = InputHelper.instance;
			bool mouse = P.GamepadPlayer == -1 && !input.GamepadMode;
			Vector2 target;
			if (P.Spacemode)
			{
				if (C.Body.LinearVelocity.Length() > 1)
					P.LastThumbsticks = Vector2.Normalize(C.Body.LinearVelocity);
				target = C.Position + P.LastThumbsticks * P.CursorDistance;
			}
			else if (mouse)
			{
				target = Engine.instance.Camera.ConvertScreenToWorld(input.Cursor);
			}
			else
			{
				Vector2 stick = Stick(Pad(C).ThumbSticks.Right);
				if (stick.Length() > StickDeadZone)
					P.LastThumbsticks = Vector2.Normalize(stick);
				else if (ScreenManager.instance.GameConfig.AimWithMovement && P.Controls.Move.Length() > StickDeadZone)
					P.LastThumbsticks = Vector2.Normalize(P.Controls.Move);
				target = C.Position + P.LastThumbsticks * P.CursorDistance;
			}

			// Heavy weapons and grapples slow the aim (AimSpeedFactor); mouse smoothing halves it.
			float rate = C.AimSpeedFactor;
			if (mouse && ScreenManager.instance.GameConfig.MouseSmooth)
				rate *= 0.5f;
			C.Focus = Vector2.Lerp(C.Focus, target, rate);
			C.FocusRotation = (float)Math.Atan2(C.FocusDistance.Y, C.FocusDistance.X);
		}

		/// <summary>
		/// A direction pressed while the focused object takes a code: the right one moves its
		/// progress on, a wrong one starts it over (and on a door system's panel trips the system,
		/// which throws the player back and relocks its doors).
		/// </summary>
		static void EnterCode(Character C)
		{
			Entity focus = C.CharPlayer.FocusEntity;
			if (focus == null || focus.Type != EntityType.OBJECT)
				return;
			GameObject obj = focus.GameObject;
			if (obj.InteractionCodes == null || obj.InteractionCodeProgress >= obj.InteractionCodes.Length)
				return;

			Dictionary<string, Keybind> keys = ScreenManager.instance.KeysBinds;
			InteractionCode code;
			if (Pressed(C, keys["Up"]) || PadPressed(C, Buttons.DPadUp))
				code = InteractionCode.UP;
			else if (Pressed(C, keys["下"]) || PadPressed(C, Buttons.DPadDown))
				code = InteractionCode.DOWN;
			else if (Pressed(C, keys["左"]) || PadPressed(C, Buttons.DPadLeft))
				code = InteractionCode.LEFT;
			else if (Pressed(C, keys["右"]) || PadPressed(C, Buttons.DPadRight))
				code = InteractionCode.RIGHT;
			else
				return;

			if (obj.InteractionCodes[obj.InteractionCodeProgress] == code)
			{
				obj.InteractionCodeProgress++;
				ScreenManager.instance.PlayUISound("UI_ST_Menu_Change");
			}
			else
			{
				obj.InteractionCodeProgress = 0;
				ScreenManager.instance.PlayUISound("unavailable");
				if (obj.Class.Type == GameObjectType.DOOR_CODE_INTERACTION)
					obj.Parent.GameObject.DoorSystemFailure = true;
			}
		}

		/// <summary>
		/// Holding interact acts on the focused entity once (New), and on every later frame when the
		/// entity asks for continuous interaction. LastInteractEntity remembers what the current
		/// hold has acted on.
		/// </summary>
		static void Interact(Character C, bool Held)
		{
			CharPlayer P = C.CharPlayer;
			Entity focus = P.FocusEntity;
			if (!Held || focus == null)
			{
				P.LastInteractEntity = null;
				P.InteractWaitTime = 0;
				P.InteractWaitTimeTotal = 0;
				return;
			}

			if (InputHelper.instance.GamepadMode && focus.PlayerStartingShip && focus.Tag == "xhold")
			{
				if (P.InteractWaitTimeTotal == 0)
				{
					P.InteractWaitTimeTotal = InteractHoldTime;
					P.InteractWaitTime = Engine.instance.RealTime + InteractHoldTime;
				}
				if (Engine.instance.RealTime < P.InteractWaitTime)
					return;
			}

			bool isNew = focus != P.LastInteractEntity;
			P.LastInteractEntity = focus;
			InteractFunc interact = focus.Type == EntityType.CHARACTER ? focus.Character.Interact : focus.GameObject.Interact;
			// A station drops its handler once used, between the focus search and this frame.
			if (interact != null && (isNew || focus.ContinuousInteraction))
				interact(focus, focus.Body == null ? null : focus.Body.FixtureList[0], C, isNew);
		}

		public static void PlayerMovement(Entity Ent)
		{
			Character C = Ent.Character;
			CharPlayer P = C.CharPlayer;
			double time = Engine.instance.Time;

			// Dead, knocked back, held, stunned, entering a code or in an attack animation: no
			// steering.
			if (C.State == CharacterState.DEAD || C.NoAirControlTime > time || C.NoMovingTime > time || C.StunTime > time || P.IsInteractCode)
				return;
			if (C.AnimState == AnimState.CUSTOM && !C.CustomAnimationAllowMovement)
				return;

			Vector2 move = P.Controls.Move;
			float max = C.Class.Maxspeed_Fly * C.SpeedMaxMultiplier;
			float force = C.Class.BaseMovementForce * C.Class.ForceMultiply_Fly * FluidSimulation.GetCryogelMovementFactor(C) * C.SpeedForceMultiplier;
			if (P.Spacemode)
			{
				max *= SpaceSpeedMultiply;
				force *= SpaceSpeedMultiply;
			}
			if (C.MovementMultiplyAfterFiringTime > time)
				force *= C.MovementMultiplyAfterFiringAmount;

			// A weapon just fired can make moving toward its aim (forward) or away from it
			// (backward) harder or easier; the multipliers count for the frame they were set in.
			float along = Vector2.Dot(move, C.FocusDistance);
			if (along > 0 && C.ForwardPushForceMult != 0)
				force *= C.ForwardPushForceMult;
			else if (along < 0 && C.BackwardPushForceMult != 0)
				force *= C.BackwardPushForceMult;
			C.ForwardPushForceMult = 0;
			C.BackwardPushForceMult = 0;

			// The boost dashes the way the suit is steered, or the way it aims when not steered.
			if (P.Controls.Boost && !P.PreviousControls.Boost && P.NextDash < time)
			{
				P.LastDashDirection = Vector2.Normalize(move != Vector2.Zero ? move : C.FocusDistance);
				P.DashTime = time + DashDuration;
				P.NextDash = time + DashDelay;
				P.TotalDashTime = DashDelay;
			}
			if (P.DashTime > time)
			{
				C.Body.LinearVelocity = P.LastDashDirection * max * DashSpeedMultiply;
				return;
			}

			if (move != Vector2.Zero)
				C.Body.ApplyForce(move * force);
			if (C.Body.LinearVelocity.Length() > max)
				C.Body.LinearVelocity = Vector2.Normalize(C.Body.LinearVelocity) * max;
		}

		public static void PlayerUpdate(Entity Ent)
		{
			Character C = Ent.Character;
			CharPlayer P = C.CharPlayer;

			// Firing noise builds up over a burst (WeaponsFunc adds each shot's radius) and dies
			// away when the firing stops.
			P.FireNoise = MathHelper.Lerp(P.FireNoise, 0, 0.05f);
			P.FocusEntity = C.State == CharacterState.DEAD ? null : FindInteraction(C);
		}

		/// <summary>
		/// The nearest entity on screen the player can act on: it has an Interact handler and the
		/// player is within its InteractionDistance; used, sealed or disabled objects, and doors
		/// still opening or closing, are passed over.
		/// </summary>
		static Entity FindInteraction(Character C)
		{
			Entity best = null;
			float bestDistance = float.MaxValue;
			foreach (Entity e in Engine.instance.OnScreenUpdatableEntities)
			{
				float distance = Vector2.Distance(C.Position, e.Position);
				if (e == C || distance > e.InteractionDistance || distance >= bestDistance)
					continue;
				if (e.Type == EntityType.OBJECT)
				{
					GameObject o = e.GameObject;
					if (o.Interact == null || o.Used || o.Sealed || o.InteractDisabled || o.NoInteractWithTime > Engine.instance.Time)
						continue;
				}
				else if (e.Type != EntityType.CHARACTER || e.Character.Interact == null)
				{
					continue;
				}
				best = e;
				bestDistance = distance;
			}
			return best;
		}

		/// <summary>
		/// The arms and shoulder guns take the aim, the body leans a little and the head follows
		/// part of the way. Recoil offsets ease back as on the other characters.
		/// </summary>
		public static void PlayerBoneRotation(Character C, Bone B, double LookR)
		{
			string name = B.Data.Name;
			C.BoneOffsets[name] = MathHelper.Lerp(C.BoneOffsets[name], 0f, 0.1f);
			C.BonePosOffsets[name] = Vector2.Lerp(C.BonePosOffsets[name], Vector2.Zero, 0.1f);
			B.SpeedAddition = 0;
			B.LookRotation = 0;

			// The arm bones are children of the body, so with the body's tenth they aim fully.
			if (name == "body")
				B.LookRotation = MathHelper.ToDegrees((float)(LookR * 0.1f));
			else if (name == "head")
				B.LookRotation = MathHelper.ToDegrees((float)(LookR * 0.3f));
			else if (name.StartsWith("bicep") || name == "gunmount" || name == "gun02" || name == "gun04")
				B.LookRotation = MathHelper.ToDegrees((float)(LookR * 0.9f));
		}

		/// <summary>
		/// The suit plays the clips the sentinel plays: a custom (attack) animation while it runs,
		/// else moving forwards, backwards or idle.
		/// </summary>
		public static void PlayerAnimation(Entity Ent)
		{
			SentinelFunc.SentinalAnimation(Ent);
		}

		public static void PlayerStart(Entity Ent)
		{
			Character C = Ent.Character;
			C.CharPlayer.CursorDistance = 15f;
			// Until the first aim input the suit looks ahead to the right.
			C.Focus = C.Position + C.CharPlayer.LastThumbsticks * C.CharPlayer.CursorDistance;
		}
	}
}
