/*
 * Draws one bonus objective as a sidebar entry. The row shows its short description and reward,
 * and the hover info box shows a title, the wrapped long description and, if the objective has an
 * artifact class, that artifact's image. The constructor stores both descriptions and then sizes
 * the info box, so infoBoxFont, margin and InfoBoxWidth must already be usable at that point. Both
 * draw methods take isGlow: the glow pass switches to highlight colors and leaves out the image
 * and scanlines.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;

namespace Medusa
{
    public class ShipSidebarBonusEntry : ShipSidebarEntry
    {
        AdditionalObjective objective;

        string longDescription;
        string shortDescription;

        public ShipSidebarBonusEntry(ShipSidebar sidebar , float y , AdditionalObjective objective)
            : base(sidebar, y)
        {
            this.objective = objective;
            longDescription = objective.LongDescription();
            // The leading " -" sets this row apart from ordinary entries when it is drawn in the
            // sidebar list.
            shortDescription = " -" + objective.ShortDescription();
            IsSelectable = true;
            

            SetupInfoBox();
        }

        void SetupInfoBox()
        {
            InfoBoxTitle = objective.DescriptionAndReward();
            InfoBoxText = MiscFunc.textWrap(infoBoxFont, longDescription, InfoBoxWidth - margin * 2, 0.55f * screenScale);
            // Height is top margin, plus the height of a sample title string at 0.8 scale, plus a
            // scaled 30px gap, plus the wrapped body at 0.55 scale, plus bottom margin.
            InfoBoxHeight = margin + infoBoxFont.MeasureString("标题").Y * 0.8f * screenScale + 30 * screenScale + 
                infoBoxFont.MeasureString(InfoBoxText).Y * 0.55f * screenScale + margin; ;
        }

        public override void DrawInfoBox(bool isGlow)
        {
            Color color = (isGlow ? green : Color.White) * sidebar.Alpha;
            Vector2 pos = new Vector2(InfoBoxX, InfoBoxY);
            bool hasImg = objective.ArtifactClass != null;
            int halfTitlePixelSize = (int)(5 * screenScale);

            screenManager.DrawBorderedBox(pos.X, pos.Y, InfoBoxWidth, InfoBoxHeight, color, halfTitlePixelSize, !isGlow);
            if (!isGlow) screenManager.DrawScanlines(pos.X, pos.Y, InfoBoxWidth, InfoBoxHeight, 0.1f, sidebar.Alpha);

            if (hasImg)
            {
                Texture2D img = objective.ArtifactClass.Texture;
                Vector2 imgBound = new Vector2(img.Width, img.Height) * screenScale;
                // The image sits left of the box with a gap of one margin and is centered
                // vertically. For example, with screenScale 1, a 32x32 texture, margin 10 and the
                // box at x=100, the image's x is 58.
                Vector2 imgPos = new Vector2(pos.X - margin - imgBound.X, pos.Y + InfoBoxHeight * 0.5f - imgBound.Y * 0.5f);
                // This bar bridges the gap from the image's right edge to the box, made 4px wider
                // than margin so it overlaps both borders.
                Rectangle connection = new Rectangle((int)(imgPos.X + imgBound.X - 1), (int)(pos.Y + InfoBoxHeight * 0.5f - 2), (int)(margin + 4), halfTitlePixelSize);

                // Only the non-glow pass draws the texture, while the border and connector are
                // drawn in both passes.
                if (!isGlow) spriteBatch.Draw(img, imgPos, null, Color.White * sidebar.Alpha, 0f, Vector2.Zero, screenScale, SpriteEffects.None, 0f);
                screenManager.DrawBorderedBox(imgPos.X, imgPos.Y, imgBound.X, imgBound.Y, color, (int)(5 * screenScale), false);
                spriteBatch.Draw(screenManager.UIDict.Texture, connection, screenManager.Pixel.Location , color);
            }

            spriteBatch.DrawString(infoBoxFont, InfoBoxTitle, pos + new Vector2(margin, margin),
                color, 0, Vector2.Zero, 0.8f * screenScale, SpriteEffects.None, 0f);

            spriteBatch.DrawString(infoBoxFont, InfoBoxText, pos + new Vector2(margin, margin + 60 * screenScale),
            color, 0, Vector2.Zero, 0.55f * screenScale, SpriteEffects.None, 0f);

            DrawInfoBoxBar(isGlow);
        }

        public override void Draw(bool isGlow)
        {
            Color textColor;
            float scale = 0.47f * screenScale;

            // Objectives that cannot be completed are drawn red in the glow pass and half-bright
            // white otherwise.
            if (isGlow)
                textColor = objective.CanBeComplete ? GlowColor : red;
            else
                textColor = objective.CanBeComplete ? Color.White : Color.White * 0.5f;
            textColor *= sidebar.Alpha;
            

            // The short description is drawn on the left and the reward on the right, within the
            // sidebar width minus both margins.
            screenManager.DrawSplitText(sidebar.X + margin, Position.Y, sidebar.Width - margin - marginSide, shortDescription, objective.Reward(), scale, scale, textColor);
        }
    }
}
