/*
 * Shows the end-of-campaign debrief: a WIN or LOSE header above a bordered box.
 * ScreenManager.CreateCampaignSummary builds the box's entries once and also returns the box
 * height and position. Each frame DrawSummaryPanel draws the panel twice: PreDraw renders a
 * colored copy into the interface glow source, and Draw renders the white copy over scanlines.
 * Update animates the entries one at a time in list order. In HandleInput, a first confirm or
 * cancel press finishes all animations and a later press leaves the screen.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nuclex.UserInterface.Controls.Desktop;
using ProjectMercury;

namespace Medusa {
    public class GameHistoryScreen : GameScreen {
        /// <summary>
        /// Set to the newest instance on construction and cleared in UnloadContent only if it still
        /// points at this screen, so unloading an older screen does not wipe a newer one.
        /// </summary>
        public static GameHistoryScreen Instance;

        private SpriteBatch spriteBatch;
        private GraphicsDevice graphicsDevice;

        private Color red { get { return ScreenManager.UiRed; } }
        private Color green { get { return ScreenManager.UiGreen; } }
        private Color blue { get { return ScreenManager.UiBlue; } }
        private float screenScale { get { return ScreenManager.ScreenScale; } }
        private Vector2 screenSize { get { return ScreenManager.ScreenSize; } }
        private Vector2 screenCenter { get { return ScreenManager.ScreenCenter; } }
        private float margin { get { return ScreenManager.UiMargin * screenScale; } }
        private Campaign campaign;
        private bool won;

        private float panelWidth;
        private float panelHeight;
        private Vector2 boxPos;
        private List<DebriefEntry> entries;
        private bool isDebriefAnimationDone;

        public GameHistoryScreen(Campaign campaign) {
            Instance = this;

            this.campaign = campaign;
            ScreenManager = ScreenManager.instance;
            spriteBatch = ScreenManager.SpriteBatch;
            graphicsDevice = ScreenManager.GraphicsDevice;

            won = campaign.MothershipBeat;

            panelWidth = 700f * screenScale;
            entries = new List<DebriefEntry>();

            ScreenManager.CreateCampaignSummary(campaign, entries, panelWidth, won, out panelHeight, out boxPos);
        }

        public override void UnloadContent() {
            if (Instance == this) {
                Instance = null;
            }

            base.UnloadContent();
        }

        /// <summary>
        /// Both passes call this: the glow pass colors the box green and the header green on a win
        /// or red on a loss, the normal pass draws everything white, and every entry receives the
        /// same flag.
        /// </summary>
        private void DrawSummaryPanel(bool isGlow) {
            var boxColor = isGlow ? green : Color.White;
            Color stringColor;
            if (won) {
                stringColor = isGlow ? green : Color.White;
            } else {
                stringColor = isGlow ? red : Color.White;
            }
            ScreenManager.DrawBorderedBox(boxPos.X, boxPos.Y, panelWidth, panelHeight, boxColor, (int)(5f * screenScale), !isGlow);

            var font = ScreenManager.Fonts.VCR_28;
            string headerText = won ? "WIN" : "LOSE";

            var textScale = 1f * screenScale;
            var textSize = font.MeasureString(headerText) * textScale;
            // The header is centered on the screen's horizontal center rather than the box's, and
            // sits one margin above the box top; e.g. if margin works out to 20, its bottom edge
            // is 20 units above boxPos.Y.
            var textPos = new Vector2(
                screenCenter.X - (textSize.X / 2f),
                boxPos.Y - margin - textSize.Y);
            spriteBatch.DrawString(
                font,
                headerText,
                textPos,
                stringColor,
                0,
                Vector2.Zero,
                textScale,
                SpriteEffects.None,
                0);

            foreach (var entry in entries) {
                entry.Draw(boxPos, isGlow);
            }
        }

        public override void PreDraw(GameTime gameTime) {
            // The current render targets are pushed and restored afterwards, so switching to the
            // glow source does not disturb the target Draw later renders into.
            GraphicsDeviceHelpers.PushRenderTargets(graphicsDevice);

            graphicsDevice.SetRenderTarget(ScreenManager.ScreenEffects.InterfaceGlow.GlowSource);
            spriteBatch.Begin();

            DrawSummaryPanel(isGlow: true);

            spriteBatch.End();
            GraphicsDeviceHelpers.PopRenderTargets(graphicsDevice);
        }

        public override void Draw(GameTime gameTime) {
            base.Draw(gameTime);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null);

            ScreenManager.DrawScreenScanlines(0.1f, TransitionAlpha);

            DrawSummaryPanel(isGlow: false);

            spriteBatch.End();
        }

        public override void HandleInput(InputHelper input, GameTime gameTime) {
            base.HandleInput(input, gameTime);

            // While entries are still animating, a confirm, cancel or start press force-completes
            // every entry instead of exiting, so the same press never also closes the screen.
            if (!isDebriefAnimationDone) {
                if (input.IsMenuSelect() || input.IsMenuCancel() || input.IsMenuStart()) {
                    foreach (var entry in entries) {
                        entry.ForceComplete();
                    }
                    isDebriefAnimationDone = true;
                } else {
                    return;
                }

            } else if (input.IsMenuSelect() || input.IsMenuCancel() || input.IsMenuStart()) {
                // Clear any remaining dialog events before leaving the screen
                Medusa.ScreenManager.instance.DialogEvents.Clear();

                ExitScreen();
            }
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen) {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
            ScreenManager.UpdateScanlines((float)gameTime.ElapsedGameTime.TotalSeconds, false);

            // Starts by assuming all entries are done, then advances only the first unfinished
            // entry and stops, so entries play one after another; the flag stays true only when
            // every entry reports IsDone.
            isDebriefAnimationDone = true;
            foreach (var entry in entries) {
                if (!entry.IsDone) {
                    entry.Update();
                    isDebriefAnimationDone = false;
                    break;
                }
            }
        }
    }
}
