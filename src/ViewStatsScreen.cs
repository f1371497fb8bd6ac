/*
 * Shows a popup panel of the current campaign's statistics, built as a stack of debrief entries;
 * in arcade mode the revenue and bank rows and their graphs are left out. SetupEntries lays the
 * entries out once, adding each one's height and spacing to size and centre the panel. Update
 * advances only the first unfinished entry per frame, so rows animate in sequence. The first
 * confirm, cancel or start press completes every animation, and the next one closes the screen and
 * un-hides ParentMenu.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Medusa;

namespace Medusa
{
    public class ViewStatsScreen : GameScreen
    {
        private SpriteBatch spriteBatch;
        private GraphicsDevice graphicsDevice;

        /// <summary>
        /// Captured at construction, so the panel reflects whichever campaign was current then.
        /// </summary>
        private Campaign campaign;

        private float panelWidth;
        private float panelHeight;

        private Vector2 boxPos;

        private List<DebriefEntry> entries;
        private bool isDebriefAnimationDone;

        /// <summary>
        /// Dereferenced in ExitScreen, so it must be set before the screen exits.
        /// </summary>
        public MenuScreen ParentMenu;

        #region Screen Helpers

        private Color red { get { return ScreenManager.UiRed; } }
        private Color green { get { return ScreenManager.UiGreen; } }
        private Color blue { get { return ScreenManager.UiBlue; } }

        private float screenScale { get { return ScreenManager.ScreenScale; } }
        private Vector2 screenSize { get { return ScreenManager.ScreenSize; } }
        private Vector2 screenCenter { get { return ScreenManager.ScreenCenter; } }

        private float margin { get { return ScreenManager.UiMargin * screenScale; } }

        #endregion

        public ViewStatsScreen()
        {
            this.ScreenManager = ScreenManager.instance;

            spriteBatch = ScreenManager.SpriteBatch;
            graphicsDevice = ScreenManager.GraphicsDevice;

            campaign = ScreenManager.CurrentCampaign;

            panelWidth = 700 * screenScale;

            this.IsPopup = true;

            this.TransitionOffTime = TimeSpan.FromSeconds(0.5);
            this.TransitionOnTime = TimeSpan.FromSeconds(0.5);

            this.SetupEntries();
        }

        private void SetupEntries()
        {
            DebriefEntry entry;

            // Positions are relative to the box top, since each entry is drawn with boxPos; the
            // first row starts one margin inside.
            float entryY = margin;

            entries = new List<DebriefEntry>();

            entry = new DebriefEntry(DebriefEntryType.Text, panelWidth, green, entryY, "时间",
                MiscFunc.ConvertTimeToHoursMinutes(campaign.TotalGameTime, 1));
            entries.Add(entry);
            entryY += entry.Height + entry.Spacing;

            if (!campaign.ArcadeMode)
            {
                entry = new DebriefMoneyEntry(panelWidth, green, entryY, "收入", campaign.TotalRevenue, false, 0f, true, false);
                entries.Add(entry);
                entryY += entry.Height + entry.Spacing;

                entry = new DebriefGraphEntry(campaign.EarningsGraphData, campaign.WaveGraphData, panelWidth, green, entryY, true);
                entries.Add(entry);
                entryY += entry.Height + entry.Spacing;
            }

            entry = new DebriefEntry(DebriefEntryType.Text, panelWidth, green, entryY, "击杀", campaign.Kills.ToString());
            entries.Add(entry);
            entryY += entry.Height + entry.Spacing;

            entry = new DebriefGraphEntry(campaign.KillsGraphData, campaign.WaveGraphData, panelWidth, green, entryY, true);
            entries.Add(entry);
            entryY += entry.Height + entry.Spacing;

            if (!campaign.ArcadeMode)
            {
                entry = new DebriefMoneyEntry(panelWidth, green, entryY, "银行", campaign.Money, false, 0f, true, false);
                entries.Add(entry);
                entryY += entry.Height + entry.Spacing;

                entry = new DebriefGraphEntry(campaign.BankGraphData, campaign.WaveGraphData, panelWidth, green, entryY, true);
                entries.Add(entry);
                // The last non-arcade graph adds only its height, leaving the bottom margin alone
                // below it; in arcade mode the kills graph's spacing stays in before that margin.
                entryY += entry.Height;
            }

            entryY += margin;

            panelHeight = entryY;

            // The box is centred on both axes using the accumulated height.
            boxPos = new Vector2(screenCenter.X - panelWidth * 0.5f,
                screenCenter.Y - panelHeight * 0.5f);
        }

        private void DrawSummaryPanel(bool isGlow)
        {
            Color modColor = (isGlow ? green : Color.White) * TransitionAlpha;

            ScreenManager.DrawBorderedBox(boxPos.X, boxPos.Y, panelWidth, panelHeight, modColor,
                (int)(5 * screenScale), !isGlow);

            SpriteFont titleFont = ScreenManager.Fonts.VCR_28;
            string titleStr = "当前数据";
            float titleScale = 1 * screenScale;
            Vector2 titleTextSize = titleFont.MeasureString(titleStr) * titleScale;
            // The title is centred horizontally and sits one margin above the box.
            Vector2 titlePos = new Vector2(screenCenter.X - titleTextSize.X * 0.5f, boxPos.Y - margin - titleTextSize.Y);

            spriteBatch.DrawString(titleFont, titleStr, titlePos, modColor, 0, Vector2.Zero, titleScale, SpriteEffects.None, 0);

            foreach (DebriefEntry debriefEntry in entries)
            {
                debriefEntry.Draw(boxPos, isGlow);
            }
        }

        #region Screen Handling

        public override void PreDraw(GameTime gameTime)
        {
            GraphicsDeviceHelpers.PushRenderTargets(graphicsDevice);

            graphicsDevice.SetRenderTarget(ScreenManager.ScreenEffects.InterfaceGlow.GlowSource);
            spriteBatch.Begin();

            DrawSummaryPanel(true);

            spriteBatch.End();

            GraphicsDeviceHelpers.PopRenderTargets(graphicsDevice);
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
                SamplerState.LinearWrap, null, null);

            ScreenManager.DrawScreenScanlines(0.05f, TransitionAlpha);
            DrawSummaryPanel(false);

            spriteBatch.End();
        }

        public override void ExitScreen()
        {
            ParentMenu.Hidden = false;

            base.ExitScreen();
        }

        public override void HandleInput(InputHelper input, GameTime gameTime)
        {
            base.HandleInput(input, gameTime);

            if (!isDebriefAnimationDone)
            {
                // The first press finishes every entry's animation at once instead of closing the
                // screen.
                if (input.IsMenuSelect() || input.IsMenuCancel() || input.IsMenuStart())
                {
                    foreach (DebriefEntry entry in entries)
                    {
                        entry.ForceComplete();
                    }

                    isDebriefAnimationDone = true;
                }
            }
            else
            {
                if (input.IsMenuSelect() || input.IsMenuCancel() || input.IsMenuStart())
                {
                    ExitScreen();
                }
            }
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            ScreenManager.UpdateScanlines((float)gameTime.ElapsedGameTime.TotalSeconds, false);

            // Recomputed every frame: it stays true only if no entry is unfinished, so after
            // ForceComplete it remains true.
            isDebriefAnimationDone = true;

            foreach (DebriefEntry entry in entries)
            {
                if (!entry.IsDone)
                {
                    // Only the first unfinished entry advances each frame; the break holds later
                    // rows until it is done.
                    entry.Update();
                    isDebriefAnimationDone = false;
                    break;
                }
            }

            foreach (DebriefEntry entry in entries)
            {
                // Entries fade in and out together with the screen's transition.
                entry.ParentAlpha = TransitionAlpha;
            }
        }

        #endregion
    }
}
