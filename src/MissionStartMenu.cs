/*
 * Runs a menu screen that eases its own opacity value toward full or zero depending on whether
 * another screen has focus. It also looks up its loadout entry once the entries exist. Before the
 * normal draw, it renders its title and entries into the shared interface-glow target.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace Medusa
{
    public class MissionStartMenu : MenuScreen
    {
        /// <summary>
        /// Static handle assigned in the constructor, so it points at the most recently constructed
        /// menu.
        /// </summary>
        public static MissionStartMenu instance;

        private ScreenManager screenManager;
        private SpriteBatch spriteBatch;
        private SpriteFont font;

        private MenuEntry loadoutEntry;
        private Vector2 techTextSize;

        private float currentAlpha;
        private float targetAlpha;

        #region Screen Helpers

        private float screenScale { get { return screenManager.ScreenScale; } }

        private Color green { get { return screenManager.UiGreen; } }

        #endregion

        public MissionStartMenu() : base()
        {
            instance = this;

            screenManager = ScreenManager.instance;
            spriteBatch = screenManager.SpriteBatch;

            font = screenManager.Fonts.VCR_34;
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            if (otherScreenHasFocus)
            {
                targetAlpha = 0;
            }
            else
            {
                targetAlpha = 1;
            }

            // Closes a tenth of the remaining gap each update, with no scaling by elapsed time;
            // from 0 toward 1 it goes 0.1, 0.19, 0.271 and so on.
            currentAlpha += (targetAlpha - currentAlpha) / 10;

            // Scans the entries on every update until one of type SelectLoadout turns up; if none
            // exists, the field stays null and the scan repeats each frame.
            if (loadoutEntry == null)
            {
                foreach (MenuEntry entry in _menuEntries)
                {
                    if (entry.Type == EntryType.SelectLoadout)
                    {
                        loadoutEntry = entry;
                        break;
                    }
                }
            }
        }

        #region Screen Handling

        public override void PreDraw(GameTime gameTime)
        {
            if (this.DoGlowDraw)
            {
                // Pushing here and popping at the end restores whatever render target was active,
                // so the glow pass does not redirect later drawing.
                GraphicsDeviceHelpers.PushRenderTargets(this.ScreenManager.GraphicsDevice);

                this.ScreenManager.GraphicsDevice.SetRenderTarget(this.ScreenManager.ScreenEffects.InterfaceGlow.GlowSource);
                this.ScreenManager.SpriteBatch.Begin();

                this.DrawTitleText(true);

                for (int i = 0; i < this._menuEntries.Count; i++)
                {
                    // Passing true draws each entry's glow variant into the glow source.
                    this._menuEntries[i].Draw(true);
                }

                this.ScreenManager.SpriteBatch.End();

                GraphicsDeviceHelpers.PopRenderTargets(this.ScreenManager.GraphicsDevice);
            }
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
        }

        #endregion
    }
}
