/*
 * Base class for menu UI elements. Each element has a screen rectangle, an optional parent, a
 * child list, colors, a z-order and a border, and registers with its menu when constructed.
 * Setting Left, Right, Top or Bottom pins that edge relative to the parent, recomputes the
 * absolute rectangle and cascades to relative children. Initialize pulls the screen manager,
 * textures, font and sprite batch from the parent or menu and must run before Draw. Draw paints
 * the background and border between the OnDrawStart and OnDrawEnd hooks, and most mouse events
 * pass up to the parent unless overridden.
 */
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System;

namespace Medusa
{
    public abstract class ScreenElement
    {
		/// <summary>
		/// Higher values win hit tests in GetScreenElementAt and map to smaller sprite depths in
		/// _xnaDepthIndex.
		/// </summary>
		public enum ZOrder
		{
			Back		= 0,
			Background	= 1,		
			Main		= 500,		
			Popop		= 999,		
			Front		= 1000,		
		};

		public enum ElementPosition
		{
			Absolute,				
			Relative,				
		};
		
		public delegate void EventHandler(ScreenElement elm);

		protected float _alpha = 1f;
		private SpriteFont _font;
		protected Texture2D _texture_background;
		protected Texture2D _texture_border;
		protected ScreenElement _parent;
		protected MenuScreen _menu;
		protected SpriteBatch _batch;
		private bool _initialized;
		protected bool _popup_open;
		protected List<ScreenElement> _elements = new List<ScreenElement>();
		protected ScreenManager ScreenManager;
		
		public Rectangle Region;
		public ZOrder ZIndex = ZOrder.Main;
		/// <summary>
		/// Pinned flags decide which edge anchors the element and whether Width or Height stretches
		/// to fit between two pinned edges.
		/// </summary>
		private bool _fixed_left, _fixed_right;
		private bool _fixed_top, _fixed_bottom;
		private int _left, _right, _top, _bottom;
		public int Border;
		public float Scale = 1.0F;
		public int Roundness = 20;
		public int TabId;
		public bool Visible = true;
		public bool IsSelectable = true;
		public Vector2 BaseOrigin;
		public Color BackgroundColor = new Color(.1f,.1f,.1f,.75f);
		public Color ForegroundColor = new Color(.85f,.85f,.85f,.85f);
		public Color BorderColor = new Color(.1f,.1f,.1f,.75f);
		public ElementPosition Position = ElementPosition.Relative;
		public string Tag, Help;
		public bool IsSelected;
		
		public ReadOnlyCollection<ScreenElement> Elements
		{
			get { return _elements.AsReadOnly(); }
		}

		public ScreenElement Parent
		{
			get { return _parent; }
		}
		
		public int X { get { return this.Region.X; } set { this.Region.X = value; } }
		public int Y { get { return this.Region.Y; } set { this.Region.Y = value; } }
		public int Width {get { return Region.Width; } set { Region.Width = value; }}
		public int Height { get { return Region.Height; } set { Region.Height = value; }}
		
		public int AbsLeft { get{ return this.X; } set{ this.X = value; }}
		/// <summary>
		/// Moves the element and keeps its width. Example: width 50 and AbsRight 200 give X 150.
		/// </summary>
		public int AbsRight { get { return this.X + this.Width; } set { this.X = value - this.Width; } }
		public int AbsTop { get{ return this.Y; } set{ this.Y = value; }}
		public int AbsBottom { get { return this.Y + this.Height; } set { this.Y = value - this.Height; } }
		
		
		public int Left 
		{ 
			get{ return _left; } 
			set
			{
				// Requires a parent, since the parent's width and left edge are read. Example:
				// parent width 400, Right 20 and Left 30 give width 400 - 20 - 30 = 350 and X =
				// parent left + 30.
				_left = value;
				_fixed_left = true;

				if (this._fixed_right)
					this.Width = this._parent.Width - this._right - this._left;

				this.X = this._parent.AbsLeft + value;
				this._relocateChildren();
			}
		}
		
		public int Right 
		{ 
			get{ return _right; } 
			set
			{
				_right = value; 
				_fixed_right = true;

				if (this._fixed_left)
					this.Width = this._parent.Width - this._right - this._left;
				
				// Right is measured inward from the parent's right edge. Example: parent AbsRight
				// 500, width 100 and Right 20 give X 380.
				this.X = this._parent.AbsRight - this.Width - value; 
				this._relocateChildren();
			}
		}
		
		public int Top 
		{ 
			get{ return _top; } 
			set
			{
				_top = value; 
				_fixed_top = true;
				
				// Same stretch rule as Left and Right, applied to Height.
				if (this._fixed_bottom)
					this.Height = this._parent.Height - this._top - this._bottom;
					
				this.Y = this._parent.AbsTop + value;
				this._relocateChildren();
			}
		}
		
		public int Bottom 
		{ 
			get{ return _bottom; } 
			set 
			{
				_bottom = value; 
				_fixed_bottom = true;
				
				if (this._fixed_top)
					this.Height = this._parent.Height - this._top - this._bottom;
				
				// Example: parent AbsBottom 300, height 40 and Bottom 10 give Y 250.
				this.Y = this._parent.AbsBottom - this.Height - value;
				this._relocateChildren();
			}
		}
		
		public SpriteFont Font 
		{ 
			get { return this._font; } 
			set
			{
				this._font = value; 
				
				this.OnFontChanged();
			}
		}
		
		/// <summary>
		/// Checks only direct children. Among visible children containing the point, the highest
		/// ZIndex wins, and the earlier child wins a tie because the comparison is strict. Children
		/// at ZOrder.Back never match, since the starting maximum is Back. Returns this element
		/// when nothing matches.
		/// </summary>
		public ScreenElement GetScreenElementAt(Vector2 position)
		{
			int foundIndex = -1;
			ZOrder maxZIndex = ZOrder.Back;
			
			for (int i = 0 ; i < this._elements.Count ; i++)
			{
				if (this._elements[i].Region.Contains((int)position.X, (int)position.Y)
				    && this._elements[i].Visible
				    && this._elements[i].ZIndex > maxZIndex)
				{
					foundIndex = i;
					maxZIndex = this._elements[i].ZIndex;
				}
			}
			
			if (foundIndex < 0)
				return this;
			
			return this._elements[foundIndex];
		}
		
		protected float _xnaDepthIndex()
		{
			// Maps ZIndex to a sprite depth between 0 and 1: Front gives 0, Main gives 0.5 and
			// Back gives 1.
			return (float)(1000-(int)this.ZIndex)/1000f;
		}
		
		/// <summary>
		/// Reassigning Left and Top (or Right and Bottom where only those are pinned) through their
		/// setters recomputes each relative child's absolute
		/// position after this element moved, and cascades to the child's own children. This also
		/// marks those edges as pinned.
		/// </summary>
		private void _relocateChildren()
		{
			foreach(ScreenElement child in this._elements)
			{
				if(child.Position == ElementPosition.Relative)
				{
					// A relative child never pinned at all falls to the Left and Top branches with
					// its stored offsets, which start at zero. This places it at the parent's
					// top-left and pins it there.
					if (child._fixed_right && !child._fixed_left)
						child.Right = child.Right;
					else
						child.Left = child.Left;

					if (child._fixed_bottom && !child._fixed_top)
						child.Bottom = child.Bottom;
					else
						child.Top = child.Top;
				}
			}
		}
		
		/// <summary>
		/// Inherits the parent's menu and registers with it. The parent's _elements list is not
		/// changed here.
		/// </summary>
		public ScreenElement(ScreenElement parent)
		{
			this._parent = parent;
			this._menu = this._parent._menu;
			this._menu.AddScreenElement(this);
		}
		
		/// <summary>
		/// A parentless element. The Left, Right, Top and Bottom setters read the parent, so they
		/// would throw for it.
		/// </summary>
		public ScreenElement(MenuScreen mnu_scn)
		{
			this._menu = mnu_scn;
			this._menu.AddScreenElement(this);
		}
		
		public int getParentLeft()
		{
			if(Position == ElementPosition.Relative && this._parent != null)
				return _parent.X;
			
			return 0;
		}
		
		public int getParentRight()
		{
			// For a relative element with a parent, returns the parent's Width. Otherwise it
			// returns the configured screen width, which needs ScreenManager and so is valid only
			// after Initialize.
			if(Position == ElementPosition.Relative && this._parent != null)
				return _parent.Width;
			
			return this.ScreenManager.GameConfig.Width;
		}
		
        public float Alpha 
		{
			get { return _alpha; }
			set
			{
				// Clamps to the range 0 to 1. Example: 1.3 becomes 1 and -0.2 becomes 0.
				if(value <= 0f)
					_alpha = 0;
				else if(value >= 1)
					_alpha = 1F;
				else
					_alpha = value;
			}
		}

        public void Initialize()
        {
            // Repeated calls do nothing once the element has initialized.
            if (_initialized)
                return;

			// The screen manager comes from the parent first, then the menu. It throws only when
			// neither exists and none was already set.
			if(_parent != null)
			{
				this.ScreenManager = _parent.ScreenManager;
				
			}else{
				if(_menu != null)
					this.ScreenManager = _menu.ScreenManager;
				else if(this.ScreenManager == null)
					throw new System.SystemException("Invalid Screen Manager");
			}
			
			if(this._texture_background == null)
				this._texture_background = this.ScreenManager.White;
			
			if(this._texture_border == null)
				this._texture_border = this.ScreenManager.White;
			
			// Assigning through Font runs OnFontChanged, so subclasses such as labels remeasure
			// themselves.
			this.Font = this.ScreenManager.Fonts.TimesNewRoman10;
			this._batch = this.ScreenManager.SpriteBatch;
			
			// Children initialize before this element's OnInitialize hook runs, and the flag is
			// set only after both.
			foreach(ScreenElement elm in _elements)
				elm.Initialize();
			
			this.OnInitialize();
			
			this._initialized = true;
        }
		
		public virtual void Update(GameTime gameTime){}

        /// <summary>
        /// Only issues sprite batch draws, so the caller must have begun the batch. _batch stays
        /// null until Initialize.
        /// </summary>
        public void Draw()
        {
			this.OnDrawStart();
			
			Rectangle rectBack = new Rectangle(this.Region.X,
			                                   this.Region.Y,
			                                   this.Region.Width,
			                                   this.Region.Height);
			
			this._batch.Draw(this._texture_background, rectBack, this.BackgroundColor);
			
			if(this.Border != 0)
			{
				// Four strips that each cover one corner, with no overlap. Example: 100x50 with
				// Border 2 gives top (X, Y, 98, 2), left (X, Y+2, 2, 48), bottom (X+2, Y+48, 98,
				// 2) and right (X+98, Y, 2, 48).
				this._batch.Draw(this._texture_border, new Rectangle(this.Region.X, this.Region.Y, this.Region.Width - this.Border, this.Border), this.BorderColor);
				this._batch.Draw(this._texture_border, new Rectangle(this.Region.X, this.Region.Y + this.Border, this.Border, this.Region.Height - this.Border), this.BorderColor);
				this._batch.Draw(this._texture_border, new Rectangle(this.Region.X + this.Border, this.Region.Y + this.Region.Height - this.Border, this.Region.Width - this.Border, this.Border), this.BorderColor);
				this._batch.Draw(this._texture_border, new Rectangle(this.Region.X + this.Region.Width - this.Border, this.Region.Y, this.Border, this.Region.Height - this.Border), this.BorderColor);
			}
			
			this.OnDrawEnd();
    	}
		
		/// <summary>
		/// Only notifies the subtree; children's Font values are not changed.
		/// </summary>
		public virtual void OnFontChanged()
		{
			foreach(ScreenElement child in this._elements)
				child.OnFontChanged();
		}
		
		public virtual void OnInitialize(){}
		
		public virtual void OnDrawStart(){}
		
		public virtual void OnDrawEnd(){}
		
		public virtual void OnPopupClose()
		{
			this._popup_open = false;
		}
		
		public virtual void OnPopup()
		{
			// Closes popups on every element registered in the menu, including this one, before
			// marking this one open.
			this.CloseAllPopups();
			this._popup_open = true;
		}
		
		protected void CloseAllPopups()
		{
			foreach(ScreenElement child in this._menu._screenElements)
				child.OnPopupClose();
		}
		
		public virtual void OnClick(MouseState mouse_state)
		{
			// Unhandled clicks and other mouse events pass to the parent and on up the chain until
			// an element without a parent.
			if(this._parent != null)
				this._parent.OnClick(mouse_state);
		}
		
		public virtual void OnDClick(MouseState mouse_state)
		{
			if(this._parent != null)
				this._parent.OnDClick(mouse_state);
		}
		
		public virtual void OnMouseEnter(MouseState mouse_state)
		{
			if(this._parent != null)
				this._parent.OnMouseEnter(mouse_state);
		}
		
		public virtual void OnMouseExit(MouseState mouse_state)
		{
			if(this._parent != null)
				this._parent.OnMouseExit(mouse_state);
		}
		
		public virtual void OnMouseDown(MouseState mouse_state)
		{
			if(this._parent != null)
				this._parent.OnMouseDown(mouse_state);
		}
		
		public virtual void OnMouseUp(MouseState mouse_state)
		{
			if(this._parent != null)
				this._parent.OnMouseUp(mouse_state);
		}
		
		/// <summary>
		/// Mouse moves are not passed to the parent.
		/// </summary>
		public virtual void OnMouseMove(MouseState previous_state, MouseState current_state)
		{}
		
		public virtual void OnFirstOption(){}
		public virtual void OnLastOption(){}
		public virtual void OnNextOption(){}
		public virtual void OnPreviousOption(){}
    }
}
