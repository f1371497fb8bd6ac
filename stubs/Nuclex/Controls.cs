// Replacement for the Nuclex GUI library (namespace Nuclex.UserInterface.Controls): own minimal code written from the game's calls.
// Label, text input, option (check box) and list controls.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Nuclex.UserInterface.Controls.Desktop;

namespace Nuclex.UserInterface.Controls
{
	public class LabelControl : Control
	{
		public string Text = string.Empty;

		internal override void Draw(GuiManager gui, Rectangle bounds)
		{
			gui.DrawText(Text, bounds, GuiManager.TextColor, false);
		}
	}

	/// <summary>One-line text box: typed characters are appended while it has the focus, Backspace removes the last one.</summary>
	public class InputControl : Control
	{
		public string Text = string.Empty;

		internal override void OnCharacter(GuiManager gui, char character)
		{
			if (character == '\b')
			{
				if (Text.Length > 0)
				{
					Text = Text.Substring(0, Text.Length - 1);
				}
			}
			else if (!char.IsControl(character) && gui.CanDraw(character))
			{
				Text += character;
			}
		}

		internal override void Draw(GuiManager gui, Rectangle bounds)
		{
			bool focused = gui.Screen.FocusedControl == this;
			gui.DrawBox(bounds, GuiManager.Field, focused ? GuiManager.Highlight : GuiManager.Border);
			gui.DrawText(focused ? Text + "|" : Text, bounds, GuiManager.TextColor, false);
		}
	}

	/// <summary>Check box with a caption; a click toggles Selected and raises Changed.</summary>
	public class OptionControl : Control
	{
		public string Text = string.Empty;
		public bool Selected;
		public event EventHandler Changed;

		internal override void OnMouseReleased(GuiManager gui, Point mouse, bool inside)
		{
			if (inside)
			{
				Selected = !Selected;
				if (Changed != null)
				{
					Changed(this, EventArgs.Empty);
				}
			}
		}

		internal override void Draw(GuiManager gui, Rectangle bounds)
		{
			Rectangle box = new Rectangle(bounds.X, bounds.Y, bounds.Height, bounds.Height);
			gui.DrawBox(box, GuiManager.Field, GuiManager.Border);
			if (Selected)
			{
				box.Inflate(-4, -4);
				gui.DrawBox(box, GuiManager.Highlight, GuiManager.Highlight);
			}
			gui.DrawText(Text, new Rectangle(box.Right + 2, bounds.Y, bounds.Width - bounds.Height, bounds.Height), GuiManager.TextColor, false);
		}
	}

	public enum ListSelectionMode
	{
		Single,
		Multiple
	}

	/// <summary>
	/// List of text rows, one font line each, scrolled by the slider at its right edge or the mouse wheel. A click on
	/// a row selects it (Single) or toggles it (Multiple) and raises SelectionChanged.
	/// </summary>
	public class ListControl : Control
	{
		public readonly List<string> Items = new List<string>();
		/// <summary>Indexes into Items.</summary>
		public readonly List<int> SelectedItems = new List<int>();
		public ListSelectionMode SelectionMode;
		public readonly VerticalSliderControl Slider = new VerticalSliderControl();
		public event EventHandler SelectionChanged;

		public ListControl()
		{
			Slider.Bounds = new UniRectangle(new UniScalar(1f, -16), 0, 16, new UniScalar(1f, 0));
			Children.Add(Slider);
		}

		private int VisibleRows(GuiManager gui)
		{
			return Math.Max(1, GetAbsoluteBounds().Height / gui.Font.LineSpacing);
		}

		private int FirstRow(GuiManager gui)
		{
			return (int)Math.Round(Slider.ThumbPosition * Math.Max(0, Items.Count - VisibleRows(gui)));
		}

		internal void Scroll(GuiManager gui, int rows)
		{
			int hidden = Items.Count - VisibleRows(gui);
			if (hidden > 0)
			{
				Slider.ThumbPosition = MathHelper.Clamp(Slider.ThumbPosition + (float)rows / hidden, 0f, 1f);
			}
		}

		internal override void OnMousePressed(GuiManager gui, Point mouse)
		{
			int row = FirstRow(gui) + (mouse.Y - GetAbsoluteBounds().Y) / gui.Font.LineSpacing;
			if (row >= Items.Count)
			{
				return;
			}
			if (SelectionMode == ListSelectionMode.Single)
			{
				SelectedItems.Clear();
				SelectedItems.Add(row);
			}
			else if (!SelectedItems.Remove(row))
			{
				SelectedItems.Add(row);
			}
			if (SelectionChanged != null)
			{
				SelectionChanged(this, EventArgs.Empty);
			}
		}

		internal override void Draw(GuiManager gui, Rectangle bounds)
		{
			gui.DrawBox(bounds, GuiManager.Field, GuiManager.Border);
			int visible = VisibleRows(gui);
			Slider.ThumbSize = Items.Count > visible ? (float)visible / Items.Count : 1f;
			int first = FirstRow(gui);
			int height = gui.Font.LineSpacing;
			for (int row = first; row < Items.Count && row < first + visible; row++)
			{
				Rectangle line = new Rectangle(bounds.X + 1, bounds.Y + (row - first) * height, bounds.Width - 2, height);
				if (SelectedItems.Contains(row))
				{
					gui.DrawBox(line, GuiManager.Highlight, GuiManager.Highlight);
				}
				gui.DrawText(Items[row], line, GuiManager.TextColor, false);
			}
		}
	}
}
