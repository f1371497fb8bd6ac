/*
 * Boots the game: the constructor reads command-line flags and the saved config to set up the
 * graphics device, time step and registered components, and Initialize queues the opening logo and
 * starts loading game content on a background thread. Each Update and Draw runs the components
 * inside a try block whose errors go to Crash, which logs them, clears all screens and shows a
 * notice before returning to the main menu. MainMenu rebuilds the menu, handles a one-time "-map"
 * launch into a level, shows the changelog once per new version and starts in-game preloading on a
 * fresh thread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Medusa.Edit;
using Microsoft.Xna.Framework.Graphics;
using Nuclex.UserInterface;

namespace Medusa
{   
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class Start : Game
    {
        GraphicsDeviceManager _graphics;
        /// <summary>
        /// 166666 ticks of 100 ns each is 16.6666 ms, one frame at 60 fps.
        /// </summary>
        public static readonly TimeSpan TimeStep = TimeSpan.FromTicks(166666);
        /// <summary>
        /// Holds whichever preload thread was started last; MainMenu replaces the one set by
        /// Initialize.
        /// </summary>
        public Thread preloadThread;
        private class OptimusEnabler
        {
            /// <summary>
            /// Binding is resolved on first call, so a machine without this DLL throws there, which
            /// the constructor catches and writes to the console.
            /// </summary>
            [DllImport("nvapi.dll", EntryPoint = "NvAPI_Initialize")]
            public static extern int NvAPI_Initialize();
        }

        public ScreenManager ScreenManager { get; set; }
        /// <summary>
        /// Static, so the "-map" shortcut and the analytics session start run on the first MainMenu
        /// call only.
        /// </summary>
        private static bool FirstMenu = false;
        private static bool falseFlag = false;

        public Start(string[] args)
        {
            // Reachable, but never executed method to forcefully compile other libraries that the program needs
            if (falseFlag)
            {
                var spriterReader = new BrashMonkeySpriter.Content.SpriterReader();
                var characterMap = new BrashMonkeySpriter.Spriter.CharacterMap();
            }

            _graphics = new GraphicsDeviceManager(this);

            try
            {
                Start.OptimusEnabler.NvAPI_Initialize();
            }
            catch (Exception _ex)
            {
                Console.Out.WriteLine(_ex.ToString());
            }

            ScreenManager = new ScreenManager(this);
            ScreenManager.ExecArgs = args;

            // The back buffer size comes from the saved config; flags below can change full screen
            // but not size.
            _graphics.PreferredBackBufferWidth = ScreenManager.GameConfig.Width;
            _graphics.PreferredBackBufferHeight = ScreenManager.GameConfig.Height;

            // 24 display units per simulation unit, so 48 pixels map to 2 simulation units.
            ConvertUnits.SetDisplayUnitToSimUnitRatio(24);
            IsFixedTimeStep = true;
            // Only checked as the first argument, so it cannot be combined with "-map", which
            // MainMenu also requires first.
            if (args.Length > 0 && args[0] == "-nofixedtimestep")
            {
                IsFixedTimeStep = false;
            }
            // Frame rate is 60 fps
            TargetElapsedTime = TimeSpan.FromTicks(166666);
            IsMouseVisible = false;
            _graphics.SynchronizeWithVerticalRetrace = true;

            _graphics.IsFullScreen = ScreenManager.GameConfig.FullScreen;
            // Cleared before the loop so developer mode can only be switched on by "-dev", never
            // by the saved config.
            ScreenManager.GameConfig.DeveloperMode = false;
            foreach (string arg in args)
            {
                if (arg == "-window")
                {
                    _graphics.IsFullScreen = false;
                }
                else if (arg == "-dev")
                {
                    ScreenManager.GameConfig.DeveloperMode = true;
                }
                else if (arg == "-profile")
                {
                    // Must be set in this loop before the check below that adds the frame rate
                    // counter.
                    ScreenManager.ProfilerMode = true;
                }
            }
            Content.RootDirectory = "Content";

            Components.Add(ScreenManager);
            ScreenManager.GraphicsManager = _graphics;
            Components.Add( new VibrationManager( this ) );
            // Added after the ScreenManager, so the counter draws over the screens.
            if (ScreenManager.ProfilerMode)
                Components.Add(new FrameRateCounter(ScreenManager));
            Window.Title = "Cryptark";

        }

        protected override void Initialize()
        {
            // Run first so the graphics device and components exist before any screen is added.
            base.Initialize();
            // Logo lasts 4 seconds, 0.1 seconds in programmer mode, and is skipped entirely in
            // profiler mode.
            float delay = 4;
            if (!ScreenManager.ProfilerMode)
            {
                if (ScreenManager.GameConfig.ProgrammerMode)
                {
                    delay = 0.1f;
                }
                ScreenManager.AddScreen(new LogoScreen(TimeSpan.FromSeconds(delay)));
            }

            // Game content loads while the logo is showing, at the highest thread priority.
            var work = new ThreadStart(() => { ScreenManager.LoadGameContent(); });
            preloadThread = new Thread(work);
            preloadThread.Priority = ThreadPriority.Highest;
            preloadThread.Start();
            
        }
        public static void Crash(ScreenManager SM,string Type, Exception e)
        {
            // Frame 0 is where the exception was thrown; the line number is 0 when no symbol file
            // is present.
            var st = new StackTrace(e, true);
            var frame = st.GetFrame(0);
            int line = frame.GetFileLineNumber();
            // Points rendering back at the back buffer so the notice is visible even if the crash
            // happened mid-render-target.
            SM.GraphicsDevice.SetRenderTargets(null);
            SM.console.AddErrorToLog("CRASH: " + Type);
            SM.console.AddErrorToLog("Line: " + line + " - " + frame.GetFileName());
            SM.console.AddErrorToLog(e.ToString());
            // Integer division: 52,428,800 bytes is logged as 51200KB.
            long bytes = System.GC.GetTotalMemory(false) / 1024;
            SM.console.AddErrorToLog("Total Memory: " + bytes + "KB");
            SM.console.AddErrorToLog(SM.VersionText);

            SM.console.SendLog();
            SM.RemoveAllScreens();
            SM.AddScreen(new MessageBoxScreen("Error occured - logs sent to developers. Hit 'continue' to keep playing.", false));
            // Once the notice is closed the main menu opens.
            SM.MainMenuWhenEmpty = true;
        }

        protected override bool BeginDraw()
        {
            // Clears the render target stack each frame so a stack left over from a crashed frame
            // does not carry into the next.
            GraphicsDeviceHelpers.ResetRenderTargetStack(this.GraphicsDevice);
            return base.BeginDraw();
        }
        protected override void Draw(GameTime gameTime)
        {
            try
            {
                // Screen effects only begin drawing once content is loaded and they exist and are
                // visible.
                if ((ScreenManager.ScreenEffects != null) && (ScreenManager.ScreenEffects.Visible) && (ScreenManager.GameContentLoaded))
                {
                    ScreenManager.ScreenEffects.BeginDraw();
                }
                base.Draw(gameTime);
            }
            catch (Exception e)
            {
                // With no screens, the exception is swallowed and nothing is logged.
                if (ScreenManager._screens.Count > 0)
                {
                    Crash(ScreenManager, "Drawing", e);
                }
            }

            // Drawn outside the try block, after the screens, so editor errors are not routed to
            // Crash.
            Editor instance_editor = Medusa.Edit.Editor.instance_editor;

            if (instance_editor != null)
            {
                instance_editor.DrawColorEditor();
                instance_editor.DrawDirectionEditor();
            }
        }
        protected override void Update(GameTime gameTime)
        {

            Steamworks.Steam.Update();
            try
            {   
                base.Update(gameTime);
            }
            catch (Exception e)
            {
                // As in Draw, an update error with no screens open is dropped silently.
                if (ScreenManager._screens.Count > 0)
                {
                    Crash(ScreenManager, "Update", e);
                }
            }
            Editor instance_editor = Medusa.Edit.Editor.instance_editor;
            if(instance_editor != null)
            {
                instance_editor.UpdateColorEditor();
                instance_editor.UpdateDirectionEditor();
            }
            // Receives elapsed seconds per frame, about 0.0167 with the fixed time step.
            AnalyticsManager.Instance.Update((float)gameTime.ElapsedGameTime.TotalSeconds);
        }

        /// <summary>
        /// Clears leftover campaign and dialog state before adding the main menu, so a return from
        /// a game or crash starts clean.
        /// </summary>
        public void MainMenu()
        {
            if (ScreenManager.CurrentCampaign != null)
            {
                ScreenManager.CurrentCampaign.DisplayedEvents.Clear();
            }
            ScreenManager.DialogEvents.Clear();
            ScreenManager.LevelTips = null;
            ScreenManager.ScreenEffects.Visible = true;
            MenuScreen ms = MenuScreen.CreateMainMenu();
            ScreenManager.AddScreen(ms);              
            if (!FirstMenu)
            {
                FirstMenu = true;
                // For example, arguments "-map" and a level name load that level directly,
                // provided the name is in the level list.
                if (ScreenManager.ExecArgs.Length > 1 && ScreenManager.ExecArgs[0] == "-map")
                {
                    if (ScreenManager.Levels.Contains(ScreenManager.ExecArgs[1]))
                    {
                        ScreenManager.CurrentCampaign = ScreenManager.Campaigns[0];
                        // The level is played in a copy of that campaign (a new game copies it too), with
                        // one player of the default suit and its start loadout, whose classes are
                        // registered first: the level equips it on its first frame, before the preload
                        // thread below could.
                        ScreenManager.CurrentCampaign = Medusa.Physics.Common.SerializeHelper.CloneObject(ScreenManager.CurrentCampaign);
                        ScreenManager.PreloadInGameContent();
                        PlayerProperties player = new PlayerProperties();
                        ScreenManager.SelectPlayerClass(Classes.CharacterClasses[player.SelectedClassName], player, null);
                        ScreenManager.CurrentCampaign.ActivePlayerProperties.Add(player);
                        ScreenManager.AddScreen(new CryptarkGame(ScreenManager.ExecArgs[1], false));
                    }
                }
                AnalyticsManager.Instance.StartSession();
            }
            // Zero means no version was ever stored, so a first run shows nothing; a stored 1.1
            // with current 1.2 shows the log once.
            if (ScreenManager.GameConfig.LastChangeLogVersion != 0.0f && SingleplayerSettings.Instance.ShowChangeLog && ScreenManager.GameConfig.LastChangeLogVersion != SingleplayerSettings.Instance.CurrentVersion)
            {
                string message = "Changelog - Update " + SingleplayerSettings.Instance.CurrentVersion + "\n" + SingleplayerSettings.Instance.ChangeLog;
                ScreenManager.AddScreen(new MessageBoxScreen(message, true));
            }
            // Saving the current version here keeps the changelog from showing again on later menu
            // visits.
            ScreenManager.GameConfig.LastChangeLogVersion = SingleplayerSettings.Instance.CurrentVersion;
            ScreenManager.SaveConfig();

            // Normal priority, unlike the load in Initialize, since the menu is already
            // interactive.
            var work = new ThreadStart(() => { ScreenManager.PreloadInGameContent();  });
            preloadThread = new Thread(work);
            preloadThread.Priority = ThreadPriority.Normal;
            preloadThread.Start();                        
        }

        // End session
        protected override void OnExiting(Object sender, ExitingEventArgs args)
        {
           // The session ends after the base exit handling runs.
           base.OnExiting(sender, args);
           AnalyticsManager.Instance.EndSession();
        }
    }
}
