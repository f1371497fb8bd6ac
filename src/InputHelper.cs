/*
 * Reads the keyboard, the mouse and four gamepad slots once per frame, and answers edge queries
 * such as "pressed this frame" by comparing each current state with the one saved on the previous
 * Update. Update must run once per frame before any query. It shifts current states into the
 * last-state fields, reads new ones, tracks double clicks, and moves a software cursor in one of
 * three ways: by thumbstick, by re-centred relative mouse motion while locked, or by copying the
 * mouse position. LoadContent must run before Update, because it captures the viewport that bounds
 * and centres the cursor. The menu helpers combine keyboard, gamepad and mouse checks over these
 * state pairs.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Collections.Generic;
using System;

namespace Medusa
{
    public class InputHelper
    {
        // Singleton instance
        public static InputHelper instance;

        #region Keyboard/GamePad input fields.
        private GamePadState _currentGamePadState;
        private KeyboardState _currentKeyboardState;
        private MouseState _currentMouseState;
        private GamePadState _currentVirtualState;

        private GamePadState _lastGamePadState;
        private KeyboardState _lastKeyboardState;
        private MouseState _lastMouseState;
        private GamePadState _lastVirtualState;


        /// <summary>
        /// When false, Update neither reads nor shifts the keyboard-built virtual gamepad state, so
        /// VirtualState keeps its last value.
        /// </summary>
        private bool _handleVirtualStick;

       public Vector2 OldCursor;
       public Vector2 _cursor;
       /// <summary>
       /// Written by Update as old minus new cursor position, or as centre minus cursor while
       /// locked, in both cases before the cursor is clamped to the viewport.
       /// </summary>
       public Vector2 CursorDelta;

       /// <summary>
       /// Set at the end of each Update from whether the hardware mouse lies inside the viewport;
       /// ShowCursor and the moved test read it.
       /// </summary>
       private bool _cursorIsValid;
       private bool _cursorIsVisible;
       private bool _cursorMoved;

       /// <summary>
       /// Recomputed on every Update, so a value set from outside lasts only until the next Update.
       /// </summary>
       public bool LockCursor;
       public bool LockedCursorGame = false;

       private Sprite _cursorSprite;
       private ScreenManager _manager;
       private Viewport _viewport;

       /// <summary>
       /// One-shot request: the next Update sets OldCursor to the new cursor and clears the flag,
       /// so that frame's CursorDelta is zero when the cursor is not locked.
       /// </summary>
       public bool ResetOldCursor;

       public bool GamepadMode;

       public GamePadCursorControl GamepadCursorControl;

       /// <summary>
       /// Indexed by PlayerIndex 0 to 3 and filled on every Update regardless of CurrentGamepad;
       /// the overloads that take a controlling player read them.
       /// </summary>
       public readonly GamePadState[] CurrentGamePadStates;
       public readonly GamePadState[] LastGamePadStates;
       /// <summary>
       /// An entry becomes true the first time that pad reports connected, and Update never sets it
       /// back to false.
       /// </summary>
       public readonly bool[] GamePadWasConnected;

       //Determines which gamepad controls the GUI
        public int CurrentGamepad = -1;
        /// <summary>
        /// Recounted from zero on each Update.
        /// </summary>
        public int NumConnectedGamepads = 0;
        #endregion

        #region Screen mouseclick input fields.
        // Determines what a double click is. Gets set to true
        // if a second click happens within the time specified
        // and the mouse was not moved.
        bool _dclick = false;

        // The time of the first left click is saved here
        TimeSpan firstClick = new TimeSpan();

        // The interval that determines the double click (1300ms)
        int _dclick_interval = 1300;
        #endregion

        #region Initialization
        // InputHelper class init
        public InputHelper(ScreenManager manager)
        {
            // Registers itself as the shared instance, replacing any earlier one. All states start
            // as defaults with nothing pressed, and the pad arrays get one slot per PlayerIndex
            // value.
            instance = this;
            _currentKeyboardState = new KeyboardState();
            _currentGamePadState = new GamePadState();
            _currentMouseState = new MouseState();
            
            _currentVirtualState = new GamePadState();

            _lastKeyboardState = new KeyboardState();
            _lastGamePadState = new GamePadState();
            _lastMouseState = new MouseState();
            _lastVirtualState = new GamePadState();

            // Save the manager pointer
            _manager = manager;
            _cursorIsVisible = false;
            _cursorMoved = false;
            _cursorIsValid = true;
            _cursor = Vector2.Zero;

            _handleVirtualStick = false;

            GamepadCursorControl = GamePadCursorControl.None;
            CurrentGamePadStates = new GamePadState[4];
            LastGamePadStates = new GamePadState[4];
            GamePadWasConnected = new bool[4];
        }

        public GamePadState GamePadState
        {
            get { return _currentGamePadState; }
        }

        public KeyboardState KeyboardState
        {
            get { return _currentKeyboardState; }
        }

        public MouseState MouseState
        {
            get { return _currentMouseState; }
        }

        public GamePadState VirtualState
        {
            get { return _currentVirtualState; }
        }

        public GamePadState PreviousGamePadState
        {
            get { return _lastGamePadState; }
        }

        public KeyboardState PreviousKeyboardState
        {
            get { return _lastKeyboardState; }
        }

        public MouseState PreviousMouseState
        {
            get { return _lastMouseState; }
        }

        public GamePadState PreviousVirtualState
        {
            get { return _lastVirtualState; }
        }

        /// <summary>
        /// The getter is true only when the cursor is both requested visible and valid, while the
        /// setter changes only the requested visibility, so reading back what was just set can give
        /// false.
        /// </summary>
        public bool ShowCursor
        {
            get { return _cursorIsVisible && _cursorIsValid; }
            set { _cursorIsVisible = value; }
        }

        public bool EnableVirtualStick
        {
            get { return _handleVirtualStick; }
            set { _handleVirtualStick = value; }
        }

        /// <summary>
        /// The software cursor, clamped to the viewport; in locked and thumbstick modes it can
        /// differ from the hardware mouse.
        /// </summary>
        public Vector2 Cursor
        {
            get { return _cursor; }
        }

        public bool IsCursorMoved
        {
            get { return _cursorMoved; }
        }

        public bool IsCursorValid
        {
            get { return _cursorIsValid; }
        }

        // Load/unload any content.
        public void LoadContent()
        {
            // The viewport is stored once here, and CenterMouse, the locked-cursor maths and the
            // clamping in Update all use this stored copy. The hardware mouse and the software
            // cursor then both start at the centre.
            _cursorSprite = new Sprite(_manager.Content.Load<Texture2D>("UI/Misc/cursor"));
            _viewport = _manager.GraphicsDevice.Viewport;
            CenterMouse();
            _cursor = new Vector2(_viewport.Width / 2, _viewport.Height / 2);
            OldCursor = Cursor;
        }

        public void CenterMouse()
        {
            // Integer division of the stored viewport size, so 1280 by 720 centres at (640, 360)
            // and an odd width such as 1279 centres at 639.
            Vector2 _centerPoint = new Vector2(_viewport.Width / 2, _viewport.Height / 2);
            Mouse.SetPosition((int)_centerPoint.X, (int)_centerPoint.Y);
        }
        #endregion

        #region Update and HandleInput
        // Update object
        public void Update(GameTime gameTime)
        {
            // Save current states as last states
            _lastKeyboardState = _currentKeyboardState;
            // Current states become last states before the new reads, so every IsNew* query
            // compares the two most recent Update calls; a second Update in the same frame would
            // make a fresh press look already held.
            _lastGamePadState = _currentGamePadState;
            _lastMouseState = _currentMouseState;
            if (_handleVirtualStick)
                _lastVirtualState = _currentVirtualState;


            // A CurrentGamepad of 0 or below, including the default -1, reads PlayerIndex.One;
            // values 1 to 3 read Two to Four.
            PlayerIndex playerIndex = PlayerIndex.One;

            if (CurrentGamepad > 0)
                playerIndex = (PlayerIndex)CurrentGamepad;

            // Read new current states
            _currentKeyboardState = Keyboard.GetState();
            // Built from the keyboard state read just above, so it reflects this frame's keys.
            if (_handleVirtualStick)
                _currentVirtualState = HandleVirtualStickWin();
            // GamePadDeadZone.None returns raw stick values, so the thumbstick cursor branches
            // below move the cursor for any non-zero reading.
            _currentGamePadState = GamePad.GetState(playerIndex, GamePadDeadZone.None);
            _currentMouseState = Mouse.GetState();

            NumConnectedGamepads = 0;
            // Every slot is polled each frame, and each slot's previous reading is saved first for
            // the per-player edge queries.
            for (int i = 0; i < CurrentGamePadStates.Length; i++)
            {
                LastGamePadStates[i] = CurrentGamePadStates[i];
                CurrentGamePadStates[i] = GamePad.GetState((PlayerIndex)i, GamePadDeadZone.None);

                if (CurrentGamePadStates[i].IsConnected)
                {
                    GamePadWasConnected[i] = true;
                    NumConnectedGamepads++;
                }
            }

            {
                bool editorMode;
                // A missing Engine instance counts as not being in the editor.
                if (!(Engine.instance != null && Engine.instance.GameType == GameType.Editor))
                    editorMode = false;
                else
                    editorMode = true;


                // The mouse is captured and re-centred only outside gamepad mode and the editor,
                // and while the window is active, so switching away releases it on the next
                // Update.
                LockCursor = !GamepadMode && !editorMode && ScreenManager.instance.Game.IsActive;
            }
                

            // Parse mouse button state
            #region Parse mouse behavior.

            //_dclick - Determines if two mouse clicks equal a double click
            // Increments the current click time in gametime and mouse wasn't moved then
            // dclick is true if two clicks happend within the _dclick_interval..
            //
            // The values can be changed final values are:
            // 1300ms Dclick interval
            // no mousemovement
            //
            if (_currentMouseState.LeftButton != _lastMouseState.LeftButton && _currentMouseState.LeftButton == ButtonState.Released)
            {
                //currenttime
                TimeSpan curTime = gameTime.TotalGameTime;

                // is currenttime - firstclick within the set interval
                if (TimeSpan.Compare(curTime.Subtract(firstClick), new TimeSpan(0, 0, 0, 0, _dclick_interval)) <= 0)
                {
                    // A left release within 1300 ms of the previous recorded release, with the
                    // mouse still, sets the flag. For example, releases at 5.0 s and 5.8 s are 0.8
                    // s apart and qualify.
                    _dclick = true;
                }

                // Each release restarts the interval, so further releases keep re-arming it.
                firstClick = gameTime.TotalGameTime;
            }


            //check if the mouse is still in the same spot or not.
            if ((_currentMouseState.X == _lastMouseState.X &&
                _currentMouseState.Y == _lastMouseState.Y))
            {
                // While the mouse stays put, the flag and the stored click time last until 1300 ms
                // have passed since that release, and both are then cleared.
                TimeSpan curTime = gameTime.TotalGameTime;
                if (TimeSpan.Compare(curTime.Subtract(firstClick), new TimeSpan(0, 0, 0, 0, _dclick_interval)) <= 0)
                {

                }
                else
                {
                    _dclick = false;
                    firstClick = TimeSpan.Zero;
                }
            }
            else
            {
                // Any mouse movement clears the flag and the stored click time at once, so a
                // double click needs the mouse to stay still between the clicks.
                _dclick = false;
                firstClick = TimeSpan.Zero;
            }

            // Decide what the mouse thinks is the cursor.
            OldCursor = _cursor;

            // Thumbstick steering takes priority over the mouse: deflection times 600 pixels per
            // second, with Y negated because stick up is positive while screen Y grows downward. A
            // full right push over 1/60 s moves the cursor 10 pixels, and the hardware mouse is
            // moved to match.
            if (GamepadCursorControl == GamePadCursorControl.Right && _currentGamePadState.IsConnected && _currentGamePadState.ThumbSticks.Right != Vector2.Zero)
            {
                _cursor += (_currentGamePadState.ThumbSticks.Right * new Vector2(600, -600) * (float) gameTime.ElapsedGameTime.TotalSeconds);
                Mouse.SetPosition((int) _cursor.X, (int) _cursor.Y);
            }
            else if (GamepadCursorControl == GamePadCursorControl.Left && _currentGamePadState.IsConnected && _currentGamePadState.ThumbSticks.Left != Vector2.Zero)
            {
                // Same as the right-stick branch, but driven by the left stick.
                _cursor += (_currentGamePadState.ThumbSticks.Left * new Vector2(600, -600) * (float) gameTime.ElapsedGameTime.TotalSeconds);
                Mouse.SetPosition((int) _cursor.X, (int) _cursor.Y);
            }
            else if (LockCursor)
            {
                // While locked, the cursor moves by the mouse's offset from the centre scaled by
                // MouseSensitivity. With centre (640, 360), mouse at (650, 360) and sensitivity
                // 0.5, it moves 5 pixels right; the CursorDelta set here is replaced further down.
                Vector2 _centerPoint = new Vector2(_viewport.Width / 2, _viewport.Height / 2);
                CursorDelta = new Vector2(_currentMouseState.X, _currentMouseState.Y) - _centerPoint;
                _cursor += CursorDelta * ScreenManager.instance.GameConfig.MouseSensitivity;
            }
            else
            {
                // Otherwise the cursor simply follows the hardware mouse.
                _cursor.X = (float)_currentMouseState.X;
                _cursor.Y = (float)_currentMouseState.Y;
            }

            if (ResetOldCursor)
            {
                OldCursor = _cursor;
                ResetOldCursor = false;
            }

            if (LockCursor)
            {
                // The mouse goes back to the centre on every locked frame so that the next offset
                // measures only new motion; CursorDelta then holds the offset from the cursor to
                // the centre.
                var centerPoint = new Vector2(_viewport.Width / 2, _viewport.Height / 2);
                Mouse.SetPosition((int)centerPoint.X, (int)centerPoint.Y);

                CursorDelta = centerPoint - _cursor;
            }
            else
            {
                // Old minus new, so moving 10 pixels right gives X = -10.
                CursorDelta = OldCursor - _cursor;
            }

            // Clamping comes after CursorDelta is set, so the delta uses the unclamped position;
            // the range includes the width and height themselves, for example 0 to 1280.
            _cursor.X = MathHelper.Clamp(_cursor.X, 0, _viewport.Width);
            _cursor.Y = MathHelper.Clamp(_cursor.Y, 0, _viewport.Height);

            // Reads _cursorIsValid as left by the previous Update, because validity is recomputed
            // only below.
            if (_cursorIsValid && (OldCursor != _cursor))
                _cursorMoved = true;
            else
                _cursorMoved = false;

            // Validity tests the hardware mouse position read at the start of this Update, not the
            // software cursor.
            if (_viewport.Bounds.Contains(_currentMouseState.X, _currentMouseState.Y))
            {
                _cursorIsValid = true;
            }
            else
            {
                _cursorIsValid = false;
            }
            #endregion
        }

        // Parse keyboard to virtual input 
        private GamePadState HandleVirtualStickWin()
        {
            GamePadState virtualState;
            Vector2 direction = Vector2.Zero;
            List<Buttons> buttons = new List<Buttons>();

            // WASD form a stick direction with W as positive Y, the thumbstick convention;
            // opposite keys cancel, so A and D together give X = 0.
            if (_currentKeyboardState.IsKeyDown(Keys.A))
                direction.X -= 1.0f;

            if (_currentKeyboardState.IsKeyDown(Keys.S))
                direction.Y -= 1.0f;

            if (_currentKeyboardState.IsKeyDown(Keys.D))
                direction.X += 1.0f;

            if (_currentKeyboardState.IsKeyDown(Keys.W))
                direction.Y += 1.0f;

            if (_currentKeyboardState.IsKeyDown(Keys.Space))
                buttons.Add(Buttons.A);

            if (_currentKeyboardState.IsKeyDown(Keys.LeftControl))
                buttons.Add(Buttons.B);

            // Keeps diagonals at unit length: W plus D gives (1, 1), stored as about (0.707,
            // 0.707). A zero direction is left as it is, so no keys means a centred stick.
            if (direction != Vector2.Zero)
                direction.Normalize();

            // Space maps to A and LeftControl to B; the right stick and both triggers are always
            // zero.
            virtualState = new GamePadState(direction, Vector2.Zero, 0, 0, buttons.ToArray());
            return virtualState;
        }

        // Empty virtual input.
        private GamePadState HandleVirtualStickWP7()
        {
            // Always returns a neutral state with centred sticks, no triggers and no buttons.
            List<Buttons> buttons = new List<Buttons>();
            
            Vector2 direction = Vector2.Zero;

            GamePadState virtualState = new GamePadState(direction, Vector2.Zero, 0, 0, buttons.ToArray());
            return virtualState;
        }
        #endregion

        #region Checking for specific output.

        #region Keyboard specific.

        // Check if a key was pressed during this update
        public bool IsNewKeyPress(Keys key)
        {
            // True only on the first Update in which the key is down; holding it gives false
            // afterwards.
            return (_currentKeyboardState.IsKeyDown(key) &&
                    _lastKeyboardState.IsKeyUp(key));
        }

        // Check if a key was released.
        public bool IsNewKeyRelease(Keys key)
        {
            return (_lastKeyboardState.IsKeyDown(key) &&
                    _currentKeyboardState.IsKeyUp(key));
        }
        #endregion

        #region GamePad specific.
        // Check if a button was pressed during this update
        public bool IsNewButtonPress(Buttons button)
        {
            // These overloads read only the pad chosen through CurrentGamepad in Update.
            return (_currentGamePadState.IsButtonDown(button) &&
                    _lastGamePadState.IsButtonUp(button));
        }

        // Check if a button was released during this update
        public bool IsNewButtonRelease(Buttons button)
        {
            return (_lastGamePadState.IsButtonDown(button) &&
                    _currentGamePadState.IsButtonUp(button));
        }

        public bool IsNewButtonPress(Buttons button, int controllingPlayer)
        {
            // -1 means any pad, and the four slots are checked in turn until one reports a new
            // press; other values index the arrays directly, so they must be 0 to 3.
            if (controllingPlayer == -1)
                return IsNewButtonPress(button, 0) || IsNewButtonPress(button, 1) || IsNewButtonPress(button, 2) || IsNewButtonPress(button, 3);
            
            var padIndex = controllingPlayer;

            return (CurrentGamePadStates[padIndex].IsButtonDown(button) && LastGamePadStates[padIndex].IsButtonUp(button));
        }

        public bool IsNewButtonRelease(Buttons button, int controllingPlayer)
        {
            // As with the press overload, -1 checks all four slots and other values must be 0 to
            // 3.
            if (controllingPlayer == -1)
                return IsNewButtonRelease(button, 0) || IsNewButtonRelease(button, 1) || IsNewButtonRelease(button, 2) || IsNewButtonRelease(button, 3);

            var padIndex = controllingPlayer;

            return (CurrentGamePadStates[padIndex].IsButtonUp(button) && LastGamePadStates[padIndex].IsButtonDown(button));
        }
        #endregion

        #region Mouse specific
        public bool IsNewMouseButtonPress(MouseButtons button)
        {
            // Each case compares this frame with the last, so only the Update where the button
            // goes from Released to Pressed counts; unlisted values return false.
            switch (button)
            {
                case (MouseButtons.LeftButton):
                    return (_currentMouseState.LeftButton == ButtonState.Pressed &&
                    _lastMouseState.LeftButton == ButtonState.Released);
                case (MouseButtons.RightButton):
                    return (_currentMouseState.RightButton == ButtonState.Pressed &&
                     _lastMouseState.RightButton == ButtonState.Released);
                case (MouseButtons.MiddleButton):
                    return (_currentMouseState.MiddleButton == ButtonState.Pressed &&
                     _lastMouseState.MiddleButton == ButtonState.Released);
                case (MouseButtons.ExtraButton1):
                    return (_currentMouseState.XButton1 == ButtonState.Pressed &&
                     _lastMouseState.XButton1 == ButtonState.Released);
                case (MouseButtons.ExtraButton2):
                    return (_currentMouseState.XButton2 == ButtonState.Pressed &&
                     _lastMouseState.XButton2 == ButtonState.Released);
                default:
                    return false;
            }
        }

        public bool IsMouseButtonDown(MouseButtons button)
        {
            // A level check that is true on every frame the button is held.
            switch (button)
            {
                case (MouseButtons.LeftButton):
                    return (_currentMouseState.LeftButton == ButtonState.Pressed);
                case (MouseButtons.RightButton):
                    return (_currentMouseState.RightButton == ButtonState.Pressed);
                case (MouseButtons.MiddleButton):
                    return (_currentMouseState.MiddleButton == ButtonState.Pressed);
                case (MouseButtons.ExtraButton1):
                    return (_currentMouseState.XButton1 == ButtonState.Pressed);
                case (MouseButtons.ExtraButton2):
                    return (_currentMouseState.XButton2 == ButtonState.Pressed);
                default:
                    return false;

            }
        }

        /// <summary>
        /// True only in the Update where the button goes from Pressed to Released.
        /// </summary>
        public bool IsNewMouseButtonRelease(MouseButtons button)
        {
            switch (button)
            {
                case (MouseButtons.LeftButton):
                    return (_lastMouseState.LeftButton == ButtonState.Pressed &&
                    _currentMouseState.LeftButton == ButtonState.Released);
                case (MouseButtons.RightButton):
                    return (_lastMouseState.RightButton == ButtonState.Pressed &&
                     _currentMouseState.RightButton == ButtonState.Released);
                case (MouseButtons.MiddleButton):
                    return (_lastMouseState.MiddleButton == ButtonState.Pressed &&
                     _currentMouseState.MiddleButton == ButtonState.Released);
                case (MouseButtons.ExtraButton1):
                    return (_lastMouseState.XButton1 == ButtonState.Pressed &&
                     _currentMouseState.XButton1 == ButtonState.Released);
                case (MouseButtons.ExtraButton2):
                    return (_lastMouseState.XButton2 == ButtonState.Pressed &&
                     _currentMouseState.XButton2 == ButtonState.Released);
                default:
                    return false;
            }
        }
        #endregion

        #region Mixed
        // Menu select a/space/enter
        public bool IsMenuSelect()
        {
            // Gamepad A is read from the primary state pair only, so a press on another slot is
            // not seen here.
            return (IsNewKeyPress(Keys.Space) || IsNewKeyPress(Keys.Enter) ||
            IsNewButtonPress(Buttons.A) || IsNewMouseButtonPress(MouseButtons.LeftButton));
        }


        // Menu pressed a/space/enter
        public bool IsMenuPressed()
        {
            // Unlike IsMenuSelect, this is a level check that is true on every frame one of these
            // inputs is held.
            return (_currentKeyboardState.IsKeyDown(Keys.Space) || _currentKeyboardState.IsKeyDown(Keys.Enter) || _currentGamePadState.IsButtonDown(Buttons.A) || _currentMouseState.LeftButton == ButtonState.Pressed);
        }


        // Menu release a/space/enter
        public bool IsMenuReleased()
        {
            return (IsNewKeyRelease(Keys.Space) || IsNewKeyRelease(Keys.Enter) ||
            IsNewButtonRelease(Buttons.A) || IsNewMouseButtonRelease(MouseButtons.LeftButton));
        }

        // This is used for all key/buttons to cancel actions or menues
        public bool IsMenuCancel()
        {
            // Escape, F11 and B on the primary pad all count as cancel, each only on a new press.
            return (IsNewKeyPress(Keys.Escape) || IsNewKeyPress(Keys.F11) || IsNewButtonPress(Buttons.B));
        }

        public bool IsMenuStart()
        {
            return (IsNewButtonPress(Buttons.Start));
        }

        public bool IsMenuDown()
        {
            return IsMenuKeyboardDown() || IsMenuGamepadDown();
        }

        public bool IsMenuUp()
        {
            return IsMenuKeyboardUp() || IsMenuGamepadUp();
        }

        public bool IsMenuRight()
        {
            return IsMenuKeyboardRight() || IsMenuGamepadRight();
        }

        public bool IsMenuLeft()
        {
            return IsMenuKeyboardLeft() || IsMenuGamepadLeft();
        }

        public bool IsMenuKeyboardDown()
        {
            // Either the key stored under this entry in KeysBinds or the arrow key counts, both
            // edge-triggered.
            return IsNewKeyPress(ScreenManager.instance.KeysBinds["下"].Key) || IsNewKeyPress(Keys.Down);
        }

        public bool IsMenuKeyboardUp()
        {
            return IsNewKeyPress(ScreenManager.instance.KeysBinds["Up"].Key) || IsNewKeyPress(Keys.Up);
        }

        public bool IsMenuKeyboardRight()
        {
            return IsNewKeyPress(ScreenManager.instance.KeysBinds["右"].Key) || IsNewKeyPress(Keys.Right);
        }

        public bool IsMenuKeyboardLeft()
        {
            return IsNewKeyPress(ScreenManager.instance.KeysBinds["左"].Key) || IsNewKeyPress(Keys.Left);
        }

        public bool IsMenuGamepadDown()
        {
            // The thumbstick directions are tested as button flags, so they fire on the frame the
            // stick enters that direction, just as the D-pad does.
            return IsNewButtonPress(Buttons.DPadDown) || IsNewButtonPress(Buttons.LeftThumbstickDown);
        }

        public bool IsMenuGamepadUp()
        {
            return IsNewButtonPress(Buttons.DPadUp) || IsNewButtonPress(Buttons.LeftThumbstickUp);
        }

        public bool IsMenuGamepadRight()
        {
            if (_currentGamePadState.IsButtonDown(Buttons.DPadRight) && _lastGamePadState.IsButtonUp(Buttons.DPadRight))
                return true;

            // The stick counts once, when X first passes 0.7: going from 0.5 to 0.9 fires, and
            // then 0.9 to 0.95 does not. A last value of exactly 0.7 does not fire either, because
            // both tests are strict.
            if (_currentGamePadState.ThumbSticks.Left.X > 0.7f && _lastGamePadState.ThumbSticks.Left.X < 0.7f)
                return true;

            return false;
        }

        public bool IsMenuGamepadLeft()
        {
            if (_currentGamePadState.IsButtonDown(Buttons.DPadLeft) && _lastGamePadState.IsButtonUp(Buttons.DPadLeft))
                return true;

            // Mirror of the right-hand test, using -0.7.
            if (_currentGamePadState.ThumbSticks.Left.X < -0.7f && _lastGamePadState.ThumbSticks.Left.X > -0.7f)
                return true;

            return false;
        }
        #endregion

        public bool IsScreenComponentNext()
        {
            // Tab or the right shoulder button; a Shift+Tab press also satisfies this.
            return (IsNewKeyPress(Keys.Tab) || IsNewButtonPress(Buttons.RightShoulder));
        }

        public bool IsScreenComponentPrevious()
        {
            // Shift counts if it is held when Tab goes down. A new Tab press also
            // satisfies IsScreenComponentNext.
            return (IsNewKeyPress(Keys.Tab) && (_currentKeyboardState.IsKeyDown(Keys.LeftShift) || _currentKeyboardState.IsKeyDown(Keys.RightShift))) ||
                    (IsNewButtonPress(Buttons.LeftShoulder));
        }

        public bool IsMenuOptionNext()
        {
            // Accepts the gamepad, the arrow keys and the fixed S and W keys, whereas IsMenuDown
            // and IsMenuUp use KeysBinds.
            return IsMenuGamepadDown() || IsNewKeyPress(Keys.S) || IsNewKeyPress(Keys.Down);
        }

        public bool IsMenuOptionPrevious()
        {
            return IsMenuGamepadUp() || IsNewKeyPress(Keys.W) || IsNewKeyPress(Keys.Up);
        }
        #endregion

        public bool IsDClick()
        {
            // Stays true from the qualifying release until the mouse moves or 1300 ms pass, so
            // callers may see it on several consecutive frames.
            return _dclick;
        }
    }
}
