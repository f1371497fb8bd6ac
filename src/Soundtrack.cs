/*
 * Picks and plays the game's music and ambient loops once per frame from the current game state,
 * using an XACT engine and banks it loads itself plus cues taken from the ScreenManager's banks.
 * Update must run every frame: it ticks the audio engine, mutes or restores the music categories,
 * starts or stops the loading, ship, menu and static loops, and finally hands a chosen track name
 * to UseCue. UseCue does nothing until Update has finished once, so music starts on the second
 * Update call. Any failure inside UseCue sets Error, and from then on no track starts again.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Audio;

namespace Medusa
{
    public class Soundtrack
    {
        private const string Amb_ST_PlayerShip = "Amb_ST_PlayerShip";
        private const string Amb_ST_EnemyShip_01 = "Amb_ST_EnemyShip_01";
		const string UI_ST_Menu_StartGame_Loading = "UI_ST_Menu_StartGame_Loading";
        const string None = "";
        const string Silence = "Silence";
        const string Map = "Map";
        const string Title = "Title";
        const string EscapeDeathEffect = "EscapeDeathEffect";
        const string Loadout = "Loadout";
        const string Gameplay = "Gameplay";
        public Cue CurrentCue;
        string CurrentCueName;
        private ScreenManager ScreenManager;
		public string Name;
		public AudioEngine AudEngine;
		public SoundBank SoundBank_Soundtrack;
		public WaveBank WaveBank;
		const string UI_ST_Transmission_Static = "UI_ST_Transmission_Static";
		public AudioCategory MusicCategory;
		public AudioCategory MusicCombatCategory;
		public bool Enabled;
		public bool SeenPlayer;
        public Cue DeathEffect;
        /// <summary>
        /// Multiplies only the combat category in the parameterless SetVolume, e.g. CombatLevel 0.5
        /// with MusicVolume 50 gives 0.5.
        /// </summary>
        public float CombatLevel = 1;
		/// <summary>
		/// Latched by UseCue's catch block and never cleared here, so one failed cue silences the
		/// soundtrack for the rest of the object's life.
		/// </summary>
		public bool Error;

        public Cue MenuAmbient;
        const string UI_ST_Menu_AmbLoop = "UI_ST_Menu_AmbLoop";
        public Cue MenuAmbient2;
        public Cue PlayerShipAmbient;
        public Cue EnemyShipAmbient;
        public Cue LoadingSound;
        public Cue LoadingSound2;
        /// <summary>
        /// Set at the very end of Update, so the UseCue call made during the first Update returns
        /// early.
        /// </summary>
        bool Updated;

        public Soundtrack(ScreenManager ScreenManager)
        {
            this.ScreenManager = ScreenManager;
            Enabled = true;
            this.AudEngine = new AudioEngine("Content\\Music\\MusicSettings.xgs");
            this.SoundBank_Soundtrack = new SoundBank(AudEngine, "Content\\Music\\Music.xsb");
            this.WaveBank = new WaveBank(AudEngine, "Content\\Music\\Music.xwb");
            MusicCategory = AudEngine.GetCategory("Music");
            MusicCombatCategory = AudEngine.GetCategory("Music_Combat");
            // MusicVolume is divided by 50, so a setting of 50 gives category volume 1.0 and 100
            // gives 2.0.
            MusicCategory.SetVolume(ScreenManager.GameConfig.MusicVolume / 50f);
            MusicCombatCategory.SetVolume(ScreenManager.GameConfig.MusicVolume / 50f);
            // These cues are created up front so that Update can read IsStopped and IsPlaying on
            // them without null checks.
            DeathEffect = ScreenManager.SoundBank.GetCue(EscapeDeathEffect);
            MenuAmbient = ScreenManager.SoundBank.GetCue(UI_ST_Menu_AmbLoop);
            LoadingSound = ScreenManager.SoundBank.GetCue(UI_ST_Menu_StartGame_Loading);
            LoadingSound2 = ScreenManager.SoundBank.GetCue("UI_ST_Menu_Cursor");
            PlayerShipAmbient = ScreenManager.SoundBank_Ambient.GetCue(Amb_ST_PlayerShip);
            EnemyShipAmbient = ScreenManager.SoundBank_Ambient.GetCue(Amb_ST_EnemyShip_01);
        }

        /// <summary>
        /// Restores the settings volume; unlike the constructor, the combat category is also scaled
        /// by CombatLevel.
        /// </summary>
        public void SetVolume()
        {
            MusicCategory.SetVolume(ScreenManager.GameConfig.MusicVolume / 50f);
            MusicCombatCategory.SetVolume(CombatLevel * ((ScreenManager.GameConfig.MusicVolume / 50f)));
        }

        /// <summary>
        /// Used with 0 to mute both music categories at once while videos play, the player is dead
        /// or the game has ended.
        /// </summary>
        public void SetVolume(float Volume)
        {
            MusicCategory.SetVolume(Volume);
            MusicCombatCategory.SetVolume(Volume);
        }

        // Tries to start the cue, if it has to be created it does
        public void UseCue(string Name)
        {
            if (!this.Updated) { return; }
            if (Error == true) { return; }
            try
            {
                // A new, non-empty name swaps in a fresh cue; for example, going from "Title" to
                // "Map" fetches and plays "Map". The old cue is only replaced here, not stopped.
                if (CurrentCueName != Name && !string.IsNullOrEmpty(Name))
                {
                    CurrentCue = SoundBank_Soundtrack.GetCue(Name);
                    CurrentCue.Play();
                    CurrentCueName = CurrentCue.Name;
                }
                else if (CurrentCue != null && CurrentCue.IsStopped)
                {
                    // The same name arrives every frame, so a stopped track is restarted with a
                    // new cue, because an XACT cue cannot be played again once it has stopped.
                    CurrentCue = SoundBank_Soundtrack.GetCue(CurrentCueName);
                    CurrentCue.Play();
                }

            }
            catch (Exception ex)
            {
                if(ex.InnerException != null){
                    this.ScreenManager.console.AddErrorToLog(ex.Message + " - " + ex.InnerException.Message.ToString());
                }
                else
                {
                    this.ScreenManager.console.AddErrorToLog(ex.Message);
                }
                Error = true;
            }
        }

        public void Update(GameTime gameTime)
        {
            // The engine is ticked before any cue state is read, so IsStopped and IsPlaying
            // reflect this frame.
            AudEngine.Update();

			// Sets the base volume for the frame; the in-game branch below may override it with
			// mute or with a restore.
			if(EnemySelect.Instance != null && EnemySelect.Instance.videoPlayer != null &&
				!EnemySelect.Instance.videoPlayer.IsDisposed &&EnemySelect.Instance.videoPlayer.State == MediaState.Playing)
			{
				SetVolume(0);
			}
			else if(PlayVideo.Instance != null)
			{
				SetVolume(0);
			}
			else
			{
				SetVolume();
			}

            if (LoadingScreen.Instance != null && !LoadingScreen.Instance.loadfinished)
            {
                // A stopped cue cannot be replayed, so a new one is fetched before Play; the same
                // pattern is used for every loop below.
                if (LoadingSound.IsStopped)
                {
                    LoadingSound = ScreenManager.SoundBank.GetCue(UI_ST_Menu_StartGame_Loading);
                }
                if(!LoadingSound.IsPlaying) LoadingSound.Play();
            }
            else
            {
                // AsAuthored lets the cue end as authored, and the IsStopping check avoids issuing
                // Stop again while it fades.
                if (LoadingSound.IsPlaying && !LoadingSound.IsStopping) LoadingSound.Stop(AudioStopOptions.AsAuthored);
            }
            #region Player space ambient
            try
            {
                // The ship ambient plays only while an Engine with a player exists and the player
                // is not in space mode.
                if (Engine.instance != null && Engine.instance.Player != null && !Engine.instance.Player.CharPlayer.Spacemode)
                {

                    // LoadoutPaid selects the enemy ship loop, and otherwise the player ship loop
                    // plays.
                    if (Engine.instance.LoadoutPaid)
                    {
                        if (EnemyShipAmbient.IsStopped)
                        {
                            EnemyShipAmbient = this.ScreenManager.SoundBank_Ambient.GetCue(Amb_ST_EnemyShip_01);
                        }
                        if (!EnemyShipAmbient.IsPlaying) EnemyShipAmbient.Play();

                    }
                    else
                    {
                        if (PlayerShipAmbient.IsStopped)
                        {
                            PlayerShipAmbient = this.ScreenManager.SoundBank_Ambient.GetCue(Amb_ST_PlayerShip);
                        }
                        if (!PlayerShipAmbient.IsPlaying) PlayerShipAmbient.Play();

                    }
                }
                else
                {
                    // Outside that state both ship loops are cut immediately rather than faded.
                    if (PlayerShipAmbient.IsPlaying) PlayerShipAmbient.Stop(AudioStopOptions.Immediate);
                    if (EnemyShipAmbient.IsPlaying) EnemyShipAmbient.Stop(AudioStopOptions.Immediate);
                }

                // Map ambient
                if (Engine.instance == null && (EnemySelect.Instance == null || EnemySelect.Instance.videoPlayer == null 
					|| EnemySelect.Instance.videoPlayer.IsDisposed || EnemySelect.Instance.videoPlayer.State != MediaState.Playing))
                {
                    // The menu loop plays only when no Engine exists and no enemy-select video is
                    // playing, so it never runs over gameplay or video.
                    if (MenuAmbient.IsStopped)
                    {
                        MenuAmbient = this.ScreenManager.SoundBank.GetCue(UI_ST_Menu_AmbLoop);
                    }
                    if (!MenuAmbient.IsPlaying) MenuAmbient.Play();
                }
                else
                {
                    if (MenuAmbient.IsPlaying) MenuAmbient.Stop(AudioStopOptions.Immediate);
                }
            }
            catch (Exception ex)
            {
                // Errors in the ambient block are only logged and do not set Error, so music
                // selection continues.
                this.ScreenManager.console.AddToLog(ex.Message);
            }
            #endregion

            // The static cue goes to MiscFunc.EaseCue with step 0.1 while a campaign dialog line
            // that is neither intro nor outro is current, and with -0.2 otherwise. MenuAmbient2 is
            // passed by ref so the helper may assign a cue into it.
            if (this.ScreenManager.CurrentCampaign != null && this.ScreenManager.DialogEvents.Count > 0 && 
                !this.ScreenManager.DialogEvents[0].CurrentDialogLine.Intro &&
                !this.ScreenManager.DialogEvents[0].CurrentDialogLine.Outro)
            {
                MiscFunc.EaseCue(null, UI_ST_Transmission_Static, ref MenuAmbient2, 0.1f, true);
            }
            else
            {
                MiscFunc.EaseCue(null, UI_ST_Transmission_Static, ref MenuAmbient2, -0.2f, true);
            }
            if (CryptarkGame.instance_crypt != null && Engine.instance != null)
            {
                // The track is chosen by overrides applied in order: Gameplay, then the last enemy
                // option's MusicTrack if set, then Loadout if the enemy ship is not breached,
                // which wins over both.
                string LastCueName = Gameplay;

                if (ScreenManager.LastEnemyOption != null &&
                    !string.IsNullOrEmpty(ScreenManager.LastEnemyOption.MusicTrack))
                {
                    LastCueName = ScreenManager.LastEnemyOption.MusicTrack;
                }

                if (!CryptarkGame.instance_crypt.EnemyShipBreached)
                {
                    LastCueName = Loadout;
                }

                // These branches decide volume and the death sting. A dead or missing player mutes
                // and pauses it, an ended game mutes, and an active slow-motion death mutes while
                // playing or resuming it.
                if (Engine.instance.Player == null || Engine.instance.Player.State == CharacterState.DEAD)
                {
                    SetVolume(0);
                    if (DeathEffect.IsPlaying)
                    {
                        DeathEffect.Pause();
                    }
                }
                else if (Engine.instance.EndedGame)
                {
                    SetVolume(0);
                }
                else if (CryptarkGame.instance_crypt.SlowmoDeathTime > Engine.instance.Time)
                {
                    SetVolume(0);
                    if (DeathEffect.IsStopped)
                    {
                        DeathEffect = ScreenManager.SoundBank.GetCue(EscapeDeathEffect);
                    }
                    if (!DeathEffect.IsPlaying && !DeathEffect.IsStopping) DeathEffect.Play();
                    else if (DeathEffect.IsPaused)
                    {
                        DeathEffect.Resume();
                    }
                }
                else if (DeathEffect.IsPlaying)
                {
                    // Once slow motion is over, a still-playing death effect is paused and the
                    // settings volume is restored.
                    SetVolume();
                    DeathEffect.Pause();
                }
                else if (Engine.instance.Player == null || Engine.instance.Player.State == CharacterState.DEAD)
                {
                    SetVolume(0);
                }


                // UseCue runs even while muted, so the chosen track keeps playing silently.
                UseCue(LastCueName);
            }
            else
            {
                // Outside gameplay the track is Silence during the enemy-select video, Map while
                // enemy select exists, and Title otherwise.
                string Use = "";
				if (EnemySelect.Instance != null && EnemySelect.Instance.videoPlayer != null 
					&& !EnemySelect.Instance.videoPlayer.IsDisposed && EnemySelect.Instance.videoPlayer.State == MediaState.Playing)
				{
					Use = Silence;
				}
				else if (EnemySelect.Instance != null)
				{
                    Use = Map;
				}
				else
				{
					// Title
					Use = Title;
				}
                UseCue(Use);
            }
			Updated = true;
        }
    }
}
