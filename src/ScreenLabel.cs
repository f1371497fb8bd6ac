/*
 * A text label whose size follows its title. Setting Title, or a font change, remeasures the text
 * and sets Width and Height. It draws with a transparent background and the title at its top-left
 * corner, at its z-order depth.
 */
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
	public class ScreenLabel : ScreenElement
	{
		private string _title;
		
		public string Title 
		{
			get { return _title; }
			set
			{ 
				this._title = value;
				
				// Until a font is assigned the size is unchanged. The font assignment in
				// Initialize triggers OnFontChanged, which measures it then.
				if (this.Font != null)
				{
					Vector2 rez = this.Font.MeasureString(this._title);
					
					this.Width = (int)rez.X;
					this.Height = (int)rez.Y;
				}
			}
		}
		
		public ScreenLabel (ScreenElement parent, string title = "Untitled") : base(parent)
		{
			this.BackgroundColor = Color.Transparent;
			this.Title = title;
		}

		public override void OnInitialize ()
		{
		}
		
		public override void OnDrawEnd()
		{
			this._batch.DrawString(this.Font, this.Title, new Vector2((float)this.X, (float)this.Y), this.ForegroundColor, 0, Vector2.Zero, this.Scale, SpriteEffects.None, this._xnaDepthIndex());
		}
		
		public override void OnFontChanged()
		{
			base.OnFontChanged();
			
			this.Title = this._title;
		}
	}
}
