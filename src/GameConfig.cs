/*
 * Holds the player's settings as one serializable object, using field initializers for defaults
 * such as a 1920 by 1080 full-screen window, volumes of 100 and a dialog speed of 1. Other code
 * reads these fields directly: DialogsFunc.DisplayEvent returns early when NoDialog is set, and
 * UpdateEvents replaces its time scale with DialogSpeed while DeveloperMode is on.
 */
using System;
using System.Collections.Generic;
using Medusa.Physics.Common;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Medusa
{
    [Serializable]
    public class GameConfig
    {
        public bool AccessAll;
        public bool AimWithMovement = true;
        public float AudioZDistance = 250f;
        public float BestEndBank;
        public float BestScore;
        public float CasingRate = 0.03f;
        public float CharOutlineMod;
        public Color CursorColor = Color.White;
        public bool MouseSmooth = true;
        public int Cursor = 0;
        public bool DeveloperMode;
        public string DemoCharacter;
        public bool DemoMode;
        public bool DemoRogueMode;
        /// <summary>
        /// Multiplies elapsed dialog time, but only while DeveloperMode is set; at 2 the text and
        /// pauses run twice as fast.
        /// </summary>
        public float DialogSpeed = 1f;
        public float EffectsVolume = 100f;
        public int Height = 1080;
        public bool MapSystemSnap = true;
        public bool ForcedTutorial;
        public bool FullScreen = true;
        public bool GamepadMode;
        public bool Dualshock;
        public bool GestureText;
        public bool LargeFont = true;
        public float LastChangeLogVersion;
        public bool LowDetailMode;
        public float MouseSensitivity = 1f;
        public float MusicVolume = 100f;
        public bool NoBlur;
        public bool NoCharacterSelection;
        public bool NoDialog;
        public bool NoEmissive;
        public bool NoFriendlyFire;
        public bool NoLevelDebugInfo;
        public bool NoLighting;
        public bool NoTutorial;
        public bool OldGamepadStyle;
        public string PlayerClass;
        public bool PlayerCloneEffect;
        public string PlayerName = "Player";
        public bool ProgrammerMode;
        public string ProfileCurrent = "1";
        public bool Shadows = true;
        public bool ShowDemoLevel;
        public bool ShowFramerate;
        public bool ShowShipOptions;
        public bool ShowWaypointsIngame;
        public bool ShowWeaponStats;
        public bool ShowXButton=true;
        public bool SkipVideo;
        public string StartMap;
        public bool SendStats = true;
        public bool Vibration = true;
        public float VoiceVolume = 100f;
        public int Width = 1920;
        public float Zoom = 1f;
        public List<Keybind> KeyBinds;
        public long RogueModeTutorialLastShown;
        public string UID;

        /// <summary>
        /// Leaves KeyBinds null, so whoever uses this constructor must fill the bindings before
        /// KeyBinds is read.
        /// </summary>
        public GameConfig()
        {
        }

        /// <summary>
        /// Builds KeyBinds from the given defaults, storing the result of
        /// SerializeHelper.CloneObject for each binding in the same order; a null Default list
        /// throws.
        /// </summary>
        public GameConfig(List<Keybind> Default)
        {
            KeyBinds = new List<Keybind>();
            foreach (Keybind bind in Default)
            {
                KeyBinds.Add(SerializeHelper.CloneObject<Keybind>(bind));
            }
        }
    }
}
