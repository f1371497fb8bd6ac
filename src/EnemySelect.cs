/*
 * Runs the campaign map screen. The player steers a cursor over the current wave of enemy ships,
 * opens a ship's sidebar and launches into that ship's level; after a level, the screen shows a
 * debrief. HandleInput sets flags and target values. Update eases each current/target pair toward
 * its target every frame and moves through the intro video, character selection, the intro ship
 * flight, the debrief, the flight to a new wave and the launch flight. StartDebrief builds the
 * debrief rows and adds campaign triggers. EndDebrief calls NextWave, which generates the next
 * wave and flies the ship to it, saving when the flight ends. PreDraw fills the interface glow
 * source, and Draw builds normals, lighting and the final screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectMercury;
using ProjectMercury.Renderers;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;
using Spine;
using System.Xml.Serialization;
using Steamworks;

namespace Medusa
{
    /// <summary>
    /// A popup screen whose map, HUD and debrief all read the shared ScreenManager.CurrentCampaign,
    /// and whose fades are driven by current/target pairs that Update eases.
    /// </summary>
    public class EnemySelect : GameScreen
    {
        /// <summary>
        /// Set by the constructor and cleared in UnloadContent only when it still points here.
        /// Update lets any other instance run just the base update, so only the newest EnemySelect
        /// animates.
        /// </summary>
        public static EnemySelect Instance;

        GraphicsDevice graphicsDevice;
        InputHelper input;
        SpriteBatch spriteBatch;
        SpriteFont itemFont;
        float itemTextScale = .7f;
        float joinTextScale = .8f;
        /// <summary>
        /// Height of one text line: the measured height of a space in itemFont, times ScreenScale
        /// and itemTextScale, computed in LoadContent.
        /// </summary>
        float itemFontHeight;
        /// <summary>
        /// Zoom captured at load. Update sets cameraSpeedMod to idealZoom / Camera.Zoom, so when
        /// zoomed out to half the ideal zoom, cursor input is doubled before the per-frame clamp.
        /// </summary>
        float idealZoom;
        Effect outlineEffect;
        Effect normalEffect;
        EffectParameter outlineColorParam;
        EffectParameter spriteSizeParam;
        /// <summary>
        /// Enemy whose sidebar is open. It is set only from the highlighted enemy of the current
        /// wave and cleared again on cancel.
        /// </summary>
        EnemyOption selectedEnemy;
        /// <summary>
        /// Enemy that was just deselected. Update keeps updating its sidebar after selectedEnemy
        /// becomes null, and it is cleared when a new enemy is selected.
        /// </summary>
        EnemyOption oldSelectedEnemy;
        /// <summary>
        /// Camera zoom from before the select zoom-in, restored when the selection is cancelled.
        /// </summary>
        float originalZoom;
        /// <summary>
        /// Blink timer for the launch prompt. It counts down from 2.5 seconds and wraps;
        /// DrawLaunchText hides the prompt while the timer is above 2.
        /// </summary>
        float launchTextT;
        /// <summary>
        /// Seconds elapsed in a flight, shared by the launch flight and the intro flight. The intro
        /// flight resets it to 0 when it ends; the launch flight holds it at launchTime.
        /// </summary>
        float currentLaunchTime;
        float currentDebriefAlpha;
        float targetDebriefAlpha;
        bool isLaunching;
        /// <summary>
        /// Latches after ScreenManager.LoadLevel is called, so the level is requested once even
        /// though isLaunching stays true.
        /// </summary>
        bool isLoadingLevel;
        /// <summary>
        /// Start point of the current ship flight. UpdatePlayerShip interpolates from here, and it
        /// is refreshed after the intro flight and after each wave flight so the next flight starts
        /// where the ship stopped.
        /// </summary>
        Vector2 originalPlayerShipPos;
        float originalPlayerShipRot;
        /// <summary>
        /// Rows built by StartDebrief, in layout order. Update animates them strictly one at a
        /// time, in this order.
        /// </summary>
        List<DebriefEntry> debriefEntries;
        /// <summary>
        /// Width is fixed in LoadContent before StartDebrief runs. StartDebrief sets the height
        /// from the accumulated row offsets, and LoadContent then centres the box using both.
        /// </summary>
        float debriefContainerWidth;
        float debriefContainerHeight;
        Vector2 debriefPos;
        Vector2 debriefTitlePos;
        /// <summary>
        /// Mission progress as a fraction. The current value moves 5% toward the target each frame;
        /// the target is WaveNumber / GetTotalWaves clamped to 1.
        /// </summary>
        float currentWaveBar;
        float targetWaveBar;
        /// <summary>
        /// True while the ship flies to the centre of a newly generated wave. It locks the map
        /// input, cursor bounds and idle triggers, and makes the draw methods also show the
        /// previous wave.
        /// </summary>
        bool isMovingWaves;
        /// <summary>
        /// Set by EndDebrief and checked when a wave flight finishes, which is when SaveGame runs.
        /// </summary>
        bool SaveNeeded;
        /// <summary>
        /// Seconds into the wave flight, clamped to waveMovementTime so the final interpolation
        /// lands exactly on t = 1.
        /// </summary>
        float waveMovementAccumulator;
        /// <summary>
        /// Becomes true once no debrief row is still animating. Until then, a confirm press
        /// completes all rows instead of closing the debrief.
        /// </summary>
        bool isDebriefAnimationDone;
        /// <summary>
        /// Latches for the money-out and campaign-complete checks in Update, so EndGameScreen is
        /// added only once per screen.
        /// </summary>
        bool gameOver;
        bool gameComplete;
        /// <summary>
        /// Point the camera and the ship orbit for the current wave. GetWaveCenter recomputes it in
        /// LoadContent and after each NextWave.
        /// </summary>
        Vector2 currentWaveCenter;
        /// <summary>
        /// DrawCoOpText picks between its two co-op labels depending on whether this is -1.
        /// </summary>
        int p2Index = -1;
        /// <summary>
        /// Multiplier on cursor input, recomputed every Update from idealZoom / Camera.Zoom.
        /// </summary>
        float cameraSpeedMod = 1;
        /// <summary>
        /// UI colours are read from ScreenManager on every access rather than cached.
        /// </summary>
        Color red => ScreenManager.UiRed;
        Color green => ScreenManager.UiGreen;
        Color blue => ScreenManager.UiBlue;
        Color purple => ScreenManager.UiPurple;

        /// <summary>
        /// Darkened to 80% of this value by the constructor.
        /// </summary>
        Color waveNumberTrackFillColor = new Color(.96f, .82f, .76f);

        float screenScale => ScreenManager.ScreenScale;
        Vector2 screenSize => ScreenManager.ScreenSize;
        /// <summary>
        /// Glow strength, eased 1/10 per frame toward the target. Selecting an enemy and the
        /// debrief set the target to 0; the tutorial forces the current value to 0 until enemies
        /// are shown.
        /// </summary>
        float currentGlowT = 1;
        float targetGlowT = 1;

        /// <summary>
        /// Length in seconds of both the launch flight and the intro flight.
        /// </summary>
        float launchTime = 3;
        /// <summary>
        /// Fade of the map HUD (labels, cursor, sidebar, money). It eases 1/20 per frame and is
        /// dimmed during the video, debrief, launch, wave flights and pause.
        /// </summary>
        float currentSelectHudAlpha = 1;
        float targetSelectHudAlpha = 1;
        /// <summary>
        /// Length in seconds of the flight to a new wave's centre.
        /// </summary>
        float waveMovementTime = 3;
        /// <summary>
        /// Speed factor for the player ship's Spine animation. Pause sets the target to 0, so the
        /// ship's animation slows and freezes while the pause menu is open.
        /// </summary>
        float currentTimeScale = 1;
        float targetTimeScale = 1;

        /// <summary>
        /// Spine skeleton for the player ship icon. Track 0 loops the idle animation, and track 1
        /// carries the engine start, move and stop animations that play on top of it.
        /// </summary>
        Spine.Skeleton playerShip;
        Spine.AnimationState playerShipAnimState;

        /// <summary>
        /// True when the cursor is over a live enemy. The sidebar drawn is the highlighted one, not
        /// necessarily selectedEnemy.
        /// </summary>
        public bool IsSidebarOpen { get { return Highlight != null && !Highlight.Abandoned && !Highlight.Destroyed; } }
        static Action gl;
        static Action gm;

        /// <summary>
        /// Offscreen target holding the player ship and the enemy sprites before lighting. It is
        /// created at viewport size in LoadContent.
        /// </summary>
        RenderTarget2D lightInput;

        /// <summary>
        /// Becomes false when the video ends, when it is skipped or when the config skips it. Many
        /// branches in Update, HandleInput and PreDraw test this first.
        /// </summary>
        bool showIntroVideo;
        /// <summary>
        /// Makes sure Play is attempted once. After that, a stopped or disposed player is treated
        /// as finished.
        /// </summary>
        bool initialIntroPlay;
        Video introVideo;
        public VideoPlayer videoPlayer;
        /// <summary>
        /// Centred rectangle of the last drawn video frame. Draw sets it, and PreDraw uses it on
        /// the next frame.
        /// </summary>
        Rectangle videoRect;
        /// <summary>
        /// Black overlay over the map, targeted to .7 while the video plays and eased 1/20 per
        /// frame.
        /// </summary>
        float targetVideoLightboxAlpha = 0;
        float currentVideoLightboxAlpha = 0;

        /// <summary>
        /// True while the intro flight moves the ship from its start point to the map origin.
        /// </summary>
        bool introShipMovement1 = false;
        /// <summary>
        /// Starts true. LoadContent clears it only when the intro video is shown, which blocks map
        /// input and idle triggers until the intro flight completes.
        /// </summary>
        bool introSeqComplete = true;

        /// <summary>
        /// Fade of the video and its border. It is set straight to 1 when the video starts and
        /// eased 1/10 per frame toward 0 after it ends.
        /// </summary>
        float currentVideoAlpha = 0;
        float targetVideoAlpha = 0;

        /// <summary>
        /// Last frame taken from the player, so the fade-out can keep drawing a picture after the
        /// player stops or is disposed.
        /// </summary>
        Texture2D lastVideoTex;

        /// <summary>
        /// Active character selection overlay, or null. In co-op, each finished overlay is replaced
        /// by the next player's through AfterUnload.
        /// </summary>
        CharacterSelect characterSelect;
        bool showCharacterSelect;
        /// <summary>
        /// Index into ActivePlayerProperties of the player currently choosing a class.
        /// </summary>
        int currentCharacterSelectIndex = 0;

        /// <summary>
        /// Tutorial fades for the money text and mission track. They start at 0 in a tutorial and
        /// rise by .01 per frame once the matching trigger fires.
        /// </summary>
        float MoneyAlpha = 1;
        float MissionTrackAlpha = 1;

        public Camera2D Camera;
        public EnemyOption Highlight;
        public bool OtherScreenHasFocus;
        /// <summary>
        /// Cursor in simulation units. Update moves it a quarter of the remaining distance to
        /// TargetCursorPos each frame; input, selection, flights and bounds change only the target.
        /// </summary>
        public Vector2 CursorPos;
        public Vector2 TargetCursorPos;

        /// <summary>
        /// Read in LoadContent, so a caller must set it before the screen loads for the debrief to
        /// be built.
        /// </summary>
        public bool ShowDebrief;
        public bool LastLevelVictory;
        public bool LastLevelLoadoutConfirmed;

        /// <summary>
        /// Ship position at construction. It stays fixed for the screen's life and sets the
        /// vertical offset of the starfield.
        /// </summary>
        Vector2 startPlayerShipPos;

        /// <summary>
        /// Looping cursor-move sound. Once stopped, it is replaced with a fresh cue from the sound
        /// bank before playing again.
        /// </summary>
        public Cue CursorCue;
        /// <summary>
        /// The last wave in the campaign list. NextWave appends through GenerateWave, so this
        /// becomes the new wave straight away. An empty list throws here.
        /// </summary>
        public Wave CurrentWave { get { return ScreenManager.CurrentCampaign.Waves[ScreenManager.CurrentCampaign.Waves.Count - 1]; } }

        /// <summary>
        /// Sets up the screen and repairs the loadouts. Optionally shows the intro video and
        /// character selection, both handled in LoadContent.
        /// </summary>
        public EnemySelect(ScreenManager ScreenManager, bool showVideo = false, bool showCharacterSelect = false)
        {
            this.ScreenManager = ScreenManager;
            showIntroVideo = showVideo;
            this.showCharacterSelect = showCharacterSelect;
            input = InputHelper.instance;
            Instance = this;
            graphicsDevice = ScreenManager.GraphicsDevice;
            TransitionOnTime = TimeSpan.FromSeconds(0.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
            IsPopup = true;
            spriteBatch = this.ScreenManager.SpriteBatch;

            // In gamepad mode the mouse is centred.
            if (input.GamepadMode)
            {
                input.CenterMouse();
            }

            if (Engine.instance != null)
            {
                Engine.instance.ConsoleText.Clear();
            }

            //fix any bad classes
            foreach (PlayerProperties loadout in ScreenManager.CurrentCampaign.ActivePlayerProperties)
            {
                // Any of the four item slots naming a class absent from Classes.GameObjectClasses
                // is reset to the none item, so later lookups by these names find an entry.
                if (!Classes.GameObjectClasses.ContainsKey(loadout.Item1))
                {
                    loadout.Item1 = "Items\\none_item";
                }
                if (!Classes.GameObjectClasses.ContainsKey(loadout.Item2))
                {
                    loadout.Item2 = "Items\\none_item";
                }
                if (!Classes.GameObjectClasses.ContainsKey(loadout.Item3))
                {
                    loadout.Item3 = "Items\\none_item";
                }
                if (!Classes.GameObjectClasses.ContainsKey(loadout.Item4))
                {
                    loadout.Item4 = "Items\\none_item";
                }
            }

            // The field initializer runs per instance, so each new screen darkens the fill once to
            // 80%.
            waveNumberTrackFillColor *= .8f;

            // The tutorial hides the money and mission track until its triggers fade them in
            // during Update.
            if (ScreenManager.CurrentCampaign.GiveTutorial)
            {
                MissionTrackAlpha = 0;
                MoneyAlpha = 0;
            }

            CursorCue = ScreenManager.SoundBank.GetCue("UI_ST_Menu_Cursor");

            // Captured before LoadContent can move the ship off-screen for the intro, so the
            // starfield offset uses the saved map position.
            startPlayerShipPos = ScreenManager.CurrentCampaign.PlayerShipMapPosition;
        }

        /// <summary>
        /// Only targets change here. Update eases time scale, HUD alpha and glow toward 0 over
        /// later frames, so pausing is a fade, not a cut.
        /// </summary>
        public void Pause()
        {
            Console.WriteLine("pausing with values: " + targetSelectHudAlpha + ", " + targetGlowT);
            targetTimeScale = 0;
            targetSelectHudAlpha = 0;
            targetGlowT = 0;
        }

        /// <summary>
        /// The caller passes the targets it saved before Pause. StartMenu does this, so the HUD
        /// returns to whatever fade it had, such as 0 during a wave flight.
        /// </summary>
        public void Unpause(float targetSelectHudAlpha, float targetGlowT)
        {
            Console.WriteLine("unpausing with values: " + targetSelectHudAlpha + ", " + targetGlowT);
            targetTimeScale = 1;
            this.targetSelectHudAlpha = targetSelectHudAlpha;
            this.targetGlowT = targetGlowT;
        }

        public override void UnloadContent()
        {
            // Stops the cursor loop immediately so it does not outlive the screen.
            if (CursorCue.IsPlaying && !CursorCue.IsStopping) { CursorCue.Stop(AudioStopOptions.Immediate); }

            // Guarded so a newer screen that has already replaced Instance keeps it.
            if (Instance == this) { Instance = null; }

            base.UnloadContent();
        }

        /// <summary>
        /// Builds the camera, fonts, star background, ship skeleton and effects. Then chooses the
        /// opening mode: the intro video, else a debrief when ShowDebrief was set, plus an optional
        /// character selection.
        /// </summary>
        public override void LoadContent()
        {
            ContentManager Content = ScreenManager.Content;

            // Zoom starts at the screen scale and may range from .35 to 1.75.
            Camera = new Camera2D(ScreenManager.GraphicsDevice, (ScreenManager.ScreenSize));
            Camera.Zoom = ScreenManager.ScreenScale;
            Camera.TargetZoom = Camera.Zoom;
            Camera.MinZoom = .35f;
            Camera.MaxZoom = 1.75f;
            idealZoom = ScreenManager.ScreenScale;

            // The saved ship position is in display units. The cursor and camera work in
            // simulation units, and the camera is snapped there so it does not pan in from the
            // origin.
            CursorPos = ConvertUnits.ToSimUnits(ScreenManager.CurrentCampaign.PlayerShipMapPosition);
            TargetCursorPos = CursorPos;
            Camera._currentPosition = CursorPos;

            itemFont = ScreenManager.Fonts.VCR_28;
            itemFontHeight = itemFont.MeasureString(" ").Y * ScreenManager.ScreenScale * itemTextScale;

            // The campaign's second star layer is cached on ScreenManager. A cached texture with a
            // different name is disposed and reloaded; one with the same name is reused.
            if (!string.IsNullOrEmpty(Medusa.ScreenManager.instance.CurrentCampaign.StarBackground))
            {
                if (Medusa.ScreenManager.instance.StarBackground2 != null && Medusa.ScreenManager.instance.StarBackground2Name != Medusa.ScreenManager.instance.CurrentCampaign.StarBackground)
                {
                    Medusa.ScreenManager.instance.StarBackground2.Dispose();
                    Medusa.ScreenManager.instance.StarBackground2 = null;
                }

                if (Medusa.ScreenManager.instance.StarBackground2 == null)
                {
                    Medusa.ScreenManager.instance.StarBackground2 = ScreenManager.Content.Load<Texture2D>("Brushes\\" + Medusa.ScreenManager.instance.CurrentCampaign.StarBackground);
                    Medusa.ScreenManager.instance.StarBackground2Name = Medusa.ScreenManager.instance.CurrentCampaign.StarBackground;
                }
            }

            //load the spine skeleton and animations for the player ship icon
            Spine.Atlas atlas_playership = new Spine.Atlas("Content/Spine/playership_icon.atlas", new XnaTextureLoader(graphicsDevice));
            SkeletonJson json_playership = new SkeletonJson(atlas_playership);
            playerShip = new Spine.Skeleton(json_playership.ReadSkeletonData("Content/Spine/playership_icon.json"));
            AnimationStateData stateData_playership = new AnimationStateData(playerShip.Data);
            // Half-second crossfade between animations on the same track.
            stateData_playership.DefaultMix = .5f;
            playerShipAnimState = new Spine.AnimationState(stateData_playership);

            // Idle loops on track 0, leaving track 1 free for the engine animations layered over
            // it.
            playerShipAnimState.SetAnimation(0, "idle", true);

            outlineEffect = ScreenManager.Content.Load<Effect>("SpriteOutline");
            // Outline width scales with the screen, e.g. 20 pixels at scale 1 and 30 at 1.5.
            outlineEffect.Parameters["OutlineSize"].SetValue(20 * ScreenManager.ScreenScale);
            outlineColorParam = outlineEffect.Parameters["OutlineColor"];
            spriteSizeParam = outlineEffect.Parameters["SpriteSize"];

            normalEffect = ScreenManager.Content.Load<Effect>("SpriteBatchNormalRotation");

            lightInput = new RenderTarget2D(graphicsDevice, graphicsDevice.Viewport.Width, graphicsDevice.Viewport.Height);

            // Starts the progress bar at its real value, e.g. wave 3 of 10 gives .3, so it does
            // not sweep up from 0 on load.
            currentWaveBar = (float)ScreenManager.CurrentCampaign.WaveNumber / (float)Medusa.ScreenManager.instance.CurrentCampaign.GetTotalWaves();
            currentWaveCenter = GetWaveCenter(CurrentWave.Enemies);

            if (Medusa.ScreenManager.instance.GameConfig.SkipVideo)
            {
                showIntroVideo = false;
            }

            if (showIntroVideo)
            {
                videoPlayer = new VideoPlayer();
                videoPlayer.Volume = Medusa.ScreenManager.instance.GameConfig.EffectsVolume / 100f;
                introVideo = Content.Load<Video>("Videos\\intro_wmv");
                currentSelectHudAlpha = 0;
                // Parks the ship 200 units beyond the left screen edge. The intro flight later
                // carries it to the map origin.
                ScreenManager.CurrentCampaign.PlayerShipMapPosition = new Vector2(-ScreenManager.ScreenCenter.X - 200, 0);
                currentVideoAlpha = 1;
                targetVideoAlpha = 1;
                // Map input and idle triggers wait for the intro flight to finish.
                introSeqComplete = false;
            }
            else if (ShowDebrief)
            {
                debriefContainerWidth = 520 * ScreenManager.ScreenScale;
                currentSelectHudAlpha = 0;
                targetSelectHudAlpha = 0;
                targetDebriefAlpha = 1;
                targetGlowT = 0;
                currentGlowT = 0;
                StartDebrief();
                debriefPos = ScreenManager.ScreenCenter - new Vector2(debriefContainerWidth, debriefContainerHeight) * .5f;
                // The title is centred horizontally, one margin above the box.
                debriefTitlePos = new Vector2(ScreenManager.ScreenCenter.X, debriefPos.Y - ScreenManager.UiMargin * screenScale);
            }

            if (showCharacterSelect)
            {
                // With no players, a default class is assigned and stored so the overlay has a
                // loadout to edit.
                if (ScreenManager.CurrentCampaign.ActivePlayerProperties.Count == 0)
                {
                    PlayerProperties playerProp = new PlayerProperties();
                    Medusa.ScreenManager.instance.SelectPlayerClass(Classes.CharacterClasses["Players\\Gunhead"], playerProp, null);
                    ScreenManager.CurrentCampaign.SetLoadout(playerProp);
                    ScreenManager.CurrentCampaign.ActivePlayerProperties.Clear();
                    ScreenManager.CurrentCampaign.ActivePlayerProperties.Add(playerProp);
                }

                // The back button appears only when there are at least two players to move
                // between.
                bool showBackButton = (ScreenManager.CurrentCampaign.ActivePlayerProperties.Count > 1);
                characterSelect = new CharacterSelect(ScreenManager.CurrentCampaign.ActivePlayerProperties[currentCharacterSelectIndex], showBackButton);
                // In co-op, each overlay's AfterUnload opens the next player's overlay and the
                // last one starts the intro flight. A single player starts it directly from
                // OnFinished.
                if (ScreenManager.CurrentCampaign.Coop)
                {
                    characterSelect.AfterUnload = ShowNextCharacterSelect;
                    characterSelect.OnFinished = delegate { };
                }
                else
                {
                    characterSelect.OnFinished = StartShipIntro;
                }
                // Without the intro video nothing else would show the selection.
                characterSelect.Visible = !showIntroVideo;
            }

            // Captured after the possible intro reposition, so the intro flight starts from the
            // parked position.
            originalPlayerShipPos = ScreenManager.CurrentCampaign.PlayerShipMapPosition;
            originalPlayerShipRot = ScreenManager.CurrentCampaign.PlayerShipMapRotation;

            // Ship images for every wave, past ones included, are loaded because during flights
            // and debriefs the draw methods also show the previous wave.
            foreach (Wave wave in ScreenManager.CurrentCampaign.Waves)
            {
                foreach (EnemyOption enemy in wave.Enemies)
                {
                    CryptarkGame.LoadShipImage(enemy);
                }
            }
        }

        /// <summary>
        /// Moves to the next player's overlay, or starts the intro flight after the last player.
        /// For example, with two players, index 0 finishes, index 1 is shown, and then the intro
        /// flight begins.
        /// </summary>
        void ShowNextCharacterSelect()
        {
            currentCharacterSelectIndex++;

            if (currentCharacterSelectIndex < ScreenManager.CurrentCampaign.ActivePlayerProperties.Count)
            {
                characterSelect = new CharacterSelect(ScreenManager.CurrentCampaign.ActivePlayerProperties[currentCharacterSelectIndex], true);
                characterSelect.AfterUnload = ShowNextCharacterSelect;
                characterSelect.OnFinished = delegate { };
                characterSelect.Visible = true;
            }
            else
            {
                StartShipIntro();
            }
        }

        /// <summary>
        /// Builds the debrief rows for ScreenManager.LastEnemyOption, stacking each row below the
        /// last through yOffset. Rows cover rewards, time bonus, tech, objectives, costs, revenue,
        /// rebate and artifacts. It also unlocks artifacts, updates the best score and the Steam
        /// leaderboard, and adds one dialogue trigger. It returns before any of this when no enemy
        /// is recorded.
        /// </summary>
        void StartDebrief()
        {
            EnemyOption enemy = ScreenManager.LastEnemyOption;
            if (enemy == null)
            {
                return;
            }
            Campaign camp = ScreenManager.CurrentCampaign;
            float scale = ScreenManager.ScreenScale;
            float margin = ScreenManager.UiMargin * scale;

            float yOffset = margin;

            int totalMoney = 0;
            int totalCost = 0;
            int totalRevenue = 0;

            debriefEntries = new List<DebriefEntry>();

            DebriefEntry entry;
            // The base reward shows only for a non-tutorial victory.
            if (!enemy.ShipOption.Tutorial && LastLevelVictory)
            {
                entry = new DebriefMoneyEntry(debriefContainerWidth, green, yOffset, "奖励：", enemy.Money);
                totalMoney += enemy.Money;
                debriefEntries.Add(entry);
                yOffset += entry.Height + entry.Spacing;
            }

            // The time bonus scales the base reward by the unused share of the goal time. For
            // example, with a goal of 600 s, a confirm at 450 s and Money 200, timerVal is .25,
            // the row pays 50 and shows 25%, and 150 s is formatted as the time left.
            if (!enemy.ShipOption.Tutorial && LastLevelVictory && Engine.instance.LoadoutConfirmedTime < Medusa.ScreenManager.instance.LastEnemyOption.GoalTime)
            {
                double timerVal = 1 - (Engine.instance.LoadoutConfirmedTime / Medusa.ScreenManager.instance.LastEnemyOption.GoalTime);
                double timeLeft = Medusa.ScreenManager.instance.LastEnemyOption.GoalTime - Engine.instance.LoadoutConfirmedTime;
                string s = Medusa.ScreenManager.instance.ConvertTimeToMinutesSeconds(4, Math.Abs(timeLeft), 2);
                int adjustedBasePrice = (int)(timerVal * enemy.Money);
                int perc = (int)(timerVal * 100.0);
                entry = new DebriefMoneyEntry(debriefContainerWidth, green, yOffset, s + " UNDER TIME (" + perc + "%):", adjustedBasePrice);

                totalMoney += adjustedBasePrice;

                debriefEntries.Add(entry);
                yOffset += entry.Height + entry.Spacing;
            }

            // Tech advances get a heading, the tech row and a divider. No spacing follows the tech
            // row, so the divider sits directly under it.
            if (camp.NewTechAdvances.Count > 0)
            {
                entry = new DebriefEntry(DebriefEntryType.Text, debriefContainerWidth, green, yOffset, "科技进步：");
                debriefEntries.Add(entry);
                yOffset += entry.Height + entry.Spacing;

                entry = new DebriefTechEntry(debriefContainerWidth, green, yOffset, camp.NewTechAdvances);
                debriefEntries.Add(entry);
                yOffset += entry.Height;

                entry = new DebriefDividerEntry(debriefContainerWidth, Color.White, yOffset);
                debriefEntries.Add(entry);
                yOffset += entry.Height + entry.Spacing;
            }

            // Artifact objectives are skipped here. They have their own rows later and do not
            // affect allComplete.
            bool allComplete = true;
            if (!enemy.ShipOption.Tutorial && LastLevelVictory && enemy.Objectives.Count > 0)
            {
                entry = new DebriefEntry(DebriefEntryType.Text, debriefContainerWidth, green, yOffset, "加值：");
                debriefEntries.Add(entry);
                yOffset += entry.Height + entry.Spacing;

                foreach (AdditionalObjective ao in enemy.Objectives)
                {
                    if (!ao.Artifact)
                    {
                        if (!ao.Complete)
                        {
                            allComplete = false;
                        }
                        // Inside this block LastLevelVictory already holds, so each row's colour
                        // and amount follow ao.Complete alone. An incomplete objective shows in
                        // red for 0.
                        if (LastLevelVictory && ao.Complete)
                        {
                            entry = new DebriefMoneyEntry(debriefContainerWidth, green, yOffset, "+ " + ao.ShortDescription(), (int)ao.Money);
                            totalMoney += (int)ao.Money;
                        }
                        else
                        {
                            entry = new DebriefMoneyEntry(debriefContainerWidth, red, yOffset, "+ " + ao.ShortDescription(), 0);
                            // An objective missed on a mothership is flagged CanBeComplete.
                            if (enemy.ShipOption.Mothership)
                            {
                                ao.CanBeComplete = true;
                            }
                        }
                        debriefEntries.Add(entry);
                        yOffset += entry.Height + entry.Spacing;
                    }
                }

                // The all-objectives bonus is a share of the ship's bounty and excludes
                // motherships. For example, a bounty of 400 with a BountyObjReward of .25 pays
                // 100.
                if (allComplete && enemy.Objectives.Count > 0 && !enemy.ShipOption.Mothership)
                {
                    int bountyObjReward = (int)((float)enemy.ShipOption.Bounty * SingleplayerSettings.Instance.BountyObjReward);
                    entry = new DebriefMoneyEntry(debriefContainerWidth, green, yOffset, "+ All Objectives Bonus", bountyObjReward);
                    debriefEntries.Add(entry);

                    totalMoney += bountyObjReward;
                    yOffset += entry.Height + entry.Spacing;
                }
            }

            // Fixed gap between the income rows and the cost section.
            yOffset += 15 * scale;

            // Snapshot of earnings before costs. The revenue row displays this figure.
            int totalWithoutCosts = totalMoney;

            // A non-tutorial loss costs 100 for pilot recovery.
            if (!LastLevelVictory && !enemy.ShipOption.Tutorial)
            {
                //pilot recovery cost
                totalCost += 100;
                entry = new DebriefMoneyEntry(debriefContainerWidth, red, yOffset, "Pilot Recovery", -100);
                debriefEntries.Add(entry);
                yOffset += entry.Height + entry.Spacing;
            }
            if (!enemy.ShipOption.Tutorial)
            {
                entry = new DebriefDividerEntry(debriefContainerWidth, Color.White, yOffset);
                debriefEntries.Add(entry);

                yOffset += entry.Height + entry.Spacing;

                // Net revenue only decides the colour of the revenue row: green above 0, red at 0
                // or below. The amount shown is still totalWithoutCosts.
                totalRevenue = totalMoney - totalCost;

                entry = new DebriefMoneyEntry(debriefContainerWidth, totalRevenue > 0 ? green : red, yOffset, "收入", totalWithoutCosts, false, 0f, false, true);
                entry.RightTextScale = 1.2f;
                debriefEntries.Add(entry);
                yOffset += entry.Height + entry.Spacing;

                // The best score tracks the campaign's running TotalRevenue, not this level's
                // revenue.
                if (ScreenManager.CurrentCampaign.TotalRevenue > ScreenManager.GameConfig.BestScore)
                {
                    ScreenManager.GameConfig.BestScore = ScreenManager.CurrentCampaign.TotalRevenue;
                }

                Steamworks.Steam.Leaderboards.UpdateScore(SingleplayerSettings.Instance.LeaderboardRevenue, camp.TotalRevenue, false);
            }

            // The rebate is subtracted from totalCost after totalRevenue has been computed, so it
            // changes neither the revenue row nor its colour.
            if (!enemy.ShipOption.Tutorial && LastLevelLoadoutConfirmed)
            {
                entry = new DebriefDividerEntry(debriefContainerWidth, Color.White, yOffset);
                debriefEntries.Add(entry);

                yOffset += entry.Height + entry.Spacing;
                if (LastLevelVictory)
                {
                    int rebate = (int)camp.GetResellLoadPrice(Engine.instance.Player);
                    totalCost -= rebate;
                    entry = new DebriefMoneyEntry(debriefContainerWidth, green, yOffset, "Equipment Rebate", rebate);
                    debriefEntries.Add(entry);
                    yOffset += entry.Height + entry.Spacing;
                }
            }

            // Each completed artifact objective gets a heading and a row with the artifact's
            // title.
            if (LastLevelVictory)
            {
                foreach (AdditionalObjective ao in enemy.Objectives)
                {
                    if (ao.Artifact && ao.Complete)
                    {
                        entry = new DebriefEntry(DebriefEntryType.Text, debriefContainerWidth, green, yOffset, "New Artifact:");
                        debriefEntries.Add(entry);
                        yOffset += entry.Height + entry.Spacing;

                        entry = new DebriefEntry(DebriefEntryType.Text, debriefContainerWidth, green, yOffset, ao.ArtifactClass.Title);
                        debriefEntries.Add(entry);
                        yOffset += entry.Height + entry.Spacing;
                    }
                }
            }

            // Completed artifacts are unlocked. When none was earned on a normal victory, one
            // dialogue trigger is chosen from the outcome.
            if (LastLevelVictory)
            {
                bool hadArtifact = false;
                foreach (AdditionalObjective ao in enemy.Objectives)
                {
                    if (ao.Artifact && ao.Complete)
                    {
                        ScreenManager.UnlockArtifact(ao.ArtifactClassName, false);
                        hadArtifact = true;
                    }
                }
                if (!hadArtifact && !enemy.ShipOption.Tutorial && !enemy.ShipOption.Mothership)
                {
                    List<string> triggerList = new List<string>();

                    // Negative net revenue makes both low-payout lines candidates.
                    if (totalRevenue < 0)
                    {
                        triggerList.Add("success_lowpayout");
                        triggerList.Add("success_equipmentcosts");
                    }

                    // These track whether every non-artifact objective was completed, whether none
                    // was, and how many there were. With no objectives, neither the all-bonus nor
                    // the no-bonus line is added.
                    bool allObj = true;
                    bool nobonus = true;
                    int objCount = 0;
                    foreach (AdditionalObjective ao in enemy.Objectives)
                    {
                        if (!ao.Artifact)
                        {
                            objCount++;
                            if (ao.Complete)
                            {
                                nobonus = false;
                                if (ao.ObjectiveType == ObjectiveType.KeepSystem)
                                {
                                    triggerList.Add("success_keepsystem");
                                }
                                if (ao.ObjectiveType == ObjectiveType.DestroySystem)
                                {
                                    triggerList.Add("success_destroysystem");
                                }
                                if (ao.ObjectiveType == ObjectiveType.BarMaxLoadout)
                                {
                                    triggerList.Add("success_maxloadout");
                                }
                                if (ao.ObjectiveType == ObjectiveType.MaxArmor)
                                {
                                    triggerList.Add("success_maxhull");
                                }
                                if (ao.ObjectiveType == ObjectiveType.NoStations)
                                {
                                    triggerList.Add("success_supplypods");
                                }
                                if (ao.ObjectiveType == ObjectiveType.DestroyAllSystems)
                                {
                                    triggerList.Add("success_over300k");
                                }
                            }
                            else
                            {
                                allObj = false;
                            }
                        }
                    }

                    if (objCount > 0)
                    {
                        if (allObj)
                        {
                            triggerList.Add("success_allbonus");
                        }
                    }
                    if (objCount > 0)
                    {
                        if (nobonus)
                        {
                            triggerList.Add("success_nobonus");
                        }
                    }

                    // A negative difference means the goal time was exceeded. For example, a goal
                    // of 600 s and a confirm at 700 s gives -100, which is below -50 and adds the
                    // max-time line. More than 100 s to spare adds the time-bonus line.
                    double timeDif = Medusa.ScreenManager.instance.LastEnemyOption.GoalTime - Engine.instance.LoadoutConfirmedTime;
                    if (timeDif < -50)
                    {
                        triggerList.Add("success_maxtime");
                    }
                    if (timeDif > 100)
                    {
                        triggerList.Add("success_timebonus");
                    }
                    // Guarantees at least one candidate.
                    if (triggerList.Count == 0)
                    {
                        triggerList.Add("success_minor");
                    }

                    // After shuffling, the first candidate not yet triggered is added and the loop
                    // stops. At most one trigger fires per debrief, and nothing fires if every
                    // candidate has already been used.
                    MiscFunc.Shuffle(triggerList);
                    foreach (string s in triggerList)
                    {
                        if (!ScreenManager.CurrentCampaign.IsTriggered(s))
                        {
                            Medusa.ScreenManager.instance.CurrentCampaign.AddTrigger(s);
                            break;
                        }
                    }
                }
            }
            else
            {
                // A loss adds one failure trigger: a specific one for motherships, a general one
                // otherwise.
                if (enemy.ShipOption.Mothership)
                {
                    Medusa.ScreenManager.instance.CurrentCampaign.AddTrigger("mothership_failed");
                }
                else
                {
                    Medusa.ScreenManager.instance.CurrentCampaign.AddTrigger("minor_failure");
                }
            }

            // The final offset plus a bottom margin becomes the box height that LoadContent
            // centres.
            debriefContainerHeight = yOffset + margin;
        }

        /// <summary>
        /// Jumps every row to its finished state so the next confirm press closes the debrief.
        /// </summary>
        void StopDebriefAnimation()
        {
            foreach (DebriefEntry entry in debriefEntries)
            {
                entry.ForceComplete();
            }
            isDebriefAnimationDone = true;
        }

        /// <summary>
        /// Closes the debrief, fades it out and flags a save. It moves on to the next wave only
        /// while money is above 0. At 0 or below, Update's money check adds the end-game screen
        /// instead.
        /// </summary>
        void EndDebrief()
        {
            ShowDebrief = false;
            SaveNeeded = true;
            targetDebriefAlpha = 0;
            ScreenManager.PlayUISound("UI_ST_Menu_CloseDebrief");
            // Stamps the campaign with the current time as a file-time value.
            ScreenManager.CurrentCampaign.Date = System.DateTime.UtcNow.ToFileTimeUtc();
            if (ScreenManager.CurrentCampaign.Money > 0)
            {
                NextWave(LastLevelVictory);
            }
        }

        /// <summary>
        /// Generates the next wave and starts the ship's flight toward it, advancing the wave
        /// counter only when advance is true. A loss regenerates the wave at the same number. When
        /// no waves remain, it only restores the HUD.
        /// </summary>
        public void NextWave(bool advance)
        {
            Campaign camp = ScreenManager.CurrentCampaign;
            if (camp.WaveNumber < Medusa.ScreenManager.instance.CurrentCampaign.GetTotalWaves())
            {
                // The new wave's position is offset by the campaign record. For example, 3
                // victories and 2 failures give (6000, -3000): right by 2000 per victory, up by
                // 1500 per failure.
                Vector2 bonusMoveAmount = new Vector2(camp.WaveVictories.Count * 2000f, -camp.WaveFailures.Count * 2000f * .75f);

                if (advance)
                {
                    camp.WaveNumber++;

                    // Logs the game time and the new wave number for the stats graph.
                    camp.WaveGraphData.Add(new GraphData((float)camp.TotalGameTime, (float)camp.WaveNumber));

                    if (ScreenManager.LastEnemyOption != null && !ScreenManager.LastEnemyOption.ShipOption.Tutorial)
                    {
                        camp.ClassesBeaten.Add(ScreenManager.LastEnemyOption.ShipClass.Name);
                    }

                    AnalyticsManager.Instance.AddEvent("Ingame", "AdvanceWave", "Wave: " + camp.WaveNumber + ", Money: " + camp.Money + ", Total Revenue: " + camp.TotalRevenue);
                }

                // GenerateWave appends to the wave list, so CurrentWave and the centre computed
                // next refer to the new wave.
                CryptarkGame.GenerateWave(bonusMoveAmount);
                currentWaveCenter = GetWaveCenter(CurrentWave.Enemies);
                // Hides the HUD for the flight. Update restores it, with glow, when the flight
                // ends.
                isMovingWaves = true;
                currentSelectHudAlpha = 0;
                targetSelectHudAlpha = 0;

                // The engine start plays once on track 1, then the move animation loops after it.
                playerShipAnimState.SetAnimation(1, "enginestart_track", false);
                playerShipAnimState.AddAnimation(1, "move_track", true, 0);
            }
            else
            {
                targetSelectHudAlpha = 1;
            }
        }

        void GameOverExit(ScreenManager ScreenManager)
        {
            ExitScreen();
        }

        /// <summary>
        /// A single ship gives a point 500 units to its left, so the orbit point is not the ship
        /// itself. Otherwise it is the average position: ships at (0,0) and (200,100) give
        /// (100,50). An empty list divides 0 by 0 and gives NaN components.
        /// </summary>
        Vector2 GetWaveCenter(List<EnemyOption> wave)
        {
            if (wave.Count == 1)
            {
                return wave[0].MapPosition - new Vector2(500, 0);
            }

            Vector2 ret = Vector2.Zero;
            foreach (EnemyOption enemyOption in wave)
            {
                ret += enemyOption.MapPosition;
            }

            return ret /= wave.Count;
        }

        /// <summary>
        /// Opens the pause menu over the map. The HUD targets are saved before Pause zeroes them,
        /// and the menu's OnExit passes them back to Unpause.
        /// </summary>
        public void StartMenu()
        {
            MenuScreen menu = new MenuScreen();
            float spacing = 0.75f;
            TexturePackingRuntime.TextureBounds cell = ScreenManager.MainMenuButtonBox;
            Color colorSelected = Color.White;
            Color colorDeselected = new Color(.4f, .4f, .4f);

            float originalTargetSelectHudAlpha = targetSelectHudAlpha;
            float originalTargetGlowT = targetGlowT;

            GameScreen caller = this;
            menu.MenuCaller = this;
            menu.IsPopup = true;
            menu.Scanlines = true;
            menu.AddMenuItem(new MenuEntry { Text = "继续", TextScale = spacing, BackgroundTexture = cell, SelectedColor = colorSelected, DeselectedColor = colorDeselected, Type = EntryType.BackItem });
            menu.AddMenuItem(new MenuEntry { Text = "查看统计", TextScale = spacing, BackgroundTexture = cell, SelectedColor = colorSelected, DeselectedColor = colorDeselected, Type = EntryType.ViewStatsScreen });
            menu.AddMenuItem(new MenuEntry { Text = "神器", TextScale = spacing, BackgroundTexture = cell, SelectedColor = colorSelected, DeselectedColor = colorDeselected, Type = EntryType.ViewArtifacts });
            // The options submenu hides this menu while open and unhides it on exit, so only one
            // menu shows at a time.
            menu.AddMenuItem(new MenuEntry { Text = "选项", TextScale = spacing, BackgroundTexture = cell, SelectedColor = colorSelected, DeselectedColor = colorDeselected, Type = EntryType.Screen, CreateSubmenu = MenuScreen.CreateIngameOptionsMenu, CreateSubmenuCallback = delegate(MenuScreen screen)
            {
                screen.IsPopup = true;
                screen.MenuCaller = caller;
                menu.Hidden = true;
                screen.OnExit = delegate
                {
                    menu.Hidden = false;
                };
            }});
            menu.AddMenuItem(new MenuEntry { Text = "重新开始战役", TextScale = spacing, BackgroundTexture = cell, SelectedColor = colorSelected, DeselectedColor = colorDeselected, Type = EntryType.RestartCampaign });
            menu.AddMenuItem(new MenuEntry { Text = "保存并退出", TextScale = spacing, BackgroundTexture = cell, SelectedColor = colorSelected, DeselectedColor = colorDeselected, Type = EntryType.ExitCampaign});

            menu.CalculatePosition(false);
            menu.OnExit = delegate
            {
                Unpause(originalTargetSelectHudAlpha, originalTargetGlowT);
            };
            // Pause runs before the menu is added, so the fade-out starts on the same frame.
            Pause();

            ScreenManager.AddScreen(menu);
        }

        /// <summary>
        /// Handles input by mode, in priority order: the intro video, the debrief, then the map
        /// (pause menu, cursor, select, cancel, launch). The character overlay gets input whatever
        /// the mode.
        /// </summary>
        public override void HandleInput(InputHelper input, GameTime gameTime)
        {
            // No cursor sound plays while a ship is selected or launching.
            if (isLaunching || selectedEnemy != null)
            {
                if (CursorCue.IsPlaying && !CursorCue.IsStopping) { CursorCue.Stop(AudioStopOptions.Immediate); }
            }

            // Stored for DrawCursor and DrawLaunchText, which read the gamepad mode.
            this.input = input;

            // Stopping and disposing the player is enough to skip the video. Update then sees a
            // disposed player and moves on. In the tutorial only cancel skips.
            if (showIntroVideo)
            {
                if (ScreenManager.CurrentCampaign.GiveTutorial)
                {
                    if (input.IsMenuCancel())
                    {
                        videoPlayer.Stop();
                        videoPlayer.Dispose();
                    }
                }
                else if (input.IsMenuCancel() || input.IsMenuSelect() || input.IsMenuStart())
                {
                    videoPlayer.Stop();
                    videoPlayer.Dispose();
                }
            }
            else if (ShowDebrief)
            {
                // Tutorial debriefs close on the first frame without waiting for a press.
                if (ScreenManager.LastEnemyOption.ShipOption.Tutorial)
                {
                    EndDebrief();
                }
                else if (input.IsMenuCancel() || input.IsMenuSelect() || input.IsMenuStart())
                {
                    // The first press completes the row animation and a second press closes the
                    // debrief. While a cutscene dialogue is first in the queue, the press does
                    // nothing.
                    if (isDebriefAnimationDone)
                    {
                        EndDebrief();
                    }
                    else if (!(Medusa.ScreenManager.instance.DialogEvents.Count > 0 && Medusa.ScreenManager.instance.DialogEvents[0].CutScene))
                    {
                        StopDebriefAnimation();
                    }
                }
            }
            else if (introSeqComplete)
            {
                if (selectedEnemy == null)
                {
                    // Cancel or start opens the pause menu, except during a wave flight. Clearing
                    // gamepad cursor control and returning keeps the press from reaching the steps
                    // below.
                    bool isCancel = (input.IsMenuCancel() || input.IsMenuStart());
                    if (isCancel)
                    {
                        if (!isMovingWaves)
                        {
                            StartMenu();
                            input.GamepadCursorControl = GamePadCursorControl.None;
                            return;
                        }
                    }
                }

                // Until the tutorial allows input, nothing below runs, including cursor motion and
                // selection.
                if (ScreenManager.CurrentCampaign.GiveTutorial)
                {
                    if (!ScreenManager.CurrentCampaign.IsTriggered("AllowInput"))
                    {
                        return;
                    }
                }


                if (selectedEnemy == null)
                {
                    Vector2 move = Vector2.Zero;
                    if (input.GamepadMode)
                    {
                        // Stick Y is negated because stick up is positive while map up is
                        // negative.
                        move = new Vector2(input.GamePadState.ThumbSticks.Left.X, -input.GamePadState.ThumbSticks.Left.Y) * .9f * cameraSpeedMod;
                    }

                    Dictionary<string, Keybind> keys = Medusa.ScreenManager.instance.KeysBinds;
                    // Each direction checks its bound key and the matching arrow key. Both add the
                    // same .3 step, scaled by cameraSpeedMod.
                    if (PlayerFunc.IsDown(input, keys["左"]) || input.KeyboardState.IsKeyDown(Keys.Left))
                    {
                        move.X -= .3f * cameraSpeedMod;
                    }
                    if (PlayerFunc.IsDown(input, keys["右"]) || input.KeyboardState.IsKeyDown(Keys.Right))
                    {
                        move.X += .3f * cameraSpeedMod;
                    }
                    if (PlayerFunc.IsDown(input, keys["Up"]) || input.KeyboardState.IsKeyDown(Keys.Up))
                    {
                        move.Y -= .3f * cameraSpeedMod;
                    }
                    if (PlayerFunc.IsDown(input, keys["下"]) || input.KeyboardState.IsKeyDown(Keys.Down))
                    {
                        move.Y += .3f * cameraSpeedMod;
                    }

                    // Caps the step after cameraSpeedMod is applied. Right plus down gives
                    // (.3,.3), length .42, normalised back to .3. A mod of 2 gives .6, capped to
                    // .3, while a mod of .5 still slows the cursor to .15.
                    if (move.Length() > .3f)
                    {
                        move = Vector2.Normalize(move) * .3f;
                    }



                    // The loop plays while the cursor moves. A stopped XACT cue cannot be
                    // replayed, so a fresh cue is fetched and played on the next moving frame.
                    if (move.Length() > .01f)
                    {
                        if (CursorCue.IsStopped) { CursorCue = ScreenManager.SoundBank.GetCue("UI_ST_Menu_Cursor"); }
                        else if (!CursorCue.IsPlaying && !CursorCue.IsStopping)
                        {
                            CursorCue.Play();
                        }
                    }
                    else
                    {
                        // When motion stops, the loop ends as authored and a one-shot tail sound
                        // plays.
                        if (CursorCue.IsPlaying && !CursorCue.IsStopping)
                        {
                            CursorCue.Stop(AudioStopOptions.AsAuthored);
                            ScreenManager.PlayUISound("UI_ST_Menu_Cursor_Tail");
                        }
                    }

                    TargetCursorPos += move;
                }

                Vector2 adjustedCursorPos = ConvertUnits.ToDisplayUnits(CursorPos);

                //selecting the highlighted enemy opens its sidebar
                if (selectedEnemy == null && Highlight != null && !Highlight.Abandoned && !Highlight.Destroyed)
                {
                    // Only ships of the current wave can be selected, even though the previous
                    // wave is still drawn during flights.
                    if (input.IsMenuSelect() && CurrentWave.Enemies.Contains(Highlight))
                    {
                        selectedEnemy = Highlight;
                        oldSelectedEnemy = null;

                        // The cursor is pulled onto the ship and the camera zooms in 25% from its
                        // current zoom, which is saved for cancel.
                        TargetCursorPos = ConvertUnits.ToSimUnits(selectedEnemy.MapPosition);
                        originalZoom = Camera.Zoom;
                        Camera.TargetZoom = Camera.Zoom * 1.25f;
                        // Resetting the blink to 2.5 keeps the launch prompt hidden for the first
                        // half second.
                        launchTextT = 2.5f;
                        targetGlowT = 0;
                        ScreenManager.PlayUISound("UI_ST_Menu_SelectB");

                        if (ScreenManager.CurrentCampaign.GiveTutorial)
                        {
                            ScreenManager.CurrentCampaign.AddTrigger("ShipSelected");
                        }

                        // The sidebar is created lazily on first selection and reused afterwards.
                        if (selectedEnemy.ShipSidebar == null)
                        {
                            ScreenManager.CreateShipSidebar(selectedEnemy);
                        }
                        selectedEnemy.ShipSidebar.EnableInput();
                        // Returning here keeps the same select press from also launching the ship
                        // below.
                        return;
                    }
                }

                //clicking on a selected enemy launches the ship
                if (selectedEnemy != null)
                {
                    // Cancel restores the zoom and glow and hands the sidebar to oldSelectedEnemy
                    // so it keeps updating. The scroll is reset for the next time the sidebar
                    // opens.
                    if (input.IsMenuCancel() && !isLaunching)
                    {
                        oldSelectedEnemy = selectedEnemy;

                        selectedEnemy.ShipSidebar.DisableInput();
                        selectedEnemy.ShipSidebar.ScrollY = 0;

                        selectedEnemy = null;
                        Camera.TargetZoom = originalZoom;

                        targetGlowT = 1;
                    }
                    else if (input.IsMenuSelect() && !isLaunching)
                    {
                        ScreenManager.PlayUISound("UI_ST_Map_ShipTravel");
                        ScreenManager.PlayUISound("UI_ST_Menu_StartGame");

                        selectedEnemy.ShipSidebar.DisableInput();
                        isLaunching = true;
                        targetSelectHudAlpha = 0;
                        playerShipAnimState.SetAnimation(1, "enginestart_track", false);
                        playerShipAnimState.AddAnimation(1, "move_track", true, 0);
                    }
                }
            }

            if (characterSelect != null)
            {
                characterSelect.HandleInput(input);
            }
        }

        /// <summary>
        /// Loads the chosen level directly, with no launch flight, and latches isLoadingLevel.
        /// </summary>
        public void FastTravelConfirm(object Selection)
        {
            ScreenManager.LoadLevel(Selection as EnemyOption);
            isLoadingLevel = true;
        }

        /// <summary>
        /// Moves the ship from originalPlayerShipPos toward target on a SmoothStep curve over
        /// totalTime. For example, from (0,0) to (100,0), halfway gives 50. Rotation turns a fifth
        /// of the remaining angle toward the heading on each call, whatever the time. A target
        /// equal to the start returns at once, leaving the ship as it is.
        /// </summary>
        void UpdatePlayerShip(Vector2 target, float currentTime, float totalTime)
        {
            Vector2 targetPos = target;

            Vector2 origMoveVec = targetPos - originalPlayerShipPos;
            if (origMoveVec == Vector2.Zero) return;
            // Normalising and scaling by the length gives back the same offset, so newTargetPos
            // equals target.
            Vector2 newTargetPos = originalPlayerShipPos + Vector2.Normalize(origMoveVec) * origMoveVec.Length();

            float targetRot = (float)Math.Atan2(origMoveVec.Y, origMoveVec.X);

            Campaign camp = ScreenManager.CurrentCampaign;

            float t = currentTime / totalTime;

            float timeLeft = totalTime - currentTime;
            ScreenManager.CurrentCampaign.PlayerShipMapRotation += (targetRot - ScreenManager.CurrentCampaign.PlayerShipMapRotation) / 5;
            ScreenManager.CurrentCampaign.PlayerShipMapPosition = new Vector2(MathHelper.SmoothStep(originalPlayerShipPos.X, newTargetPos.X, t), MathHelper.SmoothStep(originalPlayerShipPos.Y, newTargetPos.Y, t));

            // During a wave flight the cursor, and therefore the camera, follows the ship.
            if (isMovingWaves)
            {
                TargetCursorPos = ConvertUnits.ToSimUnits(ScreenManager.CurrentCampaign.PlayerShipMapPosition);
            }

            TrackEntry playerShipAnimCurrentBrake = playerShipAnimState.GetCurrent(1);
            // Once the time left is within the engine-stop animation's length, track 1 switches to
            // it one time. The name check stops it from restarting on later frames.
            if (timeLeft <= playerShip.Data.FindAnimation("enginestop_track").Duration && playerShipAnimCurrentBrake != null && playerShipAnimCurrentBrake.Animation.Name != "enginestop_track")
            {
                playerShipAnimState.SetAnimation(1, "enginestop_track", false);
            }
        }

        /// <summary>
        /// Starts the flight from the parked start point to the map origin. Update drives it with
        /// launchTime and then opens the map.
        /// </summary>
        public void StartShipIntro()
        {
            introShipMovement1 = true;
            playerShipAnimState.SetAnimation(1, "enginestart_track", false);
            playerShipAnimState.AddAnimation(1, "move_track", true, 0);
            ScreenManager.PlayUISound("UI_ST_Map_ShipTravel");
        }

        /// <summary>
        /// Keeps the free cursor within 1000 units either side of the wave centre, and vertically
        /// within the screen's half-height less about 100 pixels around the wave origin. For
        /// example, at 1080 high and scale 1, the bounds are -440 to +435. Nothing is clamped while
        /// a ship is selected or either flight runs.
        /// </summary>
        private void EnforceCursorBounds()
        {
            if (selectedEnemy != null || isLaunching || isMovingWaves) return;

            Vector2 minCursorSimPos = new Vector2(currentWaveCenter.X - 900 - 100, -(screenSize.Y * .5f - 100) / screenScale + CurrentWave.Origin.Y);
            Vector2 maxCursorSimPos = new Vector2(currentWaveCenter.X + 900 + 100, (screenSize.Y * .5f - 105) / screenScale + CurrentWave.Origin.Y);
            minCursorSimPos = ConvertUnits.ToSimUnits(minCursorSimPos);
            maxCursorSimPos = ConvertUnits.ToSimUnits(maxCursorSimPos);

            TargetCursorPos = Vector2.Min(Vector2.Max(TargetCursorPos, minCursorSimPos), maxCursorSimPos);
        }
        /// <summary>
        /// Runs once per frame: the video, the highlight, eased values, the sidebar, lights, the
        /// three kinds of flight, triggers, the debrief animation, end-game checks, the camera and
        /// the ship skeleton, in that order.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // A stale screen, after a newer EnemySelect took over Instance, only runs the base
            // screen update.
            if (Instance != this)
            {
                base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
                return;
            }

            OtherScreenHasFocus = otherScreenHasFocus;

            // While another screen has focus, the gamepad does not drive the cursor and the cursor
            // loop is cut off.
            if (OtherScreenHasFocus && input != null)
            {
                input.GamepadCursorControl = GamePadCursorControl.None;
            }

            if (otherScreenHasFocus)
            {
                if (CursorCue.IsPlaying) { CursorCue.Stop(AudioStopOptions.Immediate); }
            }

            float dT = (float)gameTime.ElapsedGameTime.TotalSeconds;

            Campaign camp = ScreenManager.CurrentCampaign;
            ScreenManager.UpdateScanlines(dT, false);

            if (showIntroVideo)
            {
                // The first frame with a stopped player starts the video. If Play throws, the
                // error is logged and the player stays stopped, so the next frame treats the video
                // as finished.
                if (!initialIntroPlay && videoPlayer.State == MediaState.Stopped)
                {
                    initialIntroPlay = true;
                    try
                    {
                        videoPlayer.Play(introVideo);
                    }
                    catch (Exception e)
                    {
                        ScreenManager.console.AddErrorToLog("Video playing error:" + e.ToString());
                    }
                }
                else if (videoPlayer.IsDisposed || videoPlayer.State == MediaState.Stopped)
                {
                    if (!videoPlayer.IsDisposed)
                    {
                        videoPlayer.Dispose();
                    }
                    showIntroVideo = false;
                    targetVideoAlpha = 0;

                    if (showCharacterSelect)
                    {
                        characterSelect.Visible = true;
                    }
                    else
                    {
                        StartShipIntro();
                    }
                }
            }

            if (showIntroVideo)
            {
                targetVideoLightboxAlpha = .7f;
                targetSelectHudAlpha = 0;
            }
            else
            {
                targetVideoLightboxAlpha = 0;
            }

            // Clamping before the highlight search keeps hits inside the reachable area.
            EnforceCursorBounds();

            EnemyOption prevHighlight = Highlight;
            Highlight = null;
            // A ship is highlighted when its centre is within 70 display units of the cursor. When
            // ships overlap, the last one in the list wins.
            foreach (EnemyOption ea in CurrentWave.Enemies)
            {
                if (Vector2.Distance(ea.MapPosition, ConvertUnits.ToDisplayUnits(CursorPos)) < 70)
                {
                    Highlight = ea;
                }
            }

            // The hover sound plays only on the frame a highlight appears from none, and not
            // during wave flights.
            if (!isMovingWaves)
            {
                if (prevHighlight == null && Highlight != null)
                {
                    ScreenManager.PlayUISound("UI_ST_Menu_HoverLevel");
                }
            }

            // Each eased value moves a fixed fraction of its gap per frame. With a fraction of
            // 1/10, going from 1 toward 0 gives .9, .81, .729, and so on.
            currentTimeScale += (targetTimeScale - currentTimeScale) / 10f;
            currentGlowT += (targetGlowT - currentGlowT) / 10f;

            launchTextT -= (float)gameTime.ElapsedGameTime.TotalSeconds;
            if (launchTextT < 0)
            {
                launchTextT = 2.5f;
            }

            // The selected ship's sidebar updates when one exists; otherwise the last deselected
            // one keeps updating.
            if (selectedEnemy != null && selectedEnemy.ShipSidebar != null)
            {
                selectedEnemy.ShipSidebar.Update(gameTime);
            }
            else if (oldSelectedEnemy != null)
            {
                oldSelectedEnemy.ShipSidebar.Update(gameTime);
            }

            // Every map light follows the cursor in screen space at a fixed height of 200 for the
            // bump-mapping pass.
            foreach (Light ea in ScreenManager.SingleplayerSettings.EnemySelectLights)
            {
                Vector2 pos = Camera.ConvertWorldToScreen(CursorPos);
                ea.Position = new Vector3(pos.X, pos.Y, 200);
                ScreenManager.ScreenEffects.Bumpmapping.UpdateLight(ea, Camera, 1, (float)gameTime.ElapsedGameTime.TotalSeconds, null);
            }

            // Launch flight: the timer is held at launchTime once reached, the level load is
            // requested a single time, and the ship and zoom keep updating until the screen
            // changes.
            if (isLaunching)
            {
                if (!isLoadingLevel)
                {
                    currentLaunchTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
                    if (currentLaunchTime >= launchTime)
                    {
                        currentLaunchTime = launchTime;

                        ScreenManager.LoadLevel(selectedEnemy);
                        isLoadingLevel = true;
                    }
                }

                float t = currentLaunchTime / launchTime;

                // The ship stops 100 units short of the enemy, along the line from its start
                // point.
                Vector2 target = selectedEnemy.MapPosition - Vector2.Normalize(selectedEnemy.MapPosition - originalPlayerShipPos) * 100;
                UpdatePlayerShip(target, currentLaunchTime, launchTime);

                // Zoom follows SmoothStep on t squared, floored at ScreenScale. At t = .5, t
                // squared is .25, giving 1 + .6 × .156 ≈ 1.09; at t = 1 it is 1.6.
                Camera.TargetZoom = MathHelper.SmoothStep(1, 1.6f, t * t);
                Camera.TargetZoom = Math.Max(ScreenManager.ScreenScale, Camera.TargetZoom);
            }

            // Intro flight to the origin. When it completes, the HUD is revealed, the timer is
            // reset, map input opens and the ship's position becomes the start point of the next
            // flight.
            if (introShipMovement1)
            {
                bool isComplete = false;
                Vector2 target = Vector2.Zero;

                currentLaunchTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
                if (currentLaunchTime >= launchTime)
                {
                    currentLaunchTime = launchTime;
                    isComplete = true;
                }

                UpdatePlayerShip(target, currentLaunchTime, launchTime);

                if (isComplete)
                {
                    introShipMovement1 = false;
                    targetSelectHudAlpha = 1;
                    currentLaunchTime = 0;
                    introSeqComplete = true;
                    originalPlayerShipPos = ScreenManager.CurrentCampaign.PlayerShipMapPosition;
                    originalPlayerShipRot = ScreenManager.CurrentCampaign.PlayerShipMapRotation;
                }
            }
            // Wave flight to the new wave's centre. When it ends, glow and HUD return, the ship's
            // position becomes the next start point, and a pending save from EndDebrief runs.
            if (isMovingWaves)
            {
                waveMovementAccumulator = Math.Min(waveMovementAccumulator + (float)gameTime.ElapsedGameTime.TotalSeconds, waveMovementTime);

                float t = waveMovementAccumulator / waveMovementTime;

                UpdatePlayerShip(currentWaveCenter, waveMovementAccumulator, waveMovementTime);

                if (waveMovementAccumulator >= waveMovementTime)
                {
                    waveMovementAccumulator = 0;
                    targetGlowT = 1;
                    targetSelectHudAlpha = 1;
                    isMovingWaves = false;
                    originalPlayerShipPos = ScreenManager.CurrentCampaign.PlayerShipMapPosition;
                    originalPlayerShipRot = ScreenManager.CurrentCampaign.PlayerShipMapRotation;
                    if (SaveNeeded)
                    {
                        Medusa.ScreenManager.instance.SaveGame();
                    }
                }
            }

            // Adds the map's state triggers on each idle frame: start, the current wave's start,
            // the previous wave's end, tier thresholds, the final-wave sighting and the
            // first-artifact prompt.
            if (!showIntroVideo && !isLaunching && !isMovingWaves && !ShowDebrief && introSeqComplete)
            {
                if (Medusa.ScreenManager.instance.CurrentCampaign.WaveNumber >= Medusa.ScreenManager.instance.CurrentCampaign.GetTotalWaves())
                {
                    Medusa.ScreenManager.instance.CurrentCampaign.AddTrigger("mothership_seen");
                }
                ScreenManager.CurrentCampaign.AddTrigger("start");
                ScreenManager.CurrentCampaign.AddTrigger("wave_start_" + ScreenManager.CurrentCampaign.WaveNumber);
                ScreenManager.CurrentCampaign.AddTrigger("wave_end_" + (ScreenManager.CurrentCampaign.WaveNumber - 1));

                bool hasArtifact = false;

                foreach (EnemyOption ea in camp.Waves[camp.Waves.Count - 1].Enemies)
                {
                    if (ea.HasArtifact) { hasArtifact = true; }
                }

                // The artifact prompt fires on wave 2 when the wave holds an artifact ship and the
                // profile has no artifacts yet.
                if (hasArtifact && camp.WaveNumber == 2 && ScreenManager.Profile.ArtifactSave.CurrentArtifactCount == 0)
                {
                    ScreenManager.CurrentCampaign.AddTrigger("captain_artifact");
                }

                if (camp.WaveNumber > 0)
                {
                    ScreenManager.CurrentCampaign.AddTrigger("first_wave");
                }
                if (camp.WaveNumber >= ScreenManager.SingleplayerSettings.Tier2Start)
                {
                    ScreenManager.CurrentCampaign.AddTrigger("second_wave");
                }
                if (camp.WaveNumber >= ScreenManager.SingleplayerSettings.Tier3Start)
                {
                    ScreenManager.CurrentCampaign.AddTrigger("third_wave");
                }
            }

            // Tutorial fades rise by .01 per frame, about 100 frames from 0 to full, once their
            // triggers fire. Values above 1 are clamped back.
            if (ScreenManager.CurrentCampaign.GiveTutorial)
            {
                if (ScreenManager.CurrentCampaign.IsTriggered("ShowMoney") && MoneyAlpha < 1)
                {
                    MoneyAlpha += .01f;
                }
                else if (MoneyAlpha > 1)
                {
                    MoneyAlpha = 1;
                }

                if (ScreenManager.CurrentCampaign.IsTriggered("ShowMissionTrack") && MissionTrackAlpha < 1)
                {
                    MissionTrackAlpha += .01f;
                }
                else if (MissionTrackAlpha > 1)
                {
                    MissionTrackAlpha = 1;
                }

                // The glow stays at 0 until the tutorial reveals the enemies.
                if (!ScreenManager.CurrentCampaign.IsTriggered("ShowEnemies"))
                {
                    currentGlowT = 0;
                }
            }

            // Only the first unfinished row updates each frame, so rows animate one after another.
            // A cutscene dialogue at the head of the queue pauses them. The cursor stays on the
            // ship during the debrief.
            if (ShowDebrief)
            {
                isDebriefAnimationDone = true;
                if (!(Medusa.ScreenManager.instance.DialogEvents.Count > 0 && Medusa.ScreenManager.instance.DialogEvents[0].CutScene))
                {
                    foreach (DebriefEntry entry in debriefEntries)
                    {
                        if (!entry.IsDone)
                        {
                            entry.Update();
                            isDebriefAnimationDone = false;
                            break;
                        }
                    }
                }
                TargetCursorPos = ConvertUnits.ToSimUnits(ScreenManager.CurrentCampaign.PlayerShipMapPosition);
            }
            else if (currentDebriefAlpha > .01f)
            {
                foreach (DebriefEntry entry in debriefEntries)
                {
                    entry.ParentAlpha = currentDebriefAlpha;
                }
            }

            // Beating the mothership logs a final graph point one past the wave number and adds
            // the end screen once.
            if (!gameComplete && ScreenManager.CurrentCampaign.MothershipBeat && !ShowDebrief)
            {
                camp.WaveGraphData.Add(new GraphData((float)camp.TotalGameTime, (float)camp.WaveNumber + 1));

                ScreenManager.AddScreen(new EndGameScreen());
                gameComplete = true;
            }

            // Running out of money adds the end screen once, but not during a debrief, which can
            // still change the balance.
            if (!gameComplete && !gameOver && ScreenManager.CurrentCampaign.Money <= 0 && !ShowDebrief)
            {
                ScreenManager.AddScreen(new EndGameScreen());
                gameOver = true;
            }

            // The cursor covers a quarter of the remaining distance per frame.
            CursorPos += (TargetCursorPos - CursorPos) / 4f;

            cameraSpeedMod = idealZoom / Camera.Zoom;
            // While focused on a ship or flying, the camera tracks the cursor shifted by half the
            // sidebar width. When free, it keeps the wave origin's height, so the cursor moves
            // vertically on a fixed view.
            if (selectedEnemy != null || isLaunching || isMovingWaves)
            {
                Camera.TrackingPosition = CursorPos + new Vector2(ConvertUnits.ToSimUnits(ScreenManager.ShipSidebarWidth * .5f), 0);
            }
            else
            {
                Camera.TrackingPosition = new Vector2(CursorPos.X, ConvertUnits.ToSimUnits(CurrentWave.Origin.Y)) + new Vector2(ConvertUnits.ToSimUnits(ScreenManager.ShipSidebarWidth * .5f), 0);
            }

            Camera.Update(gameTime);

            ScreenEffects.Instance.Bloom.SettingsLerp = .1f;

            currentWaveBar = MathHelper.Lerp(currentWaveBar, targetWaveBar, .05f);
            targetWaveBar = Math.Min((float)ScreenManager.CurrentCampaign.WaveNumber / (float)Medusa.ScreenManager.instance.CurrentCampaign.GetTotalWaves(), 1.0f);

            currentSelectHudAlpha += (targetSelectHudAlpha - currentSelectHudAlpha) / 20f;
            currentDebriefAlpha += (targetDebriefAlpha - currentDebriefAlpha) / 20f;
            currentVideoLightboxAlpha += (targetVideoLightboxAlpha - currentVideoLightboxAlpha) / 20f;

            currentVideoAlpha += (targetVideoAlpha - currentVideoAlpha) / 10f;

            // A heading beyond ±90° is drawn mirrored with the angle reflected, so the icon never
            // appears upside down. For example, 3π/4 becomes -3π/4, then -(-3π/4) + π, which is
            // 7π/4, a 45° tilt on a flipped ship.
            float targetRot = -ScreenManager.CurrentCampaign.PlayerShipMapRotation;
            if (ScreenManager.CurrentCampaign.PlayerShipMapRotation < -MathHelper.PiOver2 || ScreenManager.CurrentCampaign.PlayerShipMapRotation > MathHelper.PiOver2)
            {
                playerShip.FlipX = true;
                targetRot = -targetRot + MathHelper.Pi;
            }
            else
            {
                playerShip.FlipX = false;
            }
            playerShip.X = ScreenManager.CurrentCampaign.PlayerShipMapPosition.X;
            playerShip.Y = ScreenManager.CurrentCampaign.PlayerShipMapPosition.Y;
            // Spine expects the root rotation in degrees.
            playerShip.RootBone.Rotation = MathHelper.ToDegrees(targetRot);

            // Animation time is scaled by currentTimeScale, so the pause slows the ship's
            // animation and freezes it.
            playerShipAnimState.Update(dT * currentTimeScale);
            playerShipAnimState.Apply(playerShip);

            playerShip.UpdateWorldTransform();

            // A finished, hidden overlay is unloaded and cleared before its AfterUnload runs, so a
            // callback that opens the next player's overlay is not overwritten.
            if (characterSelect != null)
            {
                if (characterSelect.DoneSelecting && !characterSelect.Visible)
                {
                    CharacterSelect cs = characterSelect;
                    characterSelect.Unload();
                    characterSelect = null;
                    if (cs.AfterUnload != null)
                    {
                        cs.AfterUnload();
                    }
                }
                else
                {
                    characterSelect.Update(gameTime);
                }
            }

            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }

        /// <summary>
        /// Draws the ship and enemy normals into the bump-mapping normal target. The enemy sprite
        /// colours carry each sprite's rotation and flip flags for the normal-rotation effect.
        /// During flights and the debrief the previous wave is included; the start index is clamped
        /// for the first wave.
        /// </summary>
        public void DrawEnemyMapNormals()
        {
            int startIndex = isMovingWaves || ShowDebrief ? ScreenManager.CurrentCampaign.Waves.Count - 2 : ScreenManager.CurrentCampaign.Waves.Count - 1;
            int endIndex = ScreenManager.CurrentCampaign.Waves.Count;

            Camera.SetView();

            if (startIndex < 0)
            {
                startIndex = 0;
            }

            Color drawColor = Color.White * TransitionAlpha;

            SkeletonMeshRenderer skeletonRenderer = ScreenManager.SkeletonRenderer;

            ScreenManager.SkeletonRenderer.CurrentEffect = ScreenManager.SkeletonRenderer.NormalRotationEffect;
            skeletonRenderer.BeginNormals(Camera.transform);

            skeletonRenderer.Draw(playerShip, true, false, false, false);

            skeletonRenderer.End();

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.Default, RasterizerState.CullNone, normalEffect, Camera.transform);

            for (int w = startIndex; w < endIndex; w++)
            {
                foreach (EnemyOption ea in ScreenManager.CurrentCampaign.Waves[w].Enemies)
                {
                    SpriteEffects spriteEffects = SpriteEffects.None;
                    if (ea.FlipH && ea.FlipV)
                    {
                        spriteEffects = SpriteEffects.FlipHorizontally | SpriteEffects.FlipVertically;
                    }
                    else if (ea.FlipV)
                    {
                        spriteEffects = SpriteEffects.FlipVertically;
                    }
                    else if (ea.FlipH)
                    {
                        spriteEffects = SpriteEffects.FlipHorizontally;
                    }

                    foreach (ShipImage image in ea.EnemyImage.ShipImages)
                    {
                        Vector2 offset = image.Offset;
                        float rot = ea.Rotation * .33f + image.Rotation;

                        // Red holds the encoded angle, green and blue hold the flip flags, and
                        // alpha holds the transition fade, so the shader can rotate the normals to
                        // match the sprite.
                        Color spriteColor = new Color(MiscFunc.EncodeAngle(rot), (ea.FlipH ? 1f : 0f), (ea.FlipV ? 1f : 0f), TransitionAlpha);

                        if (ea.FlipH)
                        {
                            offset.X = -offset.X;
                        }

                        if (ea.FlipV)
                        {
                            offset.Y = -offset.Y;
                        }

                        // Each part's offset is mirrored by the ship's flips, then rotated by the
                        // part's own rotation, before being added to the ship position.
                        offset = Util.RotateZ(offset, image.Rotation);
                        spriteBatch.Draw(image.NormalTexture, ea.MapPosition + offset, null, spriteColor, rot, new Vector2(image.Texture.Width / 2, image.Texture.Height / 2), 1, spriteEffects, 0);
                    }
                }
            }

            spriteBatch.End();
        }

        /// <summary>
        /// Draws the enemy colour sprites through the outline effect. A glow call returns at once,
        /// so enemies reach the glow source only through their labels.
        /// </summary>
        public void DrawEnemies(bool isGlow)
        {
            if (isGlow) return;
            Color textColor = (isGlow ? blue : Color.White) * TransitionAlpha;

            int startIndex = isMovingWaves || ShowDebrief ? ScreenManager.CurrentCampaign.Waves.Count - 2 : ScreenManager.CurrentCampaign.Waves.Count - 1;
            int endIndex = ScreenManager.CurrentCampaign.Waves.Count;

            Camera.SetView();

            if (startIndex < 0)
            {
                startIndex = 0;
            }

            spriteBatch.Begin(SpriteSortMode.FrontToBack, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.Default, RasterizerState.CullNone, outlineEffect, Camera.transform);

            for (int w = startIndex; w < endIndex; w++)
            {
                foreach (EnemyOption ea in ScreenManager.CurrentCampaign.Waves[w].Enemies)
                {
                    Color drawColor = Color.White;

                    if (isGlow && selectedEnemy != null && selectedEnemy != ea)
                    {
                        continue;
                    }

                    // The class colour is brightened by 1.5, scaled by .75 (about 1.125 overall)
                    // and made fully opaque.
                    drawColor = ea.ShipClass.ShipColor * 1.5f;
                    drawColor *= .75f;
                    drawColor.A = 255;

                    SpriteEffects spriteEffects = SpriteEffects.None;
                    if (ea.FlipH && ea.FlipV)
                    {
                        spriteEffects = SpriteEffects.FlipHorizontally | SpriteEffects.FlipVertically;
                    }
                    else if (ea.FlipV)
                    {
                        spriteEffects = SpriteEffects.FlipVertically;
                    }
                    else if (ea.FlipH)
                    {
                        spriteEffects = SpriteEffects.FlipHorizontally;
                    }
                    foreach (ShipImage image in ea.EnemyImage.ShipImages)
                    {
                        Vector2 offset = image.Offset;

                        if (ea.FlipH)
                        {
                            offset.X = -offset.X;
                        }

                        if (ea.FlipV)
                        {
                            offset.Y = -offset.Y;
                        }

                        offset = Util.RotateZ(offset, image.Rotation);
                        spriteBatch.Draw(image.Texture, ea.MapPosition + offset, null, drawColor, ea.Rotation * .33f + image.Rotation, new Vector2(image.Texture.Width / 2, image.Texture.Height / 2), 1, spriteEffects, 0);
                    }

                    // Resets the outline colour to transparent after each ship.
                    outlineColorParam.SetValue(Color.Transparent.ToVector4());
                }
            }

            spriteBatch.End();
        }

        /// <summary>
        /// Writes each ship's level, class and money below the ship, and an artifact line under
        /// that. While a ship is selected, only its labels show. Destroyed and abandoned ships get
        /// none.
        /// </summary>
        void DrawEnemyLabels(bool isGlow)
        {
            Color textColor = (isGlow ? blue : Color.White) * TransitionAlpha;

            int startIndex = isMovingWaves || ShowDebrief ? ScreenManager.CurrentCampaign.Waves.Count - 2 : ScreenManager.CurrentCampaign.Waves.Count - 1;
            int endIndex = ScreenManager.CurrentCampaign.Waves.Count;

            Camera.SetView();

            if (startIndex < 0)
            {
                startIndex = 0;
            }

            spriteBatch.Begin(SpriteSortMode.FrontToBack, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.Default, RasterizerState.CullNone, null, Camera.transform);

            for (int w = startIndex; w < endIndex; w++)
            {
                foreach (EnemyOption ea in ScreenManager.CurrentCampaign.Waves[w].Enemies)
                {
                    if (isGlow && selectedEnemy != null && selectedEnemy != ea)
                    {
                        continue;
                    }

                    if ((selectedEnemy == null || selectedEnemy == ea) && (!ea.Destroyed && !ea.Abandoned))
                    {
                        float textborderScale = 0.5f * ScreenManager.ScreenScale;

                        string s = ea.ShipOption.Level + " - " + ea.ShipClass.Name + " - $" + ea.Money + "k";
                        Vector2 strPos = ea.MapPosition;

                        float heightExtents = 0;
                        // The label drops below the ship by 45% of the tallest rotated part
                        // height, so it clears the sprite at any angle.
                        foreach (ShipImage image in ea.EnemyImage.ShipImages)
                        {
                            Vector2 pos = Util.RotateZ(new Vector2(image.Texture.Width, image.Texture.Height), image.Rotation + ea.Rotation);
                            heightExtents = Math.Max(heightExtents, Math.Abs(pos.Y) * .45f);
                        }

                        {
                            strPos.Y += heightExtents;

                            // Centres the string on the ship horizontally at its drawn scale.
                            strPos -= (ScreenManager.Fonts.VCR_16.MeasureString(s) / 2) * textborderScale;

                            Color moneySubFontColor = Color.White;
                            if (isGlow)
                            {
                                moneySubFontColor = ScreenManager.UiGreen * currentSelectHudAlpha * MoneyAlpha;
                            }
                            else
                            {
                                moneySubFontColor = Color.White * MoneyAlpha * currentSelectHudAlpha;
                            }
                            spriteBatch.DrawString(ScreenManager.Fonts.VCR_16, s, strPos, moneySubFontColor, 0, Vector2.Zero, textborderScale, SpriteEffects.None, 0);
                        }

                        if (ea.HasArtifact)
                        {
                            s = "——神器——";
                            textborderScale = .8f * screenScale;
                            SpriteFont f = ScreenManager.Fonts.VCR_22;
                            Vector2 width = (f.MeasureString(s) * textborderScale);

                            Color letterboxColor = (isGlow ? purple : Color.White) * currentSelectHudAlpha;

                            strPos = new Vector2(ea.MapPosition.X - width.X * 0.5f, ea.MapPosition.Y + heightExtents + ScreenManager.UiMargin * screenScale);

                            spriteBatch.DrawString(f, s, strPos, letterboxColor, 0, Vector2.Zero, textborderScale, SpriteEffects.None, 0);
                        }
                    }
                }
            }

            spriteBatch.End();
        }

        /// <summary>
        /// Draws the ship skeleton in colour into the light input target, through the camera
        /// transform.
        /// </summary>
        void DrawPlayerShip()
        {
            Color textColor = Color.White * TransitionAlpha;

            Campaign camp = ScreenManager.CurrentCampaign;

            SkeletonMeshRenderer skeletonRenderer = ScreenManager.SkeletonRenderer;

            Camera.SetView();

            ScreenManager.SkeletonRenderer.CurrentEffect = ScreenManager.SkeletonRenderer.ColorEffect;
            skeletonRenderer.BeginColor(Camera.transform, false, false);

            skeletonRenderer.Draw(playerShip, false, false, false, false);

            skeletonRenderer.End();
        }

        /// <summary>
        /// The sidebar follows the highlighted ship and fades with the HUD.
        /// </summary>
        public void DrawShipSidebar(bool isGlow)
        {
            if (IsSidebarOpen)
            {
                ScreenManager.DrawShipSidebar(Highlight, isGlow, TransitionAlpha * currentSelectHudAlpha);
            }
        }

        /// <summary>
        /// During a debrief the HUD fade is ignored, so the balance stays visible while the rows
        /// count up. The text is right-aligned just left of the sidebar, 200 scaled pixels above
        /// the bottom, and turns red below 0.
        /// </summary>
        public void DrawMoneyText(bool isGlow)
        {
            float tempAlpha = MoneyAlpha * TransitionAlpha * (ShowDebrief ? 1 : currentSelectHudAlpha);
            float margin = ScreenManager.UiMargin * screenScale;
            float sidebarWidth = ScreenManager.ShipSidebarWidth;
            String draw = "银行：$" + ScreenManager.CurrentCampaign.Money + "k";
            Vector2 size = itemFont.MeasureString(draw) * screenScale;
            Vector2 strPos = new Vector2(screenSize.X - sidebarWidth - margin - size.X, screenSize.Y - 200 * screenScale);
            Color redColor = (isGlow ? red : Color.White) * tempAlpha;
            Color greenColor = (isGlow ? green : Color.White) * tempAlpha;
            float scale = 1 * screenScale;

            Color drawColor = ScreenManager.CurrentCampaign.Money < 0 ? redColor : greenColor;
            spriteBatch.DrawString(itemFont, draw, strPos, drawColor, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
        }

        /// <summary>
        /// Running total revenue in the top-left corner, within the side margin.
        /// </summary>
        public void DrawRevenueText(bool isGlow)
        {
            float tempAlpha = MoneyAlpha * TransitionAlpha * (ShowDebrief ? 1 : currentSelectHudAlpha);
            float margin = ScreenManager.UiMarginSides * screenScale;
            String draw = "总收入：$" + ScreenManager.CurrentCampaign.TotalRevenue + "k";
            Vector2 size = itemFont.MeasureString(draw) * screenScale;
            Vector2 strPos = new Vector2(margin, margin);
            Color greenColor = (isGlow ? green : Color.White) * tempAlpha;
            float scale = 1 * screenScale;

            Color drawColor = greenColor;
            spriteBatch.DrawString(itemFont, draw, strPos, drawColor, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
        }

        /// <summary>
        /// The prompt shows only while a ship is selected and not launching. It is hidden while the
        /// blink timer is above 2, which is .5 s of every 2.5. In the glow pass it fades from green
        /// near 0 to white at 2, following the cube of launchTextT / 2.
        /// </summary>
        public void DrawLaunchText(bool isGlow)
        {
            if (selectedEnemy == null || isLaunching) { return; }

            float margin = ScreenManager.UiMargin;
            float scale = screenScale;
            Color drawColor = Color.White;

            String draw;

            draw = "发射：回车";
            
            if (input.GamepadMode) { draw = "发射：" + ScreenManager.SelectButtonText; }
            
            Vector2 size = itemFont.MeasureString(draw) * screenScale;
            Vector2 strPos = new Vector2(screenSize.X / 2 - size.X / 2, screenSize.Y * .75f);

            if (launchTextT > 2) { return; }
            else if (isGlow) { drawColor = Color.Lerp(green, Color.White, (float)Math.Pow(launchTextT / 2, 3)); }

            drawColor *= TransitionAlpha * currentSelectHudAlpha;

            spriteBatch.DrawString(itemFont, draw, strPos, drawColor, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
        }

        /// <summary>
        /// Draws a crosshair of four screen-wide lines with a 40-pixel gap around the cursor, plus
        /// a target prompt when a live ship is highlighted. Nothing is drawn before tutorial input
        /// is allowed, before input is known, or while a ship is selected.
        /// </summary>
        private void DrawCursor(bool isGlow)
        {
            if (ScreenManager.CurrentCampaign.GiveTutorial)
            {
                if (!ScreenManager.CurrentCampaign.IsTriggered("AllowInput"))
                {
                    return;
                }
            }
            if (input == null) { return; }

            if (selectedEnemy != null) { return; }

            // The cursor is converted from simulation units to display units, then to screen space
            // through the camera.
            Vector2 cursorPos = Vector2.Transform(ConvertUnits.ToDisplayUnits(CursorPos), Camera.transform);

            bool selectFound = false;
            int lineSize = (int)(5 * screenScale);

            float sidebarWidth = ScreenManager.ShipSidebarWidth;
            float margin = ScreenManager.UiMargin;

            Color drawColor = (isGlow ? green : Color.White) * TransitionAlpha * currentSelectHudAlpha;
            float buttonTextHeightOffset = 0;

            String buttonText = null;
            if (Highlight != null && !Highlight.Abandoned && !Highlight.Destroyed)
            {
                if (input.GamepadMode)
                {
                    buttonText = "目标：" + ScreenManager.SelectButtonText;
                }
                else
                {
                    buttonText = "目标：回车";
                }
                selectFound = true;
            }

            // With a ship highlighted, the right-hand line stops at the sidebar's width from the
            // right edge.
            int lineOffsetSide = selectFound ? (int)sidebarWidth : 0;

            if (selectFound)
            {
                float textScale = 0.8f;
                float textHeight = ScreenManager.Fonts.VCR_28.MeasureString(buttonText).Y * textScale * screenScale;
                spriteBatch.DrawString(ScreenManager.Fonts.VCR_28, buttonText, cursorPos + new Vector2(40, -textHeight - 3), drawColor, 0, Vector2.Zero, textScale * screenScale, SpriteEffects.None, 0);
            }

            spriteBatch.Draw(ScreenManager.UIDict.Texture, new Rectangle(0, (int)cursorPos.Y, (int)cursorPos.X - 40, lineSize), new Rectangle?(ScreenManager.Pixel.Location), drawColor);
            spriteBatch.Draw(ScreenManager.UIDict.Texture, new Rectangle((int)cursorPos.X + 40, (int)cursorPos.Y, (int)(screenSize.X - lineOffsetSide - (cursorPos.X + 40) + 2), lineSize), new Rectangle?(ScreenManager.Pixel.Location), drawColor);
            spriteBatch.Draw(ScreenManager.UIDict.Texture, new Rectangle((int)cursorPos.X, 0, lineSize, (int)(cursorPos.Y - 40)), new Rectangle?(ScreenManager.Pixel.Location), drawColor);
            spriteBatch.Draw(ScreenManager.UIDict.Texture, new Rectangle((int)cursorPos.X, (int)cursorPos.Y + 40, lineSize, (int)(screenSize.Y - (cursorPos.Y + 40) - buttonTextHeightOffset + 1)), new Rectangle?(ScreenManager.Pixel.Location), drawColor);
        }

        /// <summary>
        /// Shows the co-op label only when more than one gamepad is connected.
        /// </summary>
        private void DrawCoOpText(bool isGlow)
        {
            InputHelper input = Medusa.InputHelper.instance;
            float margin = ScreenManager.UiMargin;
            String text = null;
            Color textColor = (isGlow ? green : Color.White) * TransitionAlpha * currentSelectHudAlpha;

            if (input.NumConnectedGamepads > 1)
            {
                if (p2Index != -1)
                {
                    text = "合作模式";
                }
                else
                {
                    text = "P2按开始";
                }
            }

            if (!string.IsNullOrEmpty(text))
            {
                spriteBatch.DrawString(ScreenManager.Fonts.VCR_28, text, new Vector2(margin, margin), textColor, 0, Vector2.Zero, joinTextScale, SpriteEffects.None, 0);
            }
        }

        /// <summary>
        /// Layers the star texture twice, once fixed and once moving at 5% of the camera, then the
        /// campaign's second background at 15%. The different rates create depth. The vertical
        /// offset follows half the saved ship height.
        /// </summary>
        private void DrawStarfield()
        {
            Vector2 size = new Vector2(10000, 10000);
            Vector2 sourceSize = size * 3;
            Vector2 constantMovementOffset = new Vector2(-1500, -1500 + startPlayerShipPos.Y / 2);

            Vector2 sourcePos = constantMovementOffset;
            spriteBatch.Draw(ScreenManager.StarBackground, new Rectangle((int)Math.Round(constantMovementOffset.X), (int)Math.Round(constantMovementOffset.Y), (int)size.X, (int)size.Y), new Rectangle?(new Rectangle((int)Math.Round(sourcePos.X), (int)Math.Round(sourcePos.Y), (int)sourceSize.X, (int)sourceSize.Y)), Color.White);
            sourcePos = constantMovementOffset + new Vector2(1000, 1000) + Camera.Position * .05f;
            spriteBatch.Draw(ScreenManager.StarBackground, new Rectangle((int)Math.Round(constantMovementOffset.X), (int)Math.Round(constantMovementOffset.Y), (int)size.X, (int)size.Y), new Rectangle?(new Rectangle((int)Math.Round(sourcePos.X), (int)Math.Round(sourcePos.Y), (int)sourceSize.X, (int)sourceSize.Y)), Color.White);

            sourceSize = size * 1.8f;

            if (ScreenManager.StarBackground2 != null && !ScreenManager.StarBackground2.IsDisposed)
            {
                sourcePos = constantMovementOffset + new Vector2(0, ScreenManager.StarBackground2.Height) + Camera.Position * .15f;
                spriteBatch.Draw(ScreenManager.StarBackground2, new Rectangle((int)Math.Round(constantMovementOffset.X), (int)Math.Round(constantMovementOffset.Y), (int)size.X, (int)size.Y), new Rectangle?(new Rectangle((int)Math.Round(sourcePos.X), (int)Math.Round(sourcePos.Y), (int)sourceSize.X, (int)sourceSize.Y)), Color.White);
            }
        }

        /// <summary>
        /// Draws the title, scanlines, bordered box and rows at the positions fixed in LoadContent.
        /// It skips once the debrief is closed and faded below .01. The title reads victory or
        /// defeat from LastLevelVictory.
        /// </summary>
        private void DrawDebrief(bool isGlow)
        {
            if (!ShowDebrief && currentDebriefAlpha < .01f) { return; }
            SpriteFont f = ScreenManager.Fonts.VCR_28;
            float margin = ScreenManager.UiMargin;
            float scale = screenScale;
            int borderWidth = (int)(5 * screenScale);
            Color boxColor = (isGlow ? green : Color.White) * TransitionAlpha * currentDebriefAlpha;

            Color textColor;
            string text;
            if (LastLevelVictory)
            {
                text = ScreenManager.LastEnemyOption.ShipClass.Name.ToUpper() + "已回收！";
                textColor = (isGlow ? green : Color.White) * TransitionAlpha * currentDebriefAlpha;
            }
            else
            {
                text = "被击败，对方是" + ScreenManager.LastEnemyOption.ShipClass.Name.ToUpper();
                textColor = (isGlow ? red : Color.White) * TransitionAlpha * currentDebriefAlpha;
            }

            Vector2 textSize = f.MeasureString(text);

            spriteBatch.DrawString(f, text, debriefTitlePos, textColor, 0, textSize * .5f, screenScale, SpriteEffects.None, 0);

            if (!isGlow)
            {
                // Scanlines are drawn only in the colour pass, not into the glow source.
                ScreenManager.DrawScanlines(debriefPos.X, debriefPos.Y, debriefContainerWidth, debriefContainerHeight, .1f, currentDebriefAlpha);
            }

            ScreenManager.DrawBorderedBox(debriefPos.X, debriefPos.Y, debriefContainerWidth, debriefContainerHeight, boxColor, borderWidth, !isGlow);

            foreach (DebriefEntry entry in debriefEntries)
            {
                entry.Draw(debriefPos, isGlow);
            }
        }

        /// <summary>
        /// Renders the glow copies of labels, mission track, cursor, sidebar, money, prompt and
        /// debrief into the interface glow source. The previous render targets are saved and
        /// restored around it.
        /// </summary>
        public override void PreDraw(GameTime gameTime)
        {
            GraphicsDeviceHelpers.PushRenderTargets(graphicsDevice);

            //draw cursor and map to glow rendertarget (we do this first to avoid overdraw issues)

            graphicsDevice.SetRenderTarget(ScreenManager.ScreenEffects.InterfaceGlow.GlowSource);

            DrawEnemies(true);
            DrawEnemyLabels(true);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null);
            ScreenManager.DrawMissionTrack(true, currentSelectHudAlpha * MissionTrackAlpha);

            DrawCursor(true);
            DrawShipSidebar(true);
            DrawMoneyText(true);
            DrawRevenueText(true);
            DrawLaunchText(true);
            DrawDebrief(true);
            spriteBatch.End();
            
            if (showIntroVideo)
            {
                // An opaque draw with a transparent colour clears the glow under the video
                // rectangle, so the glow does not bleed over the video.
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearClamp, null, null);
                spriteBatch.Draw(ScreenManager.UIDict.Texture, videoRect, new Rectangle?(ScreenManager.Pixel.Location), Color.Transparent);
                spriteBatch.End();
            }

            // A green glow border follows the video's fade.
            if (currentVideoAlpha > .001f)
            {
                int lineSize = (int)(5 * screenScale);
                spriteBatch.Begin();
                ScreenManager.DrawBorderedBox(videoRect.X - lineSize, videoRect.Y - lineSize, videoRect.Width + lineSize * 2, videoRect.Height + lineSize * 2, green * currentVideoAlpha, lineSize, true);
                spriteBatch.End();
            }

            if (characterSelect != null)
            {
                characterSelect.PreDraw(gameTime);
            }

            GraphicsDeviceHelpers.PopRenderTargets(graphicsDevice);
        }

        /// <summary>
        /// Composites the frame. Normals go to the bump-map target, the ship and enemies go into
        /// lightInput, and each light is applied into the lighting target. The starfield,
        /// ambient-tinted lightInput, lighting and HUD are then drawn into FinalScreen, which is
        /// blitted to the restored target under the video and the overlay.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            GraphicsDeviceHelpers.PushRenderTargets(graphicsDevice);

            //draw map normals

            graphicsDevice.SetRenderTarget(ScreenManager.ScreenEffects.Bumpmapping.Normals);
            graphicsDevice.Clear(Color.Transparent);

            DrawEnemyMapNormals();

            //draw light input

            graphicsDevice.SetRenderTarget(lightInput);
            graphicsDevice.Clear(Color.Transparent);

            DrawPlayerShip();
            DrawEnemies(false);

            //apply lights to light input
            graphicsDevice.SetRenderTarget(ScreenManager.ScreenEffects.Bumpmapping.Lighting);
            graphicsDevice.Clear(Color.Transparent);

            // The lighting pass reads the normals from texture slot 1.
            graphicsDevice.Textures[1] = ScreenManager.ScreenEffects.Bumpmapping.Normals;

            foreach (Light ea in ScreenManager.SingleplayerSettings.EnemySelectLights)
            {
                ScreenManager.ScreenEffects.Bumpmapping.DrawLight(ea, lightInput, Camera);
            }

            graphicsDevice.SetRenderTarget(ScreenManager.FinalScreen);
            graphicsDevice.Clear(Color.Black);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.LinearWrap, null, null, null, Camera.transform_horizon3);
            DrawStarfield();
            spriteBatch.End();

            spriteBatch.Begin();
            // The unlit layer is tinted by the ambient colour, so areas without light keep a base
            // brightness.
            spriteBatch.Draw(lightInput, lightInput.Bounds, ScreenManager.SingleplayerSettings.EnemySelectAmbientColor);

            spriteBatch.Draw(ScreenManager.ScreenEffects.Bumpmapping.Lighting, ScreenManager.ScreenEffects.Bumpmapping.Lighting.Bounds, Color.White);
            spriteBatch.End();


            DrawEnemyLabels(false);
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null);
            ScreenManager.DrawMissionTrack(false, currentSelectHudAlpha * MissionTrackAlpha);
            DrawCursor(false);
            DrawShipSidebar(false);
            DrawMoneyText(false);
            DrawRevenueText(false);
            DrawLaunchText(false);
            DrawDebrief(false);
            spriteBatch.End();

            // Targets are restored before FinalScreen is blitted, so the video and overlay draw
            // over the composed map on the original target.
            GraphicsDeviceHelpers.PopRenderTargets(graphicsDevice);

            spriteBatch.Begin();
            spriteBatch.Draw(ScreenManager.FinalScreen, ScreenManager.FinalScreen.Bounds, Color.White);
            spriteBatch.End();

            if (currentVideoLightboxAlpha > .001f)
            {
                spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.LinearClamp, null, null);
                spriteBatch.Draw(ScreenManager.UIDict.Texture, graphicsDevice.Viewport.Bounds, new Rectangle?(ScreenManager.Pixel.Location), Color.Black * currentVideoLightboxAlpha);
                spriteBatch.End();
            }

            if (currentVideoAlpha > .001f)
            {
                int lineSize = (int)(5 * screenScale);

                Texture2D t;
                // Once the player is disposed or stopped, the last frame taken stays on screen
                // during the fade-out.
                if (videoPlayer.IsDisposed || videoPlayer.State == MediaState.Stopped)
                {
                    t = lastVideoTex;
                }
                else
                {
                    t = videoPlayer.GetTexture();
                    lastVideoTex = t;
                }
                if (t != null && !t.IsDisposed)
                {
                    // The frame is centred at native size, and the rectangle is kept for PreDraw's
                    // glow pass on the next frame.
                    videoRect = t.Bounds;
                    videoRect.X = (int)((ScreenManager.ScreenSize.X - t.Bounds.Width) * .5f);
                    videoRect.Y = (int)((ScreenManager.ScreenSize.Y - t.Bounds.Height) * .5f);

                    spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.LinearClamp, null, null);
                    ScreenManager.DrawBorderedBox(videoRect.X - lineSize, videoRect.Y - lineSize, videoRect.Width + lineSize * 2, videoRect.Height + lineSize * 2, Color.White * currentVideoAlpha, lineSize, true);
                    spriteBatch.Draw(t, videoRect, Color.White * currentVideoAlpha);
                    spriteBatch.End();
                }
            }

            if (characterSelect != null)
            {
                characterSelect.Draw(gameTime);
            }
        }
    }
}
