using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// A screen holding a list of menu entries and screen elements.
	/// </summary>
	public class MenuScreen : GameScreen
	{
		public List<MenuEntry> _menuEntries = new List<MenuEntry>();
		public List<ScreenElement> _screenElements = new List<ScreenElement>();

		/// <summary>
		/// The screen that opened this menu.
		/// </summary>
		public GameScreen MenuCaller;

		/// <summary>
		/// Runs when the menu exits.
		/// </summary>
		public Action OnExit;

		/// <summary>
		/// A hidden menu fades its entries out while it stays on the stack.
		/// </summary>
		public bool Hidden;

		public bool Scanlines;

		public bool DoGlowDraw;

		public void AddMenuItem(MenuEntry entry)
		{
			entry.CurrentMenu = this;
			_menuEntries.Add(entry);
		}

		public void AddScreenElement(ScreenElement element)
		{
			_screenElements.Add(element);
		}

		public void CalculatePosition(bool animate)
		{
			throw new NotImplementedException();
		}

		public Vector2 GetMenuEntryPosition(MenuEntry entry)
		{
			throw new NotImplementedException();
		}

		public void DrawTitleText(bool isGlow)
		{
			throw new NotImplementedException();
		}

		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			throw new NotImplementedException();
		}

		public override void Draw(GameTime gameTime)
		{
			throw new NotImplementedException();
		}

		public static MenuScreen CreateMainMenu()
		{
			throw new NotImplementedException();
		}

		public static MenuScreen CreateIngameMenu()
		{
			throw new NotImplementedException();
		}

		public static MenuScreen CreateDeathMenu()
		{
			throw new NotImplementedException();
		}

		public static MenuScreen CreateIngameOptionsMenu(MenuEntry title, Action<MenuScreen> callback)
		{
			throw new NotImplementedException();
		}
	}
}
