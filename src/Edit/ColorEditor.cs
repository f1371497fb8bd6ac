using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nuclex.UserInterface;
using Nuclex.UserInterface.Controls.Desktop;

namespace Medusa.Edit
{
	/// <summary>
	/// A window that sets the level's ambient or background colour: a swatch, then a red, a green
	/// and a blue bar; a click or drag on a bar sets that channel from 0 at its left end to 1 at
	/// its right.
	/// </summary>
	public class ColorEditor : WindowControl
	{
		private const int BarWidth = 180;
		private const int BarHeight = 20;

		private SpriteBatch spriteBatch = ScreenManager.instance.SpriteBatch;

		private ButtonControl doneButton;

		public EditValueType EditType;

		public Vector4 Value;

		public void AddControls()
		{
			doneButton = new ButtonControl();
			doneButton.Bounds = new UniRectangle(10, 130, BarWidth, 30);
			doneButton.Text = "Done";
			doneButton.Pressed += delegate(object sender, EventArgs e)
			{
				Close();
				Editor.instance_editor.ColorEditor = null;
			};
			Children.Add(doneButton);
		}

		/// <summary>
		/// Screen rectangle of channel i's bar; it follows the window when it is dragged.
		/// </summary>
		private Rectangle Bar(int i)
		{
			Rectangle window = GetAbsoluteBounds();
			return new Rectangle(window.X + 10, window.Y + 50 + i * (BarHeight + 5), BarWidth, BarHeight);
		}

		public void Update()
		{
			MouseState mouse = InputHelper.instance.MouseState;

			if (mouse.LeftButton == ButtonState.Pressed)
			{
				for (int i = 0; i < 3; i++)
				{
					Rectangle bar = Bar(i);
					if (bar.Contains(mouse.X, mouse.Y))
					{
						float value = (mouse.X - bar.X) / (float)(bar.Width - 1);
						if (i == 0)
							Value.X = value;
						else if (i == 1)
							Value.Y = value;
						else
							Value.Z = value;

						// Stops the window from moving while the designer drags along a bar.
						EnableDragging = false;
					}
				}
			}
			else
			{
				EnableDragging = true;
			}

			if (EditType == EditValueType.LEVEL_AMBIENT_COLOR)
				Engine.instance.LevelSection.AmbientColor = Value;
			else
				Engine.instance.LevelSection.BackgroundColor = Value;
		}

		public void Draw()
		{
			Texture2D texture = ScreenManager.instance.UIDict.Texture;
			Rectangle pixel = ScreenManager.instance.Pixel.Location;
			Rectangle window = GetAbsoluteBounds();
			float[] values = { Value.X, Value.Y, Value.Z };
			Color[] colors = { Color.Red, Color.Lime, Color.Blue };

			spriteBatch.Begin();
			spriteBatch.Draw(texture, new Rectangle(window.X + 10, window.Y + 30, BarWidth, 15), pixel, new Color(Value.X, Value.Y, Value.Z));
			for (int i = 0; i < 3; i++)
			{
				Rectangle bar = Bar(i);
				spriteBatch.Draw(texture, bar, pixel, Color.Black);
				spriteBatch.Draw(texture, new Rectangle(bar.X, bar.Y, (int)(bar.Width * values[i]), bar.Height), pixel, colors[i]);
			}
			spriteBatch.End();
		}
	}
}
