/*
 * Serves as the base type for one sidebar row. It holds a Y relative to the sidebar, a selectable
 * flag, an input hand-off flag and the size and placement of an info box. Subclasses override the
 * empty input, update and draw hooks. The sidebar calls those hooks and restacks rows by reading
 * Height and Spacing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Linq;

namespace Medusa {
    public class ShipSidebarEntry {
        protected ShipSidebar sidebar;
        protected float y;

        protected ScreenManager screenManager;
        protected SpriteBatch spriteBatch;
        protected InputHelper input;
        protected SpriteFont infoBoxFont;

		protected EnemyOption enemy { get { return sidebar.Enemy; } }
		protected Color red { get { return screenManager.UiRed; } }
		protected Color green { get { return screenManager.UiGreen; } }
		protected Color blue { get { return screenManager.UiBlue; } }
        protected float screenScale { get { return screenManager.ScreenScale; } }
        protected float margin { get { return screenManager.UiMargin * screenScale; } }
        protected float marginSide { get { return screenManager.UiMarginSides * screenScale; } }

        /// <summary>
        /// Includes the sidebar's scroll offset, so this is a screen position and is what
        /// SetScrollValue tests.
        /// </summary>
        public Vector2 Position { get { return new Vector2(sidebar.X, sidebar.Y + y); } }
        public float Y { get { return y; } set { y = value; } }
        public virtual float Height { get { return 18f * screenManager.ScreenScale; } }
        public virtual float Spacing { get { return 15f * screenManager.ScreenScale; } }

        public bool IsSelectable;

        public string InfoBoxTitle;
        public string InfoBoxText;
        public float InfoBoxWidth, InfoBoxHeight;
        /// <summary>
        /// Puts the box to the left of the sidebar, one margin away.
        /// </summary>
        public float InfoBoxX { get { return sidebar.X - margin - InfoBoxWidth; } }
        public float InfoBoxY {
            get {
                // Centres the box on the row, then clamps it between the top and bottom UI margins
                // plus 80 scaled units. With a scale of 1, a box 200 high for a row centred at 50
                // would start at -50 and is pushed down to the top limit.
                float y = Position.Y - InfoBoxHeight * 0.5f + Height * 0.5f;
                y = Math.Max(screenManager.UiMargin + 80f * screenScale + margin, y);
                y = Math.Min(screenManager.ScreenSize.Y - screenManager.UiMargin - 80f * screenScale - margin - InfoBoxHeight, y);
                return y;
            }
        }

        public bool HandlesOwnInput = false;
        public Color GlowColor;

        public ShipSidebarEntry(ShipSidebar sidebar, float y) {
            this.sidebar = sidebar;
            this.y = y;

            this.screenManager = ScreenManager.instance;
            this.spriteBatch = screenManager.SpriteBatch;
            this.input = InputHelper.instance;
            this.infoBoxFont = screenManager.Fonts.VCR_16;

            InfoBoxWidth = 500f * screenScale;
            InfoBoxHeight = 200f * screenScale;

            GlowColor = green;
        }

        public virtual void HandleInput() {
        }

        public virtual void Update() {
        }

        public virtual void OnSelected() {
            // Overrides that do not call the base method play no hover sound.
            ScreenManager.instance.PlayUISound("UI_ST_Menu_Hover");
        }

        public virtual void DrawInfoBox(bool isGlow) {
        }

        public virtual void DrawInfoBoxBar(bool isGlow) {
            Color barColor = (isGlow ? green : Color.White) * sidebar.Alpha;
            float barHeight = 5f * screenScale;
            // Fills the margin gap between the info box and the sidebar at the row's vertical
            // centre. It reaches one pixel past each side so no seam shows.
            spriteBatch.Draw(screenManager.UIDict.Texture, new Rectangle((int)(sidebar.X - margin - 1), (int)(Position.Y - barHeight * 0.5f + Height * 0.5f), (int)margin + 2, (int)barHeight), screenManager.Pixel.Location, barColor);
        }

        public virtual void Draw(bool isGlow) {
        }
    }
}
