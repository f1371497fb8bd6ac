// Replacement for the Nuclex GUI library (namespace Nuclex.UserInterface.Controls.Desktop): own minimal code written from the game's calls.
// Draggable window with a title bar, push button, and the vertical slider a list scrolls with.
using System;
using Microsoft.Xna.Framework;

namespace Nuclex.UserInterface.Controls.Desktop
{
	public class WindowControl : Control
	{
		private const int TitleHeight = 24;

		public string Title = string.Empty;
		/// <summary>While true, dragging the window's own area (not a child) moves it; checked on every move.</summary>
		public bool EnableDragging;
		private Point dragFrom;

		/// <summary>Takes the window off the control it was added to.</summary>
		public void Close()
		{
			if (Parent != null)
			{
				Parent.Children.Remove(this);
			}
		}

		internal override void OnMousePressed(GuiManager gui, Point mouse)
		{
			dragFrom = mouse;
		}

		internal override void OnMouseMoved(GuiManager gui, Point mouse)
		{
			if (EnableDragging)
			{
				Bounds.Location.X.Offset += mouse.X - dragFrom.X;
				Bounds.Location.Y.Offset += mouse.Y - dragFrom.Y;
			}
			dragFrom = mouse;
		}

		internal override void Draw(GuiManager gui, Rectangle bounds)
		{
			gui.DrawBox(bounds, GuiManager.Face, GuiManager.Border);
			Rectangle title = new Rectangle(bounds.X, bounds.Y, bounds.Width, TitleHeight);
			gui.DrawBox(title, GuiManager.Field, GuiManager.Border);
			gui.DrawText(Title, title, GuiManager.TextColor, true);
		}
	}

	/// <summary>Raises Pressed when the mouse button goes down and up again over it.</summary>
	public class ButtonControl : Control
	{
		public string Text = string.Empty;
		public event EventHandler Pressed;
		private bool held;

		internal override void OnMousePressed(GuiManager gui, Point mouse)
		{
			held = true;
		}

		internal override void OnMouseReleased(GuiManager gui, Point mouse, bool inside)
		{
			held = false;
			if (inside && Pressed != null)
			{
				Pressed(this, EventArgs.Empty);
			}
		}

		internal override void Draw(GuiManager gui, Rectangle bounds)
		{
			gui.DrawBox(bounds, held ? GuiManager.Highlight : GuiManager.Face, GuiManager.TextColor);
			gui.DrawText(Text, bounds, GuiManager.TextColor, true);
		}
	}

	/// <summary>Vertical scroll bar: ThumbSize and ThumbPosition are fractions (0 to 1); clicking or dragging moves the thumb.</summary>
	public class VerticalSliderControl : Control
	{
		public float ThumbSize = 1f;
		public float ThumbPosition;

		internal override void OnMousePressed(GuiManager gui, Point mouse)
		{
			OnMouseMoved(gui, mouse);
		}

		internal override void OnMouseMoved(GuiManager gui, Point mouse)
		{
			Rectangle bounds = GetAbsoluteBounds();
			float thumb = bounds.Height * ThumbSize;
			if (bounds.Height > thumb)
			{
				ThumbPosition = MathHelper.Clamp((mouse.Y - bounds.Y - thumb / 2) / (bounds.Height - thumb), 0f, 1f);
			}
		}

		internal override void Draw(GuiManager gui, Rectangle bounds)
		{
			gui.DrawBox(bounds, GuiManager.Field, GuiManager.Border);
			int thumb = (int)(bounds.Height * ThumbSize);
			gui.DrawBox(new Rectangle(bounds.X, bounds.Y + (int)((bounds.Height - thumb) * ThumbPosition), bounds.Width, thumb), GuiManager.Face, GuiManager.Border);
		}
	}
}
