// Replacement for the Nuclex GUI library (namespace Nuclex.UserInterface): own minimal code written from the game's calls.
// The GUI host: a screen whose desktop holds the control tree, fed by polling the mouse and by the game window's
// TextInput event (which also brings Backspace as '\b'), and drawn with a SpriteBatch as plain boxes and text.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nuclex.UserInterface.Controls;

namespace Nuclex.UserInterface
{
	public class Screen
	{
		/// <summary>Root control; its bounds follow the back buffer size.</summary>
		public readonly Control Desktop = new Control();

		/// <summary>Control that receives typed text, or null.</summary>
		public Control FocusedControl;
	}

	public class GuiManager
	{
		internal static readonly Color Face = new Color(70, 70, 78), Field = new Color(28, 28, 32), Border = Color.Black;
		internal static readonly Color Highlight = new Color(60, 110, 170), TextColor = Color.White;

		public Screen Screen = new Screen();
		public SpriteFont Font;

		private readonly Game game;
		private SpriteBatch spriteBatch;
		private Texture2D pixel;
		private MouseState previousMouse;
		private Control captured;

		public GuiManager(Game game, SpriteFont font)
		{
			this.game = game;
			Font = font;
			game.Window.TextInput += delegate(object sender, TextInputEventArgs e)
			{
				if (Screen.FocusedControl != null)
				{
					Screen.FocusedControl.OnCharacter(this, e.Character);
				}
			};
			previousMouse = Mouse.GetState();
		}

		/// <summary>True when the GUI's font can draw the character.</summary>
		internal bool CanDraw(char c)
		{
			return Font.DefaultCharacter != null || Font.Characters.Contains(c);
		}

		public void Update()
		{
			Viewport viewport = game.GraphicsDevice.Viewport;
			Screen.Desktop.Bounds = new UniRectangle(0, 0, viewport.Width, viewport.Height);

			MouseState mouse = Mouse.GetState();
			Point point = new Point(mouse.X, mouse.Y);
			bool down = mouse.LeftButton == ButtonState.Pressed;
			bool wasDown = previousMouse.LeftButton == ButtonState.Pressed;

			if (down && !wasDown)
			{
				captured = FindControlAt(Screen.Desktop, point);
				Screen.FocusedControl = captured is InputControl ? captured : null;
				if (captured != null)
				{
					captured.OnMousePressed(this, point);
				}
			}
			else if (down && captured != null && mouse.Position != previousMouse.Position)
			{
				captured.OnMouseMoved(this, point);
			}
			else if (!down && wasDown && captured != null)
			{
				Control released = captured;
				captured = null;
				released.OnMouseReleased(this, point, released.GetAbsoluteBounds().Contains(point));
			}

			int wheel = mouse.ScrollWheelValue - previousMouse.ScrollWheelValue;
			if (wheel != 0)
			{
				for (Control c = FindControlAt(Screen.Desktop, point); c != null; c = c.Parent)
				{
					if (c is ListControl)
					{
						((ListControl)c).Scroll(this, -wheel / 120);
						break;
					}
				}
			}
			previousMouse = mouse;
		}

		/// <summary>Topmost control under the point (later children lie above earlier ones); the desktop itself does not count.</summary>
		private static Control FindControlAt(Control parent, Point point)
		{
			for (int i = parent.Children.Count - 1; i >= 0; i--)
			{
				Control child = parent.Children[i];
				if (child.GetAbsoluteBounds().Contains(point))
				{
					return FindControlAt(child, point) ?? child;
				}
			}
			return null;
		}

		public void Draw()
		{
			if (spriteBatch == null)
			{
				spriteBatch = new SpriteBatch(game.GraphicsDevice);
				pixel = new Texture2D(game.GraphicsDevice, 1, 1);
				pixel.SetData(new[] { Color.White });
			}
			spriteBatch.Begin();
			DrawChildren(Screen.Desktop);
			spriteBatch.End();
		}

		private void DrawChildren(Control parent)
		{
			foreach (Control child in parent.Children)
			{
				child.Draw(this, child.GetAbsoluteBounds());
				DrawChildren(child);
			}
		}

		internal void DrawBox(Rectangle bounds, Color fill, Color border)
		{
			spriteBatch.Draw(pixel, bounds, border);
			bounds.Inflate(-1, -1);
			spriteBatch.Draw(pixel, bounds, fill);
		}

		/// <summary>Draws one line of text, vertically centred in the bounds, from their left edge plus a margin or centred.</summary>
		internal void DrawText(string text, Rectangle bounds, Color color, bool centred)
		{
			if (string.IsNullOrEmpty(text))
			{
				return;
			}
			Vector2 size = Font.MeasureString(text);
			float x = centred ? bounds.X + (bounds.Width - size.X) / 2 : bounds.X + 4;
			float y = bounds.Y + (bounds.Height - Font.LineSpacing) / 2;
			spriteBatch.DrawString(Font, text, new Vector2((int)x, (int)y), color);
		}
	}
}
