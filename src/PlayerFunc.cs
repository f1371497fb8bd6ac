using System;
using Microsoft.Xna.Framework.Input;
using Spine;

namespace Medusa
{
	/// <summary>
	/// Static behaviour hooks for the player's character: input, movement and animation.
	/// </summary>
	class PlayerFunc
	{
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

		public static void NoAmmo(Character C, InventoryItem Weapon)
		{
			throw new NotImplementedException();
		}

		public static void PlayerInput(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void PlayerMovement(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void PlayerUpdate(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void PlayerBoneRotation(Character C, Bone B, double LookR)
		{
			throw new NotImplementedException();
		}

		public static void PlayerAnimation(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public static void PlayerStart(Entity Ent)
		{
			throw new NotImplementedException();
		}
	}
}
