/*
 * Serializable set of singleplayer tuning values, covering bounty rewards, parallax and horizon
 * looks, background shading, fluid and slime lighting and colors, enemy limits, starting money,
 * leaderboard names, changelog display and unlock lists. A static Instance field holds the shared
 * copy, so code that reads it depends on something assigning it first.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Medusa
{
    [Serializable]
    public class SingleplayerSettings
    {
        public float BountyObjReward = 0.25f;
        /// <summary>
        /// Written as a fraction; 26 / 400f comes to 0.065.
        /// </summary>
        public float BountyTechAdvances = 26 / 400f;

        public float Horizon1Distance = 0.04f;
        public float Horizon2Distance = 0.095f;

        /// <summary>
        /// 0.0095f * 10 comes to 0.095, which is below the 0.1, 0.12 and 0.14 of the next three
        /// layers.
        /// </summary>
        public float StarMapParallax = 0.0095f * 10;
        public float StarMapParallax2 = 0.1f;
        public float StarMapParallax3 = 0.12f;
        public float StarMapParallax4 = 0.14f;

        public float BackgroundSaturation = 1f;
        public float Horizon1Saturation = 1f;
        public float Horizon2Saturation = 1f;

        public float CurrentVersion;
        public string ChangeLog;
        public bool ShowChangeLog;

        public string LeaderboardRevenue;
        public string LeaderboardEndBank;
        public string LeaderboardRogueMode;

        /// <summary>
        /// These and other fields with no initializer start at zero, null or default values unless
        /// the loaded data supplies them.
        /// </summary>
        public float BackgroundNormalDamping;
        public float BackgroundContrast;
        public float BackgroundBrightness;

        public float Horizon1NormalDamping;
        public float Horizon1Contrast;
        public float Horizon1Brightness;

        public float Horizon2NormalDamping;
        public float Horizon2Contrast;
        public float Horizon2Brightness;

        public Light FluidLight;
        public Vector4 BlueSlimeLightColor;
        public Vector4 GreenSlimeLightColor;
        public Vector4 NapalmLightColor;
        public Vector4 GasolineLightColor;

        public Color BlueSlimeColor;
        public Color GreenSlimeColor;
        public Color NapalmColorA;
        public Color NapalmColorB;
        public Color GasolineColorA;
        public Color GasolineColorB;

        public List<Light> EnemySelectLights;
        public Color EnemySelectAmbientColor;

        public Vector4 PlayerCloneColor;
        public Vector4 PlayerCloneLightColor;

        public int MaxAlarmEnemies = 30;

        public int StartEnemies;
        public int StartMoney;

        public float OffscreenMargin = 600f;

        public bool DebugMapWaypoints;

        public List<string> PlayerClasses;

        public int Tier2Start;
        public int Tier3Start;

        /// <summary>
        /// Counts of brushes and non-spatial items to process, 400 and 10 by default.
        /// </summary>
        public int CONumBrushesToProcess = 400;
        public int CONumNonSpatialToProcess = 10;

        public List<string> Unlocked;

        public EnemyOption DemoEnemy;
        public EnemyOption DemoEnemyTutorial;

        public List<string> EnemyNames;

        /// <summary>
        /// Static fields are not serialized, so this stays null until code assigns it.
        /// </summary>
        internal static SingleplayerSettings Instance;
    }
}
