/*
 * Sets up and drives a game mode built on Engine: the constructor records the level name and
 * registers this object as the static instance, and LoadContent builds the gib and decal texture
 * tables, loads the shared Spine atlases once, then starts the level. UnloadContent clears that
 * static instance only if it still points here. The static GenerateWave picks ship options from
 * the campaign state and builds one EnemyOption per enemy, with a seed-derived position, class and
 * level name. It passes each one to SetupEnemy to fill in money, systems, goal time and bonus
 * objectives, then appends a Wave to the campaign. SetupArtifacts may then attach one artifact
 * objective to an enemy in that wave. StartWaypointTask runs SetWaypoint in a Task, one at a time.
 */
namespace Medusa
{
    using Medusa.Physics.Common;
    using Microsoft.Xna.Framework;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using TexturePackingRuntime;

    /// <summary>
    /// Descendant of the engine class. Represents the game, and overrides variables and function
    /// in the engine class to change game-specific behaviour.
    /// </summary>
    public partial class CryptarkGame : Engine
    {
        public Hud Hud;

        public const float WAVE_SPACING = 2000f;
        public const float WAVE_SPAWN_X = 900f;
        /// <summary>
        /// Used in GenerateWave as the upper bound of an enemy's vertical offset from the wave
        /// origin; the lower bound is the literal -350.
        /// </summary>
        public const float WAVE_SPAWN_Y = 350f;

        public Minimap Minimap;

        public Nemesis Nemesis;

        /// <summary>
        /// Set by every constructor call and cleared in UnloadContent only when it still refers to
        /// the unloading instance, so unloading an older game mode leaves a newer one's reference
        /// alone.
        /// </summary>
        public static CryptarkGame instance_crypt;

        public List<SystemLink> LinkedSystems;

        public Vector2 LookAround;

        public bool LookAroundOn;

        public double TimeToShowDeathMenu;

        public bool DeathHandled;

        public double SlowmoDeathTime;

        public bool AllowSlowMoDeath;

        public Vector2 ScreenOffset;

        public Vector2 CurrentFocusPeekP1;

        public Vector2 TargetFocusPeekP1;

        public Vector2 CurrentFocusPeekP2;

        public Vector2 TargetFocusPeekP2;

        public Vector2 MapWaypoint;

        public bool MapWaypointSet;

        public List<Vector2> MapWaypointPositions;

        public float NextMapWaypointUpdate;

        public float NextCasing;

        public double NextProjectileLight;

        public List<Teleport> Teleports;

        public List<Teleport> TeleportsToRemove;

        public float TargetSlowMo = 1f;

        public bool MissionStarted;

        public bool EnemyShipBreached;

        public GameObject AlienPod;

        public float InSpaceSound;

        public bool IsLoadoutSetup;

        public bool FromCLI;

        public int CoreHitsToTriggerShieldedDialog;

        public float MapWaypointUpdateDelay = 2f;

        /// <summary>
        /// Holds the most recent waypoint task; StartWaypointTask will not start another while this
        /// one has not completed.
        /// </summary>
        public Task WaypointTask;

        /// <summary>
        /// Defaults the game type to BlankGame and creates the system-link and teleport lists, so
        /// these are never null once constructed.
        /// </summary>
        public CryptarkGame(string Levelname, bool FromCommand = false)
        {
            CryptarkGame.instance_crypt = this;

            this.Levelname = Levelname;
            this.FromCLI = FromCommand;
            this.GameType = GameType.BlankGame;
            this.LinkedSystems = new List<SystemLink>();
            this.Teleports = new List<Teleport>();
            this.TeleportsToRemove = new List<Teleport>();
        }
        /// <summary>
        /// Each gib list is paired with a Norm list filled in the same loop, so index i in one
        /// always matches index i in the other (for example MedGibs[2] is "debris_med03" and
        /// MedGibsNorm[2] is "debris_med03_norm").
        /// </summary>
        public List<TextureBounds> MedGibs;

        public List<TextureBounds> MedGibsNorm;

        public List<TextureBounds> LGibs;

        public List<TextureBounds> LGibsNorm;

        public List<TextureBounds> SGibs;

        public List<TextureBounds> SGibsNorm;

        public List<TextureBounds> BGibs;

        public List<TextureBounds> BGibsNorm;

        public List<TextureBounds> PGibs;

        public List<TextureBounds> PGibsNorm;

        /// <summary>
        /// Filled in LoadContent with three bullet variants; the explosion and melee lists each
        /// hold a single decal.
        /// </summary>
        public List<TextureBounds> BulletDecals;

        public List<TextureBounds> ExplosionDecals;

        public List<TextureBounds> MeleeDecals;

        private bool Tutorial_Rogue;

        private bool Tutorial_Coop;

        private bool Tutorial_MissionStart;

        private bool Tutorial_Map;

        private bool Tutorial_Space;

        private GameObject tutorialdoor;

        private GameObject tutorialdoor2;

        /// <summary>
        /// Nemesis is loaded before base.LoadContent and the Hud and Minimap are created after it.
        /// The physics and camera settings are then reset, the texture tables are filled from the
        /// screen manager's packed dictionaries, and the level is started last.
        /// </summary>
        public override void LoadContent()
        {
            var TextureDict = this.ScreenManager.GibsDict;

            this.Nemesis = new Nemesis();
            this.Nemesis.LoadContent(this);

            base.LoadContent();
            this.Hud = new Hud();
            this.Minimap = new Minimap();

            // Zero gravity and a slow-motion factor of 1 give normal-speed motion with no constant
            // pull on bodies.
            World.Gravity = new Vector2(0, 0);
            World.SlowMo = 1f;

            // Zoom tracks the screen scale so the view covers the same world area at any
            // resolution.
            Camera.Zoom = this.ScreenManager.ScreenScale * 1f;

            ScreenManager.ViewDistance = 85;
            ScreenManager.GameConfig.Zoom = 0.7f;

            ScreenManager.FoundPositions = new List<Vector2>();

            this.BulletDecals = new List<TextureBounds>();
            this.BulletDecals.Add(ScreenManager.DecalsDict.TextureCollection["bullet"]);
            BulletDecals.Add(ScreenManager.DecalsDict.TextureCollection["bullet02"]);
            BulletDecals.Add(ScreenManager.DecalsDict.TextureCollection["bullet03"]);

            this.ExplosionDecals = new List<TextureBounds>();
            this.ExplosionDecals.Add(ScreenManager.DecalsDict.TextureCollection["explosion"]);

            this.MeleeDecals = new List<TextureBounds>();
            this.MeleeDecals.Add(ScreenManager.DecalsDict.TextureCollection["melee"]);

            this.MedGibs = new List<TextureBounds>();
            // Eighteen medium debris names; each must also exist with a "_norm" suffix in the gibs
            // dictionary.
            List<string> NewList = new List<string>() { "debris_med01", "debris_med02", "debris_med03", "debris_med04",
        "debris_med05", "debris_med06", "debris_med07", "debris_med08", "debris_med09", "debris_med10", "debris_med11",
        "debris_med12", "debris_med13", "debris_med14", "debris_med15", "debris_med16", "debris_med17", "debris_med18"};

            this.MedGibsNorm = new List<TextureBounds>();
            // Adding the base and "_norm" textures in the same iteration keeps MedGibs and
            // MedGibsNorm index-aligned.
            foreach (string s in NewList)
            {
                this.MedGibs.Add(TextureDict[s]);
                MedGibsNorm.Add(TextureDict[s + "_norm"]);
            }

            this.LGibs = new List<TextureBounds>();

            this.LGibsNorm = new List<TextureBounds>();

            // Twelve large debris names, loaded the same way as the medium set.
            NewList = new List<string> { "debris_large01", "debris_large02", "debris_large03", "debris_large04", "debris_large05", "debris_large06",
        "debris_large07", "debris_large08", "debris_large09", "debris_large11", "debris_large12", "debris_large13" };

            foreach (string s in NewList)
            {
                this.LGibs.Add(TextureDict[s]);
                this.LGibsNorm.Add(TextureDict[s + "_norm"]);
            }

            this.SGibs = new List<TextureBounds>();

            this.SGibsNorm = new List<TextureBounds>();

            // Twenty small debris names.
            NewList = new List<string> { "debris_small01", "debris_small02", "debris_small03", "debris_small04", "debris_small05",
        "debris_small06", "debris_small07", "debris_small08", "debris_small09", "debris_small10", "debris_small11", "debris_small12",
        "debris_small13", "debris_small14", "debris_small15", "debris_small16", "debris_small17", "debris_small18", "debris_small19",
        "debris_small20" };

            foreach (string s in NewList)
            {
                this.SGibs.Add(TextureDict[s]);
                this.SGibsNorm.Add(TextureDict[s + "_norm"]);
            }

            this.BGibs = new List<TextureBounds>();

            this.BGibsNorm = new List<TextureBounds>();

            // Twelve bone debris names.
            NewList = new List<string> { "debris_bone01", "debris_bone02", "debris_bone03", "debris_bone04", "debris_bone05",
                "debris_bone06", "debris_bone07", "debris_bone08", "debris_bone09", "debris_bone10", "debris_bone11",
                "debris_bone12" };

            foreach (string s in NewList)
            {
                this.BGibs.Add(TextureDict[s]);
                this.BGibsNorm.Add(TextureDict[s + "_norm"]);
            }

            this.PGibs = new List<TextureBounds>();

            this.PGibsNorm = new List<TextureBounds>();

            // Sixteen suit debris names.
            NewList = new List<string> { "debris_suit01", "debris_suit02", "debris_suit03", "debris_suit04", "debris_suit05",
                "debris_suit06", "debris_suit07", "debris_suit08", "debris_suit09", "debris_suit10", "debris_suit11", "debris_suit12",
                "debris_suit13", "debris_suit14", "debris_suit15", "debris_suit16" };

            foreach (string s in NewList)
            {
                this.PGibs.Add(TextureDict[s]);
                this.PGibsNorm.Add(TextureDict[s + "_norm"]);
            }

            // Each name is the base of both an .atlas and a .json file under Content/Spine.
            List<string> SpineAtlases = new List<string> { "shieldfull_system", "playership_player", "bee" };

            foreach (string S in SpineAtlases)
            {
                // The atlas and skeleton caches live on the shared ScreenManager, so this check
                // keeps the same key from being added twice when this game mode loads again.
                if (!ScreenManager.instance.SpineAtlases.ContainsKey(S))
                {
                    // The atlas is read with the screen manager's XNA texture loader and then used
                    // to resolve the regions named in the skeleton JSON.
                    var newAtlas = new Spine.Atlas("Content/Spine/" + S + ".atlas", (Spine.TextureLoader)ScreenManager.instance.XnaTextureLoader);
                    ScreenManager.instance.SpineAtlases.Add(S, newAtlas);
                    var json = new Spine.SkeletonJson(newAtlas);
                    var skeletonData = json.ReadSkeletonData("Content/Spine/" + S + ".json");
                    float scale = 1.0f;
                    // Cached under the key SpineFunc.LoadAnimation looks up, the atlas name
                    // doubling as the animation name; with scale 1.0 the key for "bee" is
                    // "bee|bee|1".
                    ScreenManager.instance.SpineSkeletonData.Add(SpineFunc.SkeletonDataKey(S, S, scale), skeletonData);
                }
            }

            // The level starts once the game mode's content is in, before its first update.
            StartLevel();
        }

        public override void UnloadContent()
        {
            // StartedGame is cleared before the base unload runs.
            this.StartedGame = false;

            base.UnloadContent();

            if (CryptarkGame.instance_crypt == this)
            {
                CryptarkGame.instance_crypt = null;
            }
        }
        //Generates a wave with enemies
        public static void GenerateWave(Vector2 origin)
        {
            // Gathers the enemies of one wave and appends the finished Wave to the campaign;
            // nothing is returned.
            var EnemyOptions = new List<EnemyOption>();
            var sm = ScreenManager.instance;
            var C = sm.CurrentCampaign;
            int num = 0;
            // For example, with GetTotalWaves() returning 6, waves 6 and above count as the final
            // wave.
            bool IsFinalWave = C.WaveNumber >= C.GetTotalWaves();
            bool IsTutorial = C.GiveTutorial && !C.TutorialFinished;
            bool IsArcade = C.ArcadeMode;
            var shipLevels = new List<ShipOption>();

            // A finale campaign uses only the finale option. Arcade maps wave numbers up to 5 to
            // one fixed option each, from small to mothership. Other campaigns filter the screen
            // manager's list.
            if (C.Finale)
            {
                shipLevels.Add(Classes.ShipOptions["Finale\\Finale"]);
            }
            else if (IsArcade)
            {
                // Arcade waves above 5 match no branch here, so shipLevels stays empty for them.
                if (C.WaveNumber <= 1)
                {
                    shipLevels.Add(Classes.ShipOptions["1\\Small Size"]);
                }
                else if (C.WaveNumber == 2)
                {
                    shipLevels.Add(Classes.ShipOptions["1\\Medium Size"]);
                }
                else if (C.WaveNumber == 3)
                {
                    shipLevels.Add(Classes.ShipOptions["2\\Large"]);
                }
                else if (C.WaveNumber == 4)
                {
                    shipLevels.Add(Classes.ShipOptions["3\\Huge"]);
                }
                else if (C.WaveNumber == 5)
                {
                    shipLevels.Add(Classes.ShipOptions["Mothership\\MothershipArcade"]);
                }
            }
            else
            {
                // Checks run in order and the first matching branch decides. Tutorial campaigns
                // take only "Tutorial" options, and other campaigns drop them. The final wave
                // takes only "Mothership" options, and other waves drop them. After that, the wave
                // window and the tier are checked. Tutorial and final-wave options are not checked
                // against the wave window or the tier.
                foreach (ShipOption so in sm.ShipOptions)
                {
                    if (!so.Finale)
                    {
                        if (IsTutorial)
                        {
                            if (!so.OptionName.Contains("Tutorial")) continue;
                        }
                        else if (so.OptionName.Contains("Tutorial"))
                        {
                            continue;
                        }
                        else if (IsFinalWave)
                        {
                            if (!so.OptionName.Contains("Mothership")) continue;
                        }
                        else if (so.OptionName.Contains("Mothership"))
                        {
                            continue;
                        }
                        else if ((so.MinWave != 0 && (C.WaveNumber < so.MinWave)) || (so.MaxWave != 0 && (C.WaveNumber > so.MaxWave)))
                        {
                            continue;
                        }
                        else if (C.WaveNumber >= sm.SingleplayerSettings.Tier3Start)
                        {
                            if (so.Tier != 3) continue;
                        }
                        else if (C.WaveNumber >= sm.SingleplayerSettings.Tier2Start)
                        {
                            if (so.Tier != 2) continue;
                        }
                        else if (so.Tier != 1)
                        {
                            continue;
                        }
                        shipLevels.Add(so);
                    }
                }
            }

            // The settings give the usual enemy count; the final wave, tutorials and arcade always
            // offer a single enemy.
            int NumEnemies = sm.SingleplayerSettings.StartEnemies;
            if (IsFinalWave || IsTutorial || IsArcade)
            {//No enemies for final wave as well
                NumEnemies = 1;
            }
            for (int t = 0; t < NumEnemies; t++)
            {
                EnemyOption E = new EnemyOption();
                // Seeds derive from the campaign seed, the waves already generated and the enemy
                // index: seed 1000, two earlier waves, t = 1 gives 1021, so regenerating with the
                // same state reproduces the same enemy.
                E.Seed = C.Seed + C.Waves.Count * 10 + t;
                // Ship options are handed out round-robin: with 3 options and 5 enemies the
                // indices are 0, 1, 2, 0, 1. This line needs shipLevels to hold at least one
                // option.
                E.ShipOption = shipLevels[num];
                num += 1;
                if (num >= shipLevels.Count)
                {
                    num = 0;
                }

                // The finale fixes ten tech advances and arcade uses the option's arcade count.
                // Later steps can still replace this value with the class's forced number or with
                // zero for tutorial and final waves.
                if (ScreenManager.instance.CurrentCampaign.Finale)
                {
                    E.TechAdvanceNum = 10;
                }
                else if (ScreenManager.instance.CurrentCampaign.ArcadeMode)
                {
                    E.TechAdvanceNum = E.ShipOption.TechAdvancesArcade;
                }
                else
                {
                    E.TechAdvanceNum = E.ShipOption.TechAdvances;
                }

                //Distance
                float MaxDist = 600;
                if (sm.CurrentCampaign.WaveNumber >= 5)
                {
                    MaxDist = 800;
                }
                else if (sm.CurrentCampaign.WaveNumber >= 3)
                {
                    MaxDist = 700;
                }
                // Up to 20 seeded attempts. A position is rejected if it lies within 100 of the
                // origin or within 300 of any enemy already placed in this wave. If every attempt
                // is rejected, the last one is kept anyway.
                for (int am = 0; am < 20; am++)
                {
                    E.MapPosition.X = origin.X + MiscFunc.RandomBetween(E.Seed + am, -MaxDist, MaxDist);
                    E.MapPosition.Y = origin.Y + MiscFunc.RandomBetween(E.Seed + am + 1, -350, WAVE_SPAWN_Y);
                    bool Failed = false;
                    if (Vector2.Distance(origin, E.MapPosition) < 100f)
                    {
                        Failed = true;
                    }
                    foreach (EnemyOption O in EnemyOptions)
                    {
                        //300 pixel gap between target positions - ensures that each enemy window doesn't overlap too much.
                        //short time out if can't find good position
                        float MinDist = 300f;
                        if (Vector2.Distance(O.MapPosition, E.MapPosition) < MinDist)
                        {
                            Failed = true;
                        }
                    }
                    if (!Failed)
                    {
                        break;
                    }
                }
                // Tutorial and final-wave enemies ignore the random placement and sit 500 to the
                // right of the origin.
                if (IsFinalWave || IsTutorial)
                {
                    E.MapPosition.X = origin.X + 500;
                    E.MapPosition.Y = origin.Y;
                }

                // Up to 100 seeded draws from the option's class names. Unknown names are logged
                // and skipped, and campaign-only classes are skipped in arcade. Here Failed being
                // true means the drawn class is accepted and the loop ends.
                for (int p = 0; p < 100; p++)
                {
                    string Name = MiscFunc.RandomElement(E.ShipOption.Classes, E.Seed + 12 + p);
                    if (!Classes.ShipClasses.ContainsKey(Name))
                    {
                        sm.console.AddErrorToLog("Could not find ShipClass: " + Name);
                        continue;
                    }

                    E.ShipClass = Classes.ShipClasses[Name];
                    if (E.ShipClass.CampaignModeOnly && C.ArcadeMode)
                    {
                        continue;
                    }

                    //Make sure no two of same class
                    bool Failed = true;
                    // A class the campaign has already beaten is rejected on every attempt.
                    if (C.ClassesBeaten.Contains(E.ShipClass.Name))
                    {
                        Failed = false;
                    }

                    // Repeats are limited in steps. In the first 20 draws any class already used
                    // in this wave is rejected. From draw 20 to 49 a class is rejected only if two
                    // earlier enemies already use it. From draw 50 repeats are allowed. If no draw
                    // is accepted, the last class assigned stays.
                    if (p < 50)
                    {
                        int t2 = 0;
                        foreach (EnemyOption Checker in EnemyOptions)
                        {
                            if (Checker.ShipClass.Name == E.ShipClass.Name)
                            {
                                t2++;
                            }
                        }
                        if (p < 20 && t2 > 0)
                        {
                            Failed = false;
                        }
                        else if (t2 > 1)
                        {
                            Failed = false;
                        }
                    }

                    if (Failed)
                    {
                        break;
                    }
                }

                // A nonzero forced value on the class overrides the tech advances chosen above.
                if (E.ShipClass.ForcedTechAdvanceNumber != 0)
                {
                    E.TechAdvanceNum = E.ShipClass.ForcedTechAdvanceNumber;
                }


                // When a previous enemy option exists, up to ten seeded draws try to avoid its
                // level name; if all ten match it, the last draw is kept.
                if (ScreenManager.instance.LastEnemyOption != null)
                {
                    for (int am = 0; am < 10; am++)
                    {
                        E.Levelname = MiscFunc.RandomElement<string>(E.ShipOption.LevelNames, E.Seed + am);
                        if (E.Levelname != ScreenManager.instance.LastEnemyOption.Levelname)
                        {//Don't allow same levels twice in a row
                            break;
                        }
                    }
                }
                else
                {
                    E.Levelname = MiscFunc.RandomElement<string>(E.ShipOption.LevelNames, E.Seed);
                }

                // SetupEnemy needs the seed, ship option and class set above; the integer wave
                // number is passed as its float parameter.
                SetupEnemy(E, C.WaveNumber);

                //Hardcode a few settings
                if (!ScreenManager.instance.CurrentCampaign.ArcadeMode)
                {
                    if (IsTutorial)
                    {
                        E.Money = 0;
                        E.TechAdvanceNum = 0;
                    }
                    if (IsFinalWave)
                    {
                        E.Money = 1500;
                        E.TechAdvanceNum = 0;
                    }
                }

                EnemyOptions.Add(E);
            }

            // The wave must be added to the campaign before SetupArtifacts, which finds its index
            // with IndexOf on the campaign's wave list.
            Wave Wave = new Wave(origin, EnemyOptions);
            C.Waves.Add(Wave);
            if (EnemySelect.Instance != null)
            {
                SetupArtifacts(Wave);
            }
        }

        /// <summary>
        /// Fills an enemy option from its ShipOption and ShipClass: ship image, random rotation and
        /// flips, money, included systems, goal time, up to three bonus objectives, lighting and
        /// music. E.Seed, E.ShipOption and E.ShipClass must already be set. The Wave argument is
        /// compared against the tier thresholds in the singleplayer settings.
        /// </summary>
        public static void SetupEnemy(EnemyOption E, float Wave)
        {
            E.IncludedSystems = new List<string>();
            E.Objectives = new List<AdditionalObjective>();

            LoadShipImage(E);

            if (!ScreenManager.instance.NoShipTransform)
            {
                // The random value is truncated to a whole number and multiplied by π/2, so the
                // ship turns by a whole number of quarter turns; for example 6.7 becomes 6, which
                // is 3π, the same facing as π.
                E.Rotation = (float)((int)MiscFunc.RandomBetween(E.Seed + 22, 0, 11) * (Math.PI / 2));
                // Each flip is an independent seeded draw on 0–10 that applies when it exceeds 5.
                E.FlipH = (MiscFunc.RandomBetween(E.Seed + 24, 0, 10) > 5);
                E.FlipV = (MiscFunc.RandomBetween(E.Seed + 25, 0, 10) > 5);
            }

            //Money
            double Bounty = E.ShipOption.Bounty;

            Bounty *= E.ShipClass.BountyMultiply;

            // Money is the option bounty times the class multiplier, scaled by a random factor
            // within ±MoneyRandom and truncated: bounty 1000, multiplier 1.2, MoneyRandom 0.1 and
            // a draw of 0.05 give 1200 × 1.05 = 1260.
            E.Money = (int)(Bounty * (1f + MiscFunc.RandomBetween(-E.ShipOption.MoneyRandom, E.ShipOption.MoneyRandom)));

            //Systems
            if (!E.ShipOption.Finale)
            {
                if (Wave >= SingleplayerSettings.Instance.Tier3Start)
                {
                    E.IncludedSystems.Add("core_3");
                }
                else if (Wave >= SingleplayerSettings.Instance.Tier2Start)
                {
                    E.IncludedSystems.Add("core_2");
                }
                else
                {
                    E.IncludedSystems.Add("core");
                }
            }

            var SystemList = new List<GameObjectClass>();

            // The system count is SystemAmount plus a truncated random extra up to
            // SystemAmountRandom. The class's systems are then taken in order, and the loop stops
            // early with a log message if the class lists fewer.
            int num = (E.ShipOption.SystemAmount + (int)MiscFunc.RandomBetween(0, E.ShipOption.SystemAmountRandom));

            for (int i = 0; i < num; i++)
            {
                if (i >= E.ShipClass.IncludedSystems.Count)
                {
                    ScreenManager.instance.console.AddToLog("Not enough systems defined in class!");
                    break;
                }
                string CodeName = E.ShipClass.IncludedSystems[i];
                // System classes are keyed with a "System\\" prefix; names with no class are
                // logged and left out.
                if (Classes.GameObjectClasses.ContainsKey("System\\" + CodeName))
                {
                    GameObjectClass G = Classes.GameObjectClasses["System\\" + CodeName];

                    // Only distinct systems that are not cores, shields or failsafes are recorded
                    // as candidates for keep and destroy objectives. Their base codename is
                    // stored, not the tier variant added below.
                    if (G.Type != GameObjectType.CORE && G.Type != GameObjectType.SYSTEM_SHIELD && G.Type != GameObjectType.SYSTEM_FAILSAFE && !SystemList.Contains(G))
                    {
                        SystemList.Add(G);//Recorded for destroy/keep objectives
                    }

                    //Upgrade certain systems to higher tiers
                    if (E.ShipOption.Finale || Wave >= SingleplayerSettings.Instance.Tier3Start)
                    {
                        if (Classes.GameObjectClasses.ContainsKey("System\\" + CodeName + "_3"))
                        {
                            E.IncludedSystems.Add(CodeName + "_3");
                            continue;
                        }
                    }

                    if (Wave >= SingleplayerSettings.Instance.Tier2Start)
                    {
                        if (Classes.GameObjectClasses.ContainsKey("System\\" + CodeName + "_2"))
                        {
                            E.IncludedSystems.Add(CodeName + "_2");
                            continue;
                        }
                    }
                    E.IncludedSystems.Add(CodeName);
                }
                else
                {
                    ScreenManager.instance.console.AddToLog("Can't find included system:" + CodeName);
                }
            }
            // Sorted in place with the default string comparer, so the list order does not follow
            // the order the systems were drawn.
            E.IncludedSystems.Sort();

            //Time to complete mission
            //-----------------------
            E.GoalTime = (E.IncludedSystems.Count * 50) * MiscFunc.RandomBetween(0.75f, 1.25f) * E.ShipOption.TimeMultiply;

            //Harder (static) objectives
            //--------------------------
            List<ObjectiveType> ObjectiveList = new List<ObjectiveType>();
            // Every enum value appears once and three are then added a second time, so KeepSystem,
            // DestroySystem and NoWeaponClass are each drawn twice as often as a type listed once.
            ObjectiveList.AddRange(Enum.GetValues(typeof(ObjectiveType)).Cast<ObjectiveType>());
            ObjectiveList.Add(ObjectiveType.KeepSystem);
            ObjectiveList.Add(ObjectiveType.DestroySystem);
            ObjectiveList.Add(ObjectiveType.NoWeaponClass);

            //One off random generator for Objectives
            Random random = new Random(E.Seed);

            //Only allow one of each of these types of objective
            bool allowSystemObjective = true, allowListedSystemObjective = true, allowExcludeObjective = true;
            // This flag only gates KeepNumSystems, and only DestroyAllSystems clears it.
            bool kjAllowSystemObjective = true;

            //Can't have alarm/non-alarm
            bool alarmObjective = true;

            //Can't have no weapon category of same type
            List<LoadoutCategory> NotAllowed = new List<LoadoutCategory>();

            // Bonus objectives are only rolled for non-arcade campaigns on ships that are not
            // tutorial, mothership or finale and whose class allows bonuses.
            if (!ScreenManager.instance.CurrentCampaign.ArcadeMode && !E.ShipOption.Tutorial && !E.ShipOption.Mothership && !E.ShipOption.Finale && !E.ShipClass.NoBonuses)
            {
                // Up to 20 seeded draws; the loop stops as soon as three objectives exist, so a
                // ship gets between zero and three.
                for (int t = 0; t < 20; t++)
                {
                    ObjectiveType objType = ObjectiveList[random.Next(ObjectiveList.Count)];

                    bool Failed = false;
                    // Types named with "Artifact" are never rolled here; SetupArtifacts attaches
                    // them from artifact classes.
                    if (objType.ToString().Contains("Artifact"))
                    {
                        //Artifact objectives come from an XML
                        continue;
                    }
                    else
                    {
                        // Other types may appear only once, but DestroySystem, KeepSystem and
                        // NoWeaponClass can repeat because each instance names a different system
                        // or category.
                        if (objType != ObjectiveType.DestroySystem && objType != ObjectiveType.KeepSystem && objType != ObjectiveType.NoWeaponClass)
                        {
                            //Fail if already have static ObjectiveType except named system objectives
                            foreach (AdditionalObjective C in E.Objectives)
                            {
                                if (objType == C.ObjectiveType)
                                {
                                    Failed = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!Failed)
                    {
                        AdditionalObjective NewObjective = new AdditionalObjective();
                        NewObjective.ObjectiveType = objType;
                        // Base reward is the multiplied bounty, without the money draw, times
                        // BountyObjReward. Each type may scale it, and it is truncated before the
                        // objective is added. For example, 1200 × 0.25 = 300, which a KeepSystem
                        // on a repair system triples to 900.
                        NewObjective.Money = (float)(Bounty * SingleplayerSettings.Instance.BountyObjReward);

                        // Picks a remaining recorded system and removes it so no system is named
                        // twice, then blocks DestroyAllSystems for this ship.
                        if (objType == ObjectiveType.DestroySystem && SystemList.Count > 0)
                        {
                            if (!allowListedSystemObjective) continue;
                            GameObjectClass G = MiscFunc.RandomElement<GameObjectClass>(SystemList);
                            NewObjective.System = G.Codename;
                            SystemList.Remove(G);
                            allowSystemObjective = false;
                        }
                        else if (objType == ObjectiveType.KeepSystem && SystemList.Count > 0)
                        {
                            // Picks a recorded system to be kept. Keeping an alarm is refused if a
                            // NoTrippedAlarms objective already exists, and that system stays
                            // available because the refusal happens before removal. Jammers,
                            // repair systems and drone-health systems raise the reward by ×2, ×3
                            // and ×1.2.
                            if (!allowExcludeObjective) continue;
                            GameObjectClass G = MiscFunc.RandomElement<GameObjectClass>(SystemList);
                            NewObjective.NoSystem = G.Codename;
                            if (G.Type == GameObjectType.SYSTEM_ALARM && !alarmObjective) continue;
                            SystemList.Remove(G);
                            if (G.Type == GameObjectType.SYSTEM_JAMMER)
                            {
                                NewObjective.Money *= 2;
                            }
                            if (G.Type == GameObjectType.SYSTEM_REPAIR)
                            {
                                NewObjective.Money *= 3;
                            }
                            if (G.Type == GameObjectType.SYSTEM_DRONEHEALTH)
                            {
                                NewObjective.Money *= 1.2f;
                            }
                            allowSystemObjective = false;
                        }
                        else if (objType == ObjectiveType.DestroyAllSystems)
                        {
                            // Allowed only before any system-specific objective; once taken it
                            // blocks DestroySystem, KeepSystem and KeepNumSystems, and pays ×2.5.
                            if (!allowSystemObjective) continue;
                            NewObjective.Money *= 2.5f;
                            allowListedSystemObjective = false;
                            allowExcludeObjective = false;
                            kjAllowSystemObjective = false;
                        }
                        else if (objType == ObjectiveType.MaxArmor)
                        {
                            // Even odds of an armor cap of 3 paying ×2 or a cap of 6 paying ×1.3.
                            float RN = MiscFunc.RandomBetween(0, 1);
                            if (RN < 0.5f)
                            {
                                NewObjective.MaxArmor = 3;
                                NewObjective.Money *= 2;
                            }
                            else
                            {
                                NewObjective.MaxArmor = 6;
                                NewObjective.Money *= 1.3f;
                            }
                        }
                        else if (objType == ObjectiveType.NoLoadout)
                        {
                            // Half the time the cap is 80 paying ×2, or 175 with no bonus from
                            // wave 4 on. The other half it is 125 paying ×1.5.
                            float RN = MiscFunc.RandomBetween(0, 1);
                            if (RN < 0.5f)
                            {
                                if (Wave > 3)
                                {
                                    NewObjective.LoadoutMax = 175;
                                }
                                else
                                {
                                    NewObjective.LoadoutMax = 80;
                                    NewObjective.Money *= 2;
                                }
                            }
                            else
                            {
                                NewObjective.LoadoutMax = 125;
                                NewObjective.Money *= 1.5f;
                            }
                        }
                        else if (objType == ObjectiveType.NoStations)
                        {
                            NewObjective.NoStations = true;
                        }
                        else if (objType == ObjectiveType.KillJugs)
                        {
                            // Added only when an included system equals "factory_juggernaut"
                            // exactly; otherwise the draw is discarded.
                            bool FoundSys = false;
                            foreach (string s in E.IncludedSystems)
                            {
                                if (s == "factory_juggernaut")
                                {
                                    FoundSys = true;
                                }
                            }
                            if (!FoundSys) continue;
                        }
                        else if (objType == ObjectiveType.KeepNumSystems)
                        {
                            if (!kjAllowSystemObjective) continue;
                            // Half the drawn system count, truncated: 7 gives 3. The count is num,
                            // not the length of IncludedSystems.
                            NewObjective.NumSystemsToKeep = (int)((float)num * 0.5f);

                            allowSystemObjective = false;
                        }
                        else if (objType == ObjectiveType.NoWeaponClass)
                        {
                            // Bombs, energy and shields each get about a third of the range. A
                            // category already banned on this ship discards the draw, so each
                            // category appears at most once.
                            float Rando = MiscFunc.RandomBetween(0f, 1f);
                            if (Rando < 0.33f)
                            {
                                NewObjective.NoOfCategory = LoadoutCategory.Bombs;
                            }
                            else if (Rando < 0.66f)
                            {
                                NewObjective.NoOfCategory = LoadoutCategory.Energy;
                            }
                            else
                            {
                                NewObjective.NoOfCategory = LoadoutCategory.Shields;
                            }
                            if (NotAllowed.Contains(NewObjective.NoOfCategory)) continue;
                            NotAllowed.Add(NewObjective.NoOfCategory);
                        }
                        else if (NewObjective.ObjectiveType == ObjectiveType.NoTrippedAlarms)
                        {
                            // Marks the alarm conflict so a later KeepSystem cannot name an alarm
                            // system.
                            alarmObjective = false;
                        }
                        NewObjective.Money = (int)(NewObjective.Money);
                        //Add the objective
                        E.Objectives.Add(NewObjective);
                        if (E.Objectives.Count >= 3)
                        {
                            break;
                        }
                    }
                }
            }

            //Default settings
            if (E.ShipClass.LightSchemes.Count > 0)
            {
                // Lighting and music are both picked with E.Seed, so the same seed always gives
                // the same scheme and track. The scheme is deserialized from the XML file of that
                // name under Content\Lightschemes.
                string Scheme = MiscFunc.RandomElement<String>(E.ShipClass.LightSchemes, E.Seed);
                E.Lighting = ProjectMercury.Util.DeserializeObject<ClassLighting>("Content\\Lightschemes\\" + Scheme + ".xml", null);
                E.Lighting.Name = Scheme;
            }

            if (E.ShipClass.MusicTracks.Count > 0)
            {
                E.MusicTrack = MiscFunc.RandomElement<String>(E.ShipClass.MusicTracks, E.Seed);
            }
        }

        /// <summary>
        /// Attaches at most one artifact objective per wave. The wave's enemies and all artifact
        /// classes are shuffled with seeds from the campaign seed and the wave index, then walked
        /// until one enemy accepts an artifact. Arcade, the first wave, a wave not in the campaign
        /// and, with the tutorial on, the first three waves get none.
        /// </summary>
        public static void SetupArtifacts(Wave wave)
        {
            if (ScreenManager.instance.CurrentCampaign.ArcadeMode)
            {
                return;
            }

            List<Wave> Waves = ScreenManager.instance.CurrentCampaign.Waves;
            // IndexOf gives -1 when the wave is not in the campaign list, which the check below
            // turns away along with index 0.
            int WaveNum = Waves.IndexOf(wave);

            Random R = new Random(ScreenManager.instance.CurrentCampaign.Seed + WaveNum);

            if (WaveNum < 1)
            {
                return;
            }

            if (WaveNum < 3 && ScreenManager.instance.CurrentCampaign.GiveTutorial)
            {
                return;
            }

            var P = new List<EnemyOption>(wave.Enemies);

            // Shuffling with Seed + WaveNum and Seed + WaveNum + 1 makes which enemy gets which
            // artifact repeatable for a given campaign seed and wave.
            MiscFunc.Shuffle(P, ScreenManager.instance.CurrentCampaign.Seed + WaveNum);

            var B = new List<ArtifactClass>(Classes.ArtifactClasses.Values);

            MiscFunc.Shuffle(B, ScreenManager.instance.CurrentCampaign.Seed + WaveNum + 1);

            int num = 0;

            foreach (EnemyOption E in P)
            {
                // Tutorial and finale enemies are never given artifacts.
                if (E.ShipOption.Tutorial || E.ShipOption.Finale)
                {
                    continue;
                }
                foreach (ArtifactClass D in B)
                {
                    // An artifact qualifies only if it has an objective and is not yet unlocked in
                    // the profile. Motherships also need it to list "Mothership". A non-empty
                    // class list must name the enemy's class file or name, and a level window of 0
                    // leaves that side open.
                    if (D.Objective == null) continue;
                    if (E.ShipOption.Finale) continue;
                    if (E.ShipOption.Mothership && !D.InClasses.Contains("Mothership")) continue;
                    if (ScreenManager.instance.Profile.ArtifactSave.UnlockedArtifacts.Contains(D.File)) continue;
                    if (D.InClasses.Count > 0 && !D.InClasses.Contains(E.ShipClass.File) && !D.InClasses.Contains(E.ShipClass.Name)) continue;
                    if (D.MinLevel != 0 && D.MinLevel > E.ShipOption.Level) continue;
                    if (D.MaxLevel != 0 && D.MaxLevel < E.ShipOption.Level) continue;

                    //Prevent dupes
                    if (!ScreenManager.instance.CurrentCampaign.SeenArtifacts.Contains(D.File) && !D.Special)
                    {
                        if (D.RequiredArtifacts != null && D.RequiredArtifacts.Count > 0)
                        {
                            bool Stop = false;
                            foreach (string s in D.RequiredArtifacts)
                            {
                                if (!ScreenManager.instance.Profile.ArtifactSave.UnlockedArtifacts.Contains(s))
                                {
                                    //Not unlocked the required artifacts
                                    Stop = true;
                                }
                            }
                            if (Stop) continue;
                        }

                        string n = "";
                        // Keep and destroy objectives name a system, and the enemy qualifies if
                        // any included system contains that name. For example "shield" matches
                        // "shield_2", so tier variants still count.
                        if (D.Objective.ObjectiveType == ObjectiveType.KeepSystem)
                        {
                            n = D.Objective.NoSystem;
                        }
                        else if (D.Objective.ObjectiveType == ObjectiveType.DestroySystem)
                        {
                            n = D.Objective.System;
                        }
                        if (D.Objective.ObjectiveType == ObjectiveType.KeepSystem || D.Objective.ObjectiveType == ObjectiveType.DestroySystem)
                        {
                            if (String.IsNullOrEmpty(n))
                            {
                                ScreenManager.instance.console.AddErrorToLog("Null system with " + D.Title);
                            }
                            else if (n != "")
                            {
                                bool Allow = false;
                                foreach (var U in E.IncludedSystems)
                                {
                                    if (U.Contains(n))
                                    {
                                        Allow = true;
                                        break;
                                    }
                                }
                                if (!Allow) continue;
                            }
                        }

                        // The artifact is recorded as seen before the objective is attached, so
                        // later waves skip it. The object returned by CloneObject is marked as an
                        // artifact objective and linked to its class.
                        ScreenManager.instance.CurrentCampaign.SeenArtifacts.Add(D.File);
                        var A = SerializeHelper.CloneObject<AdditionalObjective>(D.Objective);
                        A.Artifact = true;
                        A.ArtifactClass = D;
                        A.ArtifactClassName = D.File;
                        E.Objectives.Add(A);
                        E.HasArtifact = true;
                        num++;
                        break;
                    }
                }
                // After one enemy receives an artifact the outer loop ends.
                if (num > 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// A request made while the previous task is still running is dropped, not queued. Position
        /// is captured by the lambda, and the new task is stored in WaypointTask before it starts
        /// so the next call can check it.
        /// </summary>
        public void StartWaypointTask(Vector2 Position)
        {
            if (WaypointTask != null)
            {
                if (!WaypointTask.IsCompleted) return;
            }

            var task = WaypointTask = new Task(() => { SetWaypoint(Position); });
            task.Start();
        }
    }
}
