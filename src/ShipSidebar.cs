/*
 * Builds and runs a vertical, scrollable sidebar of ship entries drawn at a fixed X and width. The
 * owner adds entries with their own Y positions, then calls Update each frame and Draw once for
 * the normal pass and once for the glow pass. When input is enabled, a selection index moves over
 * the entries that are marked selectable. Moving it calls the entry's OnSelected and
 * SetScrollValue, which sets a scroll target that Update eases toward. Every entry's Position
 * reads the sidebar's X and Y, so scrolling moves all rows together.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Medusa {
    public class ShipSidebar {
        /// <summary>
        /// Kept in display order; each entry keeps its own Y, so changing the order does not move
        /// any rows.
        /// </summary>
        private List<ShipSidebarEntry> entries;

        private ScreenManager screenManager;
        private SpriteBatch spriteBatch;
        private EnemyOption enemy;

        private bool inputEnabled;
        /// <summary>
        /// -1 means nothing is selected; SelectedEntry throws while it holds this value.
        /// </summary>
        private int selectedIndex = -1;
        private InputHelper input;

        /// <summary>
        /// The target is set through ScrollY; the current value chases it in Update, and Y exposes
        /// its negation so rows move up as the offset grows.
        /// </summary>
        private float currentYOffset, targetYOffset;
        /// <summary>
        /// Starts at zero, so the first Update with a count entry refreshes the counts at once.
        /// </summary>
        private float nextEnemyCountRefresh;

        public float X, Width;
        public float Alpha = 1f;
        public bool NoThumbstickInput;

        public ShipSidebarTextEntry TechTitleEntry;
        public ShipSidebarTextEntry DroneCountEntry, SentryCountEntry;

		private Color red { get { return screenManager.UiRed; } }
		private Color green { get { return screenManager.UiGreen; } }
		private Color blue { get { return screenManager.UiBlue; } }

        public EnemyOption Enemy { get { return enemy; } }
        public bool InputEnabled { get { return inputEnabled; } }
        public ShipSidebarEntry SelectedEntry { get { return entries[selectedIndex]; } }

        public float ScrollY{ set { targetYOffset = value; } }
        public float Y { get { return -currentYOffset; } }

        public ShipSidebar(EnemyOption enemy, float x, float width) {
            this.enemy = enemy;

            screenManager = ScreenManager.instance;
            spriteBatch = screenManager.SpriteBatch;
            input = InputHelper.instance;

            X = x;
            Width = width;

            entries = new List<ShipSidebarEntry>();
        }

        public ShipSidebarEntry AddEntry(ShipSidebarEntry entry) {
            entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// SelectNext starts from -1, so it lands on the first selectable entry and plays no change
        /// sound.
        /// </summary>
        public void EnableInput() {
            selectedIndex = -1;
            inputEnabled = true;
            SelectNext(false);
            SelectedEntry.OnSelected();
        }

        public void DisableInput() {
            inputEnabled = false;
            selectedIndex = -1;
        }

        /// <summary>
        /// Wraps past the last entry and recurses silently past entries that are not selectable, so
        /// only the first step of a move can make a sound.
        /// </summary>
        public void SelectNext(bool NoSound=false) {
            if (!NoSound && selectedIndex != -1) {
                ScreenManager.instance.PlayUISound("UI_ST_Menu_Change");
            }
            selectedIndex++;
            selectedIndex %= entries.Count;
            if (!entries[selectedIndex].IsSelectable) {
                SelectNext(true);
            }
        }

        /// <summary>
        /// Wraps below zero to the last entry and skips entries that are not selectable. It plays
        /// the change sound on every recursive step.
        /// </summary>
        public void SelectPrevious() {
            ScreenManager.instance.PlayUISound("UI_ST_Menu_Change");
            selectedIndex--;
            if (selectedIndex < 0) selectedIndex += entries.Count;
            if (!entries[selectedIndex].IsSelectable) {
                SelectPrevious();
            }
        }

        public bool IsEntrySelected(ShipSidebarEntry entry) {
            return entries.IndexOf(entry) == selectedIndex;
        }

        // removes the tech entry and its neighbouring entries from the sidebar
        public void RemoveTechAdvances() {
            // Only the first tech entry is handled.
            ShipSidebarTechEntry techEntry = null;
            int techEntryIndex = -1;
            for (int i = 0; i < entries.Count; i++) {
                if (entries[i] is ShipSidebarTechEntry) {
                    techEntry = entries[i] as ShipSidebarTechEntry;
                    techEntryIndex = i;
                    break;
                }
            }
            if (techEntry != null) {
                // Removing the later neighbour first keeps the earlier indices valid. After the
                // earlier neighbour goes, the tech entry shifts to techEntryIndex - 1 and is
                // removed by reference.
                entries.RemoveAt(techEntryIndex + 1);
                entries.RemoveAt(techEntryIndex - 1);
                entries.Remove(techEntry);
                // The entry before the removed block now sits at techEntryIndex - 2, and the rows
                // after it start at techEntryIndex - 1. With the tech entry at 5, entries 4, 5 and
                // 6 go, the old 7 becomes 4, and it restacks below the old 3. The code expects at
                // least two entries before the tech entry.
                ShipSidebarEntry previous = entries[techEntryIndex - 2];
                for (int i = techEntryIndex - 1; i < entries.Count; i++) {
                    ShipSidebarEntry current = entries[i];
                    current.Y = previous.Y + previous.Height + previous.Spacing;
                    previous = current;
                }
            }
        }

        /// <summary>
        /// Returns with no change while no Nemesis instance exists.
        /// </summary>
        public void RefreshEnemyCounts() {
            Nemesis nemesis = Nemesis.instance;
            if (nemesis == null) return;
            Nemesis.GetDroneAndSentryCounts();
            if (DroneCountEntry != null) DroneCountEntry.RightText = Nemesis.Drones.ToString();
            if (SentryCountEntry != null) SentryCountEntry.RightText = Nemesis.Sentries.ToString();
        }

        /// <summary>
        /// Only the first systems entry is reinitialized.
        /// </summary>
        public void ReinitializeSystems() {
            foreach (ShipSidebarEntry e in entries) {
                if (e is ShipSidebarSystemsEntry) {
                    (e as ShipSidebarSystemsEntry).InitializeSystems();
                    break;
                }
            }
        }

        private void HandleInput() {
            bool isDown, isUp;
            // Limits navigation to new presses of the D-pad or the arrow keys, instead of the menu
            // helpers that also accept the thumbstick.
            if (NoThumbstickInput) {
                if (input.GamepadMode) {
                    isDown = input.IsNewButtonPress(Buttons.DPadDown);
                    isUp = input.IsNewButtonPress(Buttons.DPadUp);
                } else {
                    isDown = input.IsNewKeyPress(Keys.Down);
                    isUp = input.IsNewKeyPress(Keys.Up);
                }
            } else {
                isDown = input.IsMenuDown();
                isUp = input.IsMenuUp();
            }
            if (isDown) {
                SelectNext(false);
                SelectedEntry.OnSelected();
                SetScrollValue();
            } else if (isUp) {
                SelectPrevious();
                SelectedEntry.OnSelected();
                SetScrollValue();
            }
        }

        public void SetScrollValue() {
            // Scrolls only when the selected row falls below a line 400 scaled units above the
            // screen bottom, adding the overshoot to the current target; a row above 100 scaled
            // units returns the list to the top, and any other row keeps the current target.
            float sidebarMaxY = screenManager.ScreenSize.Y - 400f * screenManager.ScreenScale;
            // SetScrollValue example: with a screen height of 1080 and scale 1, the limit is 680.
            // A row at 750 adds 70 to the target, and a row at 80 resets the target to 0.
            float targetY = SelectedEntry.Position.Y;
            if (targetY > sidebarMaxY) {
                float offsetToScroll = targetY - sidebarMaxY;
                ScrollY = targetYOffset + offsetToScroll;
            } else if (targetY < 100f * screenManager.ScreenScale) {
                ScrollY = 0f;
            } else {
                ScrollY = targetYOffset;
            }
        }

        public void Update(GameTime gameTime) {
            // Closes a tenth of the remaining gap each frame. From 0 toward 100 the offset runs
            // 10, 19, 27.1 and so on, and it never lands exactly on the target.
            currentYOffset += (targetYOffset - currentYOffset) / 10f;

            if (DroneCountEntry != null || SentryCountEntry != null) {
                // Refreshes the counts at most every five seconds of game time, and only if a
                // count entry exists.
                if (nextEnemyCountRefresh < gameTime.TotalGameTime.TotalSeconds) {
                    RefreshEnemyCounts();
                    nextEnemyCountRefresh = (float)gameTime.TotalGameTime.TotalSeconds + 5f;
                }
            }

            if (inputEnabled) {
                // A selected entry that handles its own input takes over navigation. Up and down
                // then do nothing here until that entry passes control back.
                if (selectedIndex != -1 && entries[selectedIndex].HandlesOwnInput) {
                    entries[selectedIndex].HandleInput();
                } else {
                    HandleInput();
                }
            }
            foreach (ShipSidebarEntry entry in entries) {
                entry.Update();
            }
        }

        public void Draw(bool isGlow) {
            Color c = (isGlow ? green : Color.White) * Alpha;
            float imageHeight = 5f * screenManager.ScreenScale;
            if (!isGlow) {
                // backdrop
                spriteBatch.Draw(screenManager.UIDict.Texture, new Rectangle((int)X, 0, (int)Width, (int)screenManager.ScreenSize.Y), screenManager.BlackPixel.Location, Color.White * Alpha * 0.8f);
                screenManager.DrawScanlines(X, 0, Width, screenManager.ScreenSize.Y, 0.1f, Alpha);
            } else {
                // make the middle transparent so the glow can show through
                spriteBatch.End();
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque);
                spriteBatch.Draw(screenManager.UIDict.Texture, new Rectangle((int)X, 0, (int)Width, (int)screenManager.ScreenSize.Y), screenManager.Pixel.Location, Color.Transparent * Alpha * 0.8f);
                spriteBatch.End();
                spriteBatch.Begin(SpriteSortMode.Deferred, null);
            }

            foreach (ShipSidebarEntry entry in entries) {
                entry.Draw(isGlow);
                // The info box is drawn right after its row, so rows drawn later can cover it.
                if (IsEntrySelected(entry)) entry.DrawInfoBox(isGlow);
            }

            // border
            spriteBatch.Draw(screenManager.UIDict.Texture, new Rectangle((int)X, 0, (int)imageHeight, (int)screenManager.ScreenSize.Y), screenManager.Pixel.Location, c);
        }
    }
}
