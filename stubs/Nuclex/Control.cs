// Replacement for the Nuclex GUI library (namespace Nuclex.UserInterface.Controls): own minimal code written from the game's calls.
// Base of every control: bounds in unified coordinates resolved against the parent, a list of children, and the
// input and drawing hooks the GuiManager calls.
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework;

namespace Nuclex.UserInterface.Controls
{
	public class Control
	{
		/// <summary>A field so that callers can adjust single parts, as in Bounds.Location.X.Offset -= 1.</summary>
		public UniRectangle Bounds;
		public readonly ControlCollection Children;
		public Control Parent { get; internal set; }

		public Control()
		{
			Children = new ControlCollection(this);
		}

		/// <summary>Bounds in screen pixels; the root control resolves against an empty rectangle, so only its offsets count.</summary>
		public Rectangle GetAbsoluteBounds()
		{
			return Bounds.ToAbsolute(Parent == null ? Rectangle.Empty : Parent.GetAbsoluteBounds());
		}

		internal virtual void OnMousePressed(GuiManager gui, Point mouse)
		{
		}

		internal virtual void OnMouseMoved(GuiManager gui, Point mouse)
		{
		}

		internal virtual void OnMouseReleased(GuiManager gui, Point mouse, bool inside)
		{
		}

		internal virtual void OnCharacter(GuiManager gui, char character)
		{
		}

		/// <summary>Draws the control itself; the manager draws its children afterwards, on top.</summary>
		internal virtual void Draw(GuiManager gui, Rectangle bounds)
		{
		}
	}

	/// <summary>Child list that keeps each child's Parent up to date.</summary>
	public class ControlCollection : Collection<Control>
	{
		private readonly Control owner;

		internal ControlCollection(Control owner)
		{
			this.owner = owner;
		}

		protected override void InsertItem(int index, Control item)
		{
			item.Parent = owner;
			base.InsertItem(index, item);
		}

		protected override void RemoveItem(int index)
		{
			this[index].Parent = null;
			base.RemoveItem(index);
		}

		protected override void ClearItems()
		{
			foreach (Control child in this)
			{
				child.Parent = null;
			}
			base.ClearItems();
		}
	}
}
