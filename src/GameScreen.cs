using System;
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// One layer of the screen stack. The ScreenManager updates, feeds input to and draws each
	/// screen, and moves it through its on and off transitions.
	/// </summary>
	public abstract class GameScreen
	{
		public enum State
		{
			TransitionOn,
			Active,
			TransitionOff,
			Hidden,
		}

		public ScreenManager ScreenManager { get; set; }

		/// <summary>
		/// A popup leaves the screens below it drawn and updated (though without focus).
		/// </summary>
		public bool IsPopup;

		public bool HasCursor;

		public TimeSpan TransitionOnTime = TimeSpan.Zero;
		public TimeSpan TransitionOffTime = TimeSpan.Zero;

		/// <summary>
		/// 0 when fully on screen, 1 when fully off.
		/// </summary>
		public float TransitionPosition = 1;

		/// <summary>
		/// Strength of the black cover drawn over the screen while it transitions.
		/// </summary>
		public float TransitionBlack;

		public State ScreenState = State.TransitionOn;

		public bool IsExiting;

		public float TransitionAlpha
		{
			get { return 1f - TransitionPosition; }
		}

		public virtual void LoadContent() { }

		public virtual void UnloadContent() { }

		/// <summary>
		/// Slides the screen on or off. A screen that is leaving, or that a full screen above hides,
		/// slides off over TransitionOffTime; a leaving one then drops out of the stack and a hidden
		/// one stops drawing. Any other slides on over TransitionOnTime.
		/// </summary>
		public virtual void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			bool goingOff = IsExiting || coveredByOtherScreen;
			bool sliding = Slide(gameTime, goingOff ? TransitionOffTime : TransitionOnTime, goingOff);

			if (!goingOff)
				ScreenState = sliding ? State.TransitionOn : State.Active;
			else if (sliding || IsExiting)
				ScreenState = State.TransitionOff;
			else
				ScreenState = State.Hidden;

			if (IsExiting && !sliding)
				ScreenManager.RemoveScreen(this);
		}

		/// <summary>
		/// One frame's step of TransitionPosition towards 1 (off) or 0 (on), taking the given time
		/// for the whole way (none: at once). True while the end is not yet reached.
		/// </summary>
		private bool Slide(GameTime gameTime, TimeSpan duration, bool off)
		{
			float step = duration > TimeSpan.Zero ? (float)(gameTime.ElapsedGameTime.TotalSeconds / duration.TotalSeconds) : 1;
			float end = off ? 1 : 0;
			TransitionPosition = off ? Math.Min(end, TransitionPosition + step) : Math.Max(end, TransitionPosition - step);
			return TransitionPosition != end;
		}

		public virtual void HandleInput(InputHelper input, GameTime gameTime) { }

		/// <summary>
		/// Called for every visible screen before any Draw, for drawing into off-screen targets.
		/// </summary>
		public virtual void PreDraw(GameTime gameTime) { }

		public virtual void Draw(GameTime gameTime) { }

		/// <summary>
		/// The screen leaves: it slides off first when it has an off time, else it drops out of the
		/// stack now.
		/// </summary>
		public virtual void ExitScreen()
		{
			if (TransitionOffTime > TimeSpan.Zero)
				IsExiting = true;
			else
				ScreenManager.RemoveScreen(this);
		}
	}
}
