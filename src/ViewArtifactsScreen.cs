/*
 * Shows a scrollable popup list of every artifact class sorted by Order, with a recovered-count
 * title, and lets the player move a wrapping selection and open details for unlocked artifacts.
 * The constructor snapshots the list and title text once. HandleInput moves selectedIndex, and
 * Update derives a scroll target from it and eases the scroll offset toward that target. PreDraw
 * (green/red glow into the interface-glow target) and Draw (white with scanlines) then lay out the
 * same items from that offset. Exiting un-hides ParentMenu.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Medusa
{   
    public class ViewArtifactsScreen : GameScreen
    {
        /// <summary>
        /// Set by the constructor and cleared in UnloadContent only while it still refers to this
        /// screen.
        /// </summary>
        public static ViewArtifactsScreen Instance;

        private SpriteBatch spriteBatch;
        private GraphicsDevice graphicsDevice;

        /// <summary>
        /// Sorted by Order, so an item's displayed number is its index plus one.
        /// </summary>
        private List<ArtifactClass> allArtifacts;

        private float itemWidth;
        private float itemHeight;

        /// <summary>
        /// The target comes from the selection in Update; currentScrollOffset trails it and is what
        /// drawing uses.
        /// </summary>
        private float targetScrollOffset;
        private float currentScrollOffset;

        private Texture2D unknownTex;

        /// <summary>
        /// Starts at 0 and is wrapped back into 0..Count-1 by HandleInput after each move.
        /// </summary>
        int selectedIndex;

        private float itemSpacing;
        private float topMargin;

        private string titleText;

        /// <summary>
        /// Dereferenced in ExitScreen, so it must be assigned before the screen can exit.
        /// </summary>
        public MenuScreen ParentMenu;

        #region Screen Helpers

        private Color red { get { return ScreenManager.UiRed; } }
        private Color green { get { return ScreenManager.UiGreen; } }
        private Color blue { get { return ScreenManager.UiBlue; } }
        private Color purple { get { return ScreenManager.UiPurple; } }

        private float screenScale { get { return ScreenManager.ScreenScale; } }
        private Vector2 screenSize { get { return ScreenManager.ScreenSize; } }
        private Vector2 screenCenter { get { return ScreenManager.ScreenCenter; } }

        private float margin { get { return ScreenManager.UiMargin * screenScale; } }

        #endregion

        public ViewArtifactsScreen()
        {
            Instance = this;

            this.ScreenManager = ScreenManager.instance;

            spriteBatch = ScreenManager.SpriteBatch;
            graphicsDevice = ScreenManager.GraphicsDevice;

            // At scale 1 each box is 750x143 and rows are 160 apart, leaving a 17-pixel gap
            // between boxes.
            itemWidth = 750 * screenScale;
            itemHeight = 143 * screenScale;
            itemSpacing = 160 * screenScale;
            topMargin = 200 * screenScale;

            this.IsPopup = true;

            this.TransitionOffTime = TimeSpan.FromSeconds(0.5);
            this.TransitionOnTime = TimeSpan.FromSeconds(0.5);

            allArtifacts = new List<ArtifactClass>();

            foreach (ArtifactClass artifact in Classes.ArtifactClasses.Values)
            {
                allArtifacts.Add(artifact);
            }

            allArtifacts.Sort((a, b) => a.Order.CompareTo(b.Order));
            // Computed once here, so unlocks that happen while the screen is open do not change
            // the count.
            titleText = "ARTIFACTS RECOVERED: " + ScreenManager.Profile.ArtifactSave.UnlockedArtifacts.Count + "/" + allArtifacts.Count;
        }

        public override void LoadContent()
        {
            base.LoadContent();

            unknownTex = ScreenManager.Content.Load<Texture2D>("UI\\artifact-unknown");
        }

        public override void UnloadContent()
        {
            // Clears the handle only if no newer instance has replaced it.
            if (Instance == this)
            {
                Instance = null;
            }

            base.UnloadContent();
        }

        #region Screen Handling

        public override void ExitScreen()
        {
            ParentMenu.Hidden = false;

            base.ExitScreen();
        }

        private void DrawTitle(bool isGlow)
        {
            SpriteFont titleFont = ScreenManager.Fonts.VCR_22;

            float titleScale = 1 * screenScale;

            // Left-aligned with the items and placed 80 scaled pixels above the first one; it
            // scrolls with the list.
            Vector2 titlePos = new Vector2(screenCenter.X - itemWidth * 0.5f, topMargin - 80 * screenScale + currentScrollOffset);

            Color modColor = (isGlow ? green : Color.White) * TransitionAlpha;

            spriteBatch.DrawString(titleFont, titleText, titlePos, modColor, 0, Vector2.Zero, titleScale,
                SpriteEffects.None, 0);
        }

        private void DrawArtifacts(bool isGlow)
        {
            // Never changed inside the loop, so every row is offset by zero.
            float extraOffset = 0;

            for (int i = 0; i < allArtifacts.Count; i++)
            {
                ArtifactClass artClass = allArtifacts[i];

                bool isSelected = (i == selectedIndex);

                // Row y is topMargin + scroll + i*itemSpacing; at scale 1 with no scroll, item 2
                // sits at 200 + 320 = 520.
                Vector2 itemPos = new Vector2(screenCenter.X - itemWidth * 0.5f, topMargin + currentScrollOffset
                    + i * itemSpacing + extraOffset);

                Color modColor;

                // AccessAll makes every artifact count as unlocked; HandleInput repeats the same
                // test before opening one.
                bool isUnlocked = ScreenManager.GameConfig.AccessAll || (ScreenManager.Profile.ArtifactSave.UnlockedArtifacts.Contains(artClass.File));
                int lineThickness = (int)(5 * screenScale);

                Texture2D tex = isUnlocked ? artClass.Texture : unknownTex;

                // The "00" format pads the number to two digits, so the first item shows "01" and
                // the tenth "10".
                string numberStr = (i + 1).ToString("00");

                SpriteFont numberFont = ScreenManager.Fonts.VCR_22;
                float numberScale = 0.7f * screenScale;

                float numberTextHeight = numberFont.MeasureString(numberStr).Y * numberScale;

                // Text starts one margin to the right of the scaled texture, so a wider texture
                // pushes the text further right.
                Vector2 textPos = new Vector2(itemPos.X + margin + tex.Width * screenScale, itemPos.Y + margin);

                string str;

                if (isUnlocked)
                {
                    modColor = (isGlow ? green : Color.White) * TransitionAlpha;

                    str = artClass.Title;
                }
                else
                {
                    // Locked items glow red rather than green; in the normal pass both are white.
                    modColor = (isGlow ? red : Color.White) * TransitionAlpha;

                    str = artClass.Title;
                }

                if (!isSelected)
                {
                    // Unselected rows are dimmed to 30% so the selected one stands out.
                    modColor = modColor * 0.3f;
                }

                //Draw graphic
                spriteBatch.Draw(tex, itemPos, null, modColor, 0, Vector2.Zero, screenScale, SpriteEffects.None, 0);

                //Draw the name
                spriteBatch.DrawString(numberFont, numberStr + " - " + str, textPos, modColor, 0, Vector2.Zero, numberScale,
                    SpriteEffects.None, 0);

                string additionalText = "";

                if (isSelected)
                {
                    if (isUnlocked)
                    {
                        // The hint sits below the title line, offset by the title's height plus a
                        // quarter margin.
                        Vector2 detailPos = textPos + new Vector2(0, margin * 0.25f + numberTextHeight);

                        additionalText = InputHelper.instance.GamepadMode ? "INFO: " + ScreenManager.SelectButtonText : "INFO: ENTER";
                        spriteBatch.DrawString(numberFont, additionalText, detailPos, modColor, 0, Vector2.Zero, numberScale,
                            SpriteEffects.None, 0);
                    }
                    else if (isUnlocked == false)
                    {
                        Vector2 detailPos;

                        if (isSelected)
                        {
                            detailPos = textPos + new Vector2(0, margin * 0.25f + numberTextHeight);
                            additionalText = artClass.AchievementDescription;
                            // The locked hint is the achievement description passed through
                            // MiscFunc.textWrap with 35.
                            additionalText = MiscFunc.textWrap(additionalText, 35);
                            spriteBatch.DrawString(numberFont, additionalText, detailPos, modColor, 0, Vector2.Zero, numberScale,
                                SpriteEffects.None, 0);
                        }
                    }
                }

                float lineExtraHeight = itemHeight;

                ScreenManager.DrawBorderedBox(itemPos.X, itemPos.Y, itemWidth, lineExtraHeight,
                    modColor, lineThickness, false);

                // Draws a vertical divider at the texture's right edge, lineThickness wide and as
                // tall as the scaled texture, using the pixel region of the UI atlas.
                spriteBatch.Draw(ScreenManager.UIDict.Texture,
                    new Rectangle((int)(itemPos.X + tex.Width * screenScale), (int)(itemPos.Y),
                lineThickness, (int)(tex.Height * screenScale)),
                    new Rectangle?(ScreenManager.Pixel.Location),
                modColor, 0.0f, Vector2.Zero,
                SpriteEffects.None, (float)0);
            }
        }

        public override void PreDraw(GameTime gameTime)
        {
            // Push and pop bracket the glow pass so the previous render target is restored
            // afterwards.
            GraphicsDeviceHelpers.PushRenderTargets(graphicsDevice);

            graphicsDevice.SetRenderTarget(ScreenManager.ScreenEffects.InterfaceGlow.GlowSource);
            spriteBatch.Begin();

            DrawTitle(true);
            DrawArtifacts(true);

            spriteBatch.End();

            GraphicsDeviceHelpers.PopRenderTargets(graphicsDevice);
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // The normal pass draws scanlines, then the same title and items in white.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
                SamplerState.LinearWrap, null, null);

            ScreenManager.DrawScreenScanlines(0.06f, TransitionAlpha);

            DrawTitle(false);
            DrawArtifacts(false);

            spriteBatch.End();
        }

        public override void HandleInput(InputHelper input, GameTime gameTime)
        {
            base.HandleInput(input, gameTime);

            // Exit is requested, but the rest of this method still runs for the current frame.
            if (input.IsMenuCancel())
            {
                ExitScreen();
            }

            if (input.IsMenuDown())
            {
                ScreenManager.PlayUISound("UI_ST_Menu_Change");

                selectedIndex++;
            }

            if (input.IsMenuUp())
            {
                ScreenManager.PlayUISound("UI_ST_Menu_Change");

                selectedIndex--;
            }

            // Wraps the selection: moving up from 0 selects the last item, and moving down from
            // the last selects 0.
            if (selectedIndex < 0)
            {
                selectedIndex = allArtifacts.Count - 1;
            }
            else if (selectedIndex > allArtifacts.Count - 1)
            {
                selectedIndex = 0;
            }

            if (input.IsMenuSelect())
            {
                ArtifactClass selectedArtifact = allArtifacts[selectedIndex];

                // Unlocked artifacts open their detail view; locked ones only play the unavailable
                // sound.
                if (ScreenManager.GameConfig.AccessAll || (ScreenManager.Profile.ArtifactSave.UnlockedArtifacts.Contains(selectedArtifact.File)))
                {
                    ScreenManager.DisplayArtifact(selectedArtifact);
                }
                else
                {
                    ScreenManager.PlayUISound("unavailable");
                }
            }
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // The target puts the selected row at the top, but Math.Max stops the list from rising
            // too far; with 10 items, spacing 160 and height 1080, the floor is -1600+540 = -1060,
            // so index 9 (-1440) clamps to -1060.
            targetScrollOffset = -selectedIndex * itemSpacing;
            targetScrollOffset = Math.Max(targetScrollOffset, -allArtifacts.Count * itemSpacing + screenSize.Y * 0.5f);

            // Moves a twentieth of the remaining distance per update, giving a smooth, frame-rate
            // dependent scroll.
            currentScrollOffset += (targetScrollOffset - currentScrollOffset) / 20;

            ScreenManager.UpdateScanlines((float)gameTime.ElapsedGameTime.TotalSeconds, false);
        }

        #endregion
    }
}
