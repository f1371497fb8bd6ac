/*
 * A debrief entry with no text that draws one thin horizontal bar; its Height is the bar's drawn
 * height, so the space it reports matches what it paints.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
    public class DebriefDividerEntry : DebriefEntry
    {
        public override float Height
        {
            get
            {
                return 5 * screenScale;
            }
        }

        public DebriefDividerEntry(float containerWidth, Color glowColor, float y)
            : base (DebriefEntryType.Divider, containerWidth, glowColor, y, null, null)
        {
        }

        public override void Draw(Vector2 boxPos, bool isGlow)
        {
            // The glow pass uses the glow colour and the normal pass uses white; both are scaled
            // by the entry's own and its parent's alpha, so either alpha at zero hides the bar.
            Color col = (isGlow ? glowColor : Color.White) * Alpha * ParentAlpha;

            // The bar is inset by margin on both sides: with containerWidth 200 and margin 10 it
            // is 180 wide.
            Rectangle rect = new Rectangle(
                (int) (boxPos.X + margin),
                (int) (boxPos.Y + y),
                (int) (containerWidth - (margin * 2)),
                (int) (5 * screenScale));

            spriteBatch.Draw(screenManager.UIDict.Texture, rect, screenManager.Pixel.Location, col, 0f, Vector2.Zero, SpriteEffects.None, 0f);
        }
    }
}
