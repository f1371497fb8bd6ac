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
		/// Runs the transitions; an exiting screen is removed once its off transition ends.
		/// </summary>
		public virtual void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			if (IsExiting)
			{
				ScreenState = State.TransitionOff;
				if (!UpdateTransition(gameTime, TransitionOffTime, 1))
				{
					ScreenManager.RemoveScreen(this);
				}
			}
			else if (coveredByOtherScreen)
			{
				ScreenState = UpdateTransition(gameTime, TransitionOffTime, 1) ? State.TransitionOff : State.Hidden;
			}
			else
			{
				ScreenState = UpdateTransition(gameTime, TransitionOnTime, -1) ? State.TransitionOn : State.Active;
			}
		}

		/// <summary>
		/// Moves TransitionPosition toward its end; returns false once it got there.
		/// </summary>
		private bool UpdateTransition(GameTime gameTime, TimeSpan time, int direction)
		{
			float delta;
			if (time == TimeSpan.Zero)
				delta = 1;
			else
				delta = (float)(gameTime.ElapsedGameTime.TotalMilliseconds / time.TotalMilliseconds);

			TransitionPosition += delta * direction;

			if ((direction < 0 && TransitionPosition <= 0) || (direction > 0 && TransitionPosition >= 1))
			{
				TransitionPosition = MathHelper.Clamp(TransitionPosition, 0, 1);
				return false;
			}
			return true;
		}

		public virtual void HandleInput(InputHelper input, GameTime gameTime) { }

		/// <summary>
		/// Called for every visible screen before any Draw, for drawing into off-screen targets.
		/// </summary>
		public virtual void PreDraw(GameTime gameTime) { }

		public virtual void Draw(GameTime gameTime) { }

		/// <summary>
		/// Starts the off transition; with no off time the screen is removed at once.
		/// </summary>
		public virtual void ExitScreen()
		{
			if (TransitionOffTime == TimeSpan.Zero)
			{
				ScreenManager.RemoveScreen(this);
			}
			else
			{
				IsExiting = true;
			}
		}
	}
}
