using System;
using Microsoft.Xna.Framework;

namespace Medusa
{
    /// <summary>
    /// Per-player control and action state, kept as plain public fields with no logic of its own.
    /// </summary>
    public class CharPlayer
    {
        public bool Spacemode = false;
        public float ShipRotation = 0;
        public float FireNoise = 0;
        /// <summary>After how many seconds did the player start aiming with the gamepad?
        /// This gets reset as soon as the player stops moving.
        /// </summary>
        public double GamepadAimingTime = 0;
        public Vector2 CursorMovement;
        public bool LoadOutMode = false;
        public Controls Controls, PreviousControls;
        public Entity FocusEntity, LastInteractEntity;
        public double InteractWaitTime, InteractWaitTimeTotal;
        public bool IsInteractCode;
        public float CursorDistance;

        /// <summary>Player Index of the Gamepad this player uses. Incremental. -1 = no gamepad</summary>
        public int GamepadPlayer = -1;

        /// <summary>
        /// Starts as a unit vector along X rather than zero, so it has a direction before any stick
        /// input is stored.
        /// </summary>
        public Vector2 LastThumbsticks = new Vector2(1, 0);
        /// <summary>
        /// Stays NONE until a weapon has been recorded as fired.
        /// </summary>
        public InventorySlot LastWeaponFired = InventorySlot.NONE;

        public float PyroBoostPower = 0;
        public double DashTime = 0, NextDash;
        public Vector2 LastDashDirection = Vector2.Zero;
        public double TotalDashTime = 0;
        public float StopInteractCodeAt = 0;

        public float NoItemUseTime = 0;

        public Vector2 LastJet = Vector2.Zero;
        public double NextPyroFlame = 0.0f;

        public bool SlowmoOn;
    }
}
