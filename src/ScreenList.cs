/*
 * Draws a vertical list of text options as tinted bars and tracks which row the shared input
 * cursor hovers over. Size is derived from font measurements, either growing per added option or
 * rebuilt from scratch when initialized or when the font changes. Each draw pass rereads the
 * cursor, tints the row under it, and records a hovered, unpressed row as the selection that
 * SelectedEntry returns.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Medusa
{
    public class ScreenList : ScreenElement
    { 
        /// <summary>
        /// Returns an empty string until some row has been hovered during a draw. After that it
        /// keeps the last hovered row even once the cursor leaves the list.
        /// </summary>
        public string SelectedEntry { get { if (_selected_id < 0) { return ""; } return Options[_selected_id]; } }

        public List<string> Options = new List<string>();
        public Color BackColor = new Color(0.2f, 0.2f, 0.2f, 0.9f);
        public Color FocusColor = new Color(0.8f, 0.8f, 0.8f, 0.9f);
        public Color PressColor = new Color(0.9f, 0.9f, 0.9f, 0.9f);
        public Point Padding = new Point(2,2);

        /// <summary>
        /// Set only in OnDrawEnd, so it updates only while the list is drawn.
        /// </summary>
        private int _selected_id = -1;

        private Texture2D _texture_highlight;

        public ScreenList(ScreenElement parent)
            : base(parent)
        {   
        }

        public override void OnInitialize()
        {
            // Keeps any texture already assigned and falls back to the manager's white texture
            // otherwise.
            if (_texture_highlight == null)
            {
                _texture_highlight = ScreenManager.White;
            }

            resetSize();
        }

        public override void OnDrawEnd()
        {
            float y = this.Y;
            float x = this.X;

            float line_height = 0;

            if (Options.Count > 0)
            {
                // The first option's measured height is used as the row height for every row.
                line_height = Font.MeasureString(Options[0]).Y;
            }

            for (int i = 0; i < Options.Count; i++)
            {
                Rectangle rect = new Rectangle((int)x, (int)(y + i * line_height) + Padding.Y, Width + Padding.X * 2, (int)line_height);
                Point p = new Point((int)ScreenManager._input.Cursor.X, (int)ScreenManager._input.Cursor.Y);
                if (rect.Contains(p))
                {
                    // A held button shows the press tint without changing the selection. Only
                    // hovering with no button down updates _selected_id.
                    if (ScreenManager._input.IsMenuGamepadDown() || ScreenManager._input.IsMouseButtonDown(MouseButtons.LeftButton))
                    {
                        _batch.Draw(_texture_highlight, rect, PressColor);
                    }
                    else
                    {
                        _batch.Draw(_texture_highlight, rect, FocusColor);
                        _selected_id = i;
                    }
                }
                else
                {
                    _batch.Draw(_texture_highlight, rect, BackColor);
                }
                
                _batch.DrawString(Font, Options[i], new Vector2(x + Padding.X, y + (i * line_height) + Padding.Y), ForegroundColor, 0f, Vector2.Zero, this.Scale, SpriteEffects.None, _xnaDepthIndex());
            }
        }

        public override void OnFontChanged()
        {
            base.OnFontChanged();
            resetSize();
        }

        public void Add(string opt)
        {
            this.Options.Add(opt);
            Vector2 measure = Font.MeasureString(opt);
            int width = (int)measure.X + Padding.X * 2;
            if (width > this.Width)
            {
                Width = (int)width;
            }
            // Height grows by each option's measured height, while width only ever widens to the
            // widest option.
            Height += (int)measure.Y;
        }

        /// <summary>
        /// Rebuilds the size starting from the padding on both sides. For example, with padding
        /// (2,2) and a single option measuring 40 by 12, this gives a width of 44 and a height of 4
        /// + 12 = 16.
        /// </summary>
        public void resetSize()
        {
            this.Width = Padding.X * 2;
            this.Height = Padding.Y * 2;
            for (int i = 0; i < Options.Count; i++)
            {
                Vector2 measure = Font.MeasureString(Options[i]);
                int width = (int)measure.X + Padding.X * 2;
                if (width > this.Width)
                {
                    Width = (int)width;
                }
                Height += (int)measure.Y;
            }
        }

    }
}
