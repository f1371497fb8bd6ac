/*
 * Runs a 2D camera whose state is kept in simulation units through ConvertUnits, and builds view
 * matrices in both simulation and display units. The Position, Rotation and TargetZoom setters
 * only set targets. Each frame, Update eases the current values toward those targets, or toward
 * the tracking point. It then adds shake and recoil offsets, finishes any pending teleport and
 * calls SetView to rebuild every matrix. MoveCamera, RotateCamera and Jump2Target change the
 * current values directly, and the screen/world conversions read whatever matrices SetView built
 * last.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
    // A camera class for controling the position, rotation, and zoom of your game view.
    public class Camera2D
    {
        #region Vars
        /// <summary>
        /// Static, so every instance shares it and each constructor call replaces it; the
        /// screen/world conversions read its Viewport.
        /// </summary>
        private static GraphicsDevice _graphics;

        // private variables for the major camera components
        public Vector2 _currentPosition;
        private float _currentRotation;
        public float _currentZoom;
        private float _targetZoom;
        /// <summary>
        /// These limits are applied only inside the Zoom and TargetZoom setters, so changing
        /// MinZoom or MaxZoom later does not re-clamp values already stored.
        /// </summary>
        private float _minZoom = .002f;
        private float _maxZoom = 20f;
        /// <summary>
        /// Position clamping runs only while _minPosition differs from _maxPosition; ResetCamera
        /// sets both to zero, which turns clamping off.
        /// </summary>
        private Vector2 _maxPosition;
        private float _maxRotation;
        private Vector2 _minPosition;
        private float _minRotation;
        private bool _positionTracking;
        public Matrix _projection;
        private bool _rotationTracking;
        private Vector2 _targetPosition;
        private float _targetRotation;
        /// <summary>
        /// Passed to MathHelper.SmoothStep as its amount once per Update, so easing depends on
        /// frame count, not elapsed time. At 0.1 the weight is 0.1²·(3−0.2)=0.028, so zoom 1 toward
        /// target 2 becomes 1.028 in one frame.
        /// </summary>
        public float TargetZoomSpeed = 0.1f;
        private Vector2 _trackingPosition;
        public float MaxFromTrackingPosition; //if set, the tracking position can't get further than this below the camera on Y
        public float _trackingRotation;
        /// <summary>
        /// Half the screen size in simulation units; SetView translates by it last, so the camera
        /// position lands at the screen centre.
        /// </summary>
        public Vector2 _translateCenter;
        private Matrix _view;
        private Matrix _viewProjection;

        // Used to interpolate between camera positions and rotations

        private float _speed = 100f;
        public float SpeedCache = 100f;

        public Matrix CurrentTransform;

        #endregion

        /// <summary>
        /// Shared by all cameras and used only by NextFloat for shake noise.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// transform is the display-unit view and the *_view fields are the simulation-unit views
        /// for parallax layers; SetView shifts only the horizon3 pair, and horizon1 and horizon2
        /// always equal the base view.
        /// </summary>
        public Matrix transform, transform_horizon3, transform_horizon2, transform_horizon1,
               transform_horizon3_view, transform_horizon2_view, transform_horizon1_view;
        public bool NoParallax; // for example, overview/map screen

        /// <summary>
        /// While this is non-null, Speed and TrackingPosition ignore writes, and Update steers the
        /// tracking point to its Destination until the camera arrives.
        /// </summary>
        public Teleport CurrentTeleport;
        /// <summary>
        /// Screen size in display units, kept for MoveVectorIntoView.
        /// </summary>
        private Vector2 Size;

        public float Speed
        {
            get { return _speed; }
            // Writes during a teleport are dropped, so the speed in effect when the teleport began
            // stays in use.
            set { _speed = (CurrentTeleport == null) ? value : _speed; }
        }

        public Camera2D(GraphicsDevice graphics, Vector2 Size)
        {
            _graphics = graphics;
            // Orthographic with top 0 and bottom equal to the height in simulation units, so Y
            // grows downward on screen.
            _projection = Matrix.CreateOrthographicOffCenter(0f, ConvertUnits.ToSimUnits(Size.X), ConvertUnits.ToSimUnits(Size.Y), 0f, 0f, 1f);
            _view = Matrix.Identity;
            transform = Matrix.Identity;
            this.Size = Size;
            _translateCenter = new Vector2(ConvertUnits.ToSimUnits(Size.X / 2), ConvertUnits.ToSimUnits(Size.Y / 2));
            // Must come after _translateCenter is set, because ResetCamera calls SetView, which
            // reads it to build the first matrices.
            ResetCamera();
        }

#region Shake

        private bool shaking;
        private float shakeMagnitude;
        private float shakeDuration;
        private float shakeTimer;
        private Vector3 shakeOffset;

        public void Shake(float magnitude, float duration)
        {
            // Magnitude is capped at 4 simulation units. Calling Shake again restarts the timer
            // with the new values.
            if (magnitude > 4f) magnitude = 4f;
            shaking = true;
            shakeMagnitude = magnitude;
            shakeDuration = duration;
            shakeTimer = 0f;
        }

        private bool recoiling;
        private float recoilMagnitude;
        private float recoilDuration;
        private float recoilTimer;
        private Vector2 recoilDirection;
        private Vector2 recoilOffset;

        /// <summary>
        /// direction is used as given, without normalising, so its length scales the offset
        /// together with magnitude.
        /// </summary>
        public void Recoil(Vector2 direction, float magnitude, float duration)
        {
            recoiling = true;
            recoilDirection = direction;
            recoilMagnitude = magnitude;
            recoilDuration = duration;
            recoilTimer = 0f;
        }

#endregion

#region Position & Rotation
        public Matrix SimView
        {
            get { return _view; }
        }
        public Matrix SimProjection
        {
            get { return _projection; }
        }


        /// <summary>
        /// Reading returns the current position in display units, but writing sets only the target,
        /// so a read right after a write still returns the old value until Update moves the camera.
        /// </summary>
        public Vector2 Position
        {
            get { return ConvertUnits.ToDisplayUnits(_currentPosition); }
            set
            {
                _targetPosition = ConvertUnits.ToSimUnits(value);
                if (_minPosition != _maxPosition)
                    Vector2.Clamp(ref _targetPosition, ref _minPosition, ref _maxPosition, out _targetPosition);
            }
        }

        public Vector2 MinPosition
        {
            get { return ConvertUnits.ToDisplayUnits(_minPosition); }
            set { _minPosition = ConvertUnits.ToSimUnits(value); }
        }

        public Vector2 MaxPosition
        {
            get { return ConvertUnits.ToDisplayUnits(_maxPosition); }
            set { _maxPosition = ConvertUnits.ToSimUnits(value); }
        }


        public float Rotation
        {
            get { return _currentRotation; }
            set
            {
                // C# float remainder keeps the sign, so -7 becomes about -0.717. The result is
                // then clamped to the limits, which by default are [-π, π], so 4 becomes π.
                _targetRotation = value % (2 * MathHelper.Pi);
                if (_minRotation != _maxRotation)
                    _targetRotation = MathHelper.Clamp(_targetRotation, _minRotation, _maxRotation);
            }
        }

        public float MinRotation
        {
            get { return _minRotation; }
            set
            {
                // MinRotation stays within [-π, 0] and MaxRotation within [0, π], so the two can
                // only be equal when both are 0, which disables rotation clamping.
                _minRotation = MathHelper.Clamp(value, -MathHelper.Pi, 0f);
            }
        }

        public float MaxRotation
        {
            get { return _maxRotation; }
            set { _maxRotation = MathHelper.Clamp(value, 0f, MathHelper.Pi); }
        }

        public float Zoom
        {
            get { return _currentZoom; }
            // Sets the current zoom immediately but leaves _targetZoom alone, so Update pulls the
            // zoom back toward TargetZoom whenever that target is non-zero.
            set { _currentZoom = value; _currentZoom = MathHelper.Clamp(_currentZoom, _minZoom, _maxZoom); }
        }

        public float TargetZoom
        {
            get { return _targetZoom; }
            set { _targetZoom = value; _targetZoom = MathHelper.Clamp(_targetZoom, _minZoom, _maxZoom); }
        }

        public float MinZoom
        {
            get { return _minZoom; }
            set { _minZoom = value; }
        }

        public float MaxZoom
        {
            get { return _maxZoom; }
            set { _maxZoom = value; }
        }

        public Vector2 TrackingPosition
        {
            get { return _trackingPosition; }
            // Takes simulation units, unlike Position. Setting it switches position tracking on,
            // but it is ignored while a teleport is running.
            set { if(CurrentTeleport == null) { _trackingPosition = value; _positionTracking = true; } }
        }

        public bool EnablePositionTracking
        {
            get { return _positionTracking; }
            set
            {
                if (value)
                {
                    _positionTracking = true;
                }
                else _positionTracking = false;
            }
        }

        public bool EnableRotationTracking
        {
            get { return _rotationTracking; }
            set
            {
                if (value)
                {
                    _rotationTracking = true;
                }
                else _rotationTracking = false;
            }
        }

        public bool EnableTracking { set { EnablePositionTracking = value; EnableRotationTracking = value; } }

        #endregion

        #region Movement Methods

        /// <summary>
        /// amount is in simulation units. Copying current into target stops Update from easing
        /// back, and both kinds of tracking are switched off so the tracking point cannot pull the
        /// camera away.
        /// </summary>
        public void MoveCamera(Vector2 amount)
        {
            _currentPosition += amount;
            if (_minPosition != _maxPosition)
                Vector2.Clamp(ref _currentPosition, ref _minPosition, ref _maxPosition, out _currentPosition);
            _targetPosition = _currentPosition;
            _positionTracking = false;
            _rotationTracking = false;
        }

        public void RotateCamera(float amount)
        {
            _currentRotation += amount;
            if (_minRotation != _maxRotation)
                _currentRotation = MathHelper.Clamp(_currentRotation, _minRotation, _maxRotation);
            _targetRotation = _currentRotation;
            _positionTracking = false;
            _rotationTracking = false;
        }

        /// <summary>
        /// Leaves _targetZoom, the zoom limits, speed, shake and recoil untouched; only position,
        /// rotation, their limits, tracking and the current zoom are reset.
        /// </summary>
        public void ResetCamera()
        {
            _currentPosition = Vector2.Zero;
            _targetPosition = Vector2.Zero;
            _minPosition = Vector2.Zero;
            _maxPosition = Vector2.Zero;
            _currentRotation = 0f;
            _targetRotation = 0f;
            _minRotation = -MathHelper.Pi;
            _maxRotation = MathHelper.Pi;
            _positionTracking = false;
            _rotationTracking = false;
            _currentZoom = 1f;
            SetView();
        }
        /// <summary>
        /// Skips easing for position and rotation; zoom is not snapped.
        /// </summary>
        public void Jump2Target()
        {
            _currentPosition = _targetPosition;
            _currentRotation = _targetRotation;
            SetView();
        }
        #endregion

        /// <summary>
        /// Overwritten by every SetView call; afterwards they hold display-unit values, because
        /// SetView converts them in place.
        /// </summary>
        public Vector3 translateCenter, translateBody;

        /// <summary>
        /// The matrix order is translate by minus the position, then rotate, scale and translate by
        /// the half-screen centre. Rotation and zoom therefore pivot around the camera position,
        /// which ends up at screen centre; the same chain is built once in simulation units and
        /// once in display units.
        /// </summary>
        public void SetView()
        {
            Matrix Rotation = Matrix.CreateRotationZ(_currentRotation);
            Matrix Zoom = Matrix.CreateScale(_currentZoom);

            translateCenter = new Vector3(_translateCenter, 0f);
            translateBody = new Vector3(-_currentPosition, 0f);

            // SIM view

            Matrix.CreateTranslation(ref translateBody, out _view);
            Matrix.Multiply(ref _view, ref Rotation, out _view); // Added
            Matrix.Multiply(ref _view, ref Zoom, out _view);

            Matrix SimCenter = Matrix.CreateTranslation(translateCenter);
            Matrix.Multiply(ref _view, ref SimCenter, out _view);

            // Cached for ConvertWorldToScreen, which reads its entries directly.
            _viewProjection = Matrix.Multiply(_view, _projection);

            Vector3 parallaxSize;
            if (NoParallax)
            {
                transform_horizon1_view = _view;
                transform_horizon2_view = _view;
                transform_horizon3_view = _view;
            }
            else
            {
                // With no rotation, the view translation is −position·zoom. Adding 0.3 of
                // position·zoom makes the horizon3 layer scroll at 70% of camera speed: position
                // (10,0) at zoom 1 gives M41 = −10+3+centre.
                parallaxSize = (-translateBody) * _currentZoom;
                transform_horizon1_view = _view;
                transform_horizon2_view = _view;
                transform_horizon3_view = _view;
                transform_horizon3_view.M41 += parallaxSize.X * 0.3f;
                transform_horizon3_view.M42 += parallaxSize.Y * 0.3f;
            }

            // Canvas view
            translateCenter = ConvertUnits.ToDisplayUnits(translateCenter);
            translateBody = ConvertUnits.ToDisplayUnits(translateBody);

            Matrix.CreateTranslation(ref translateBody, out transform);
            Matrix.Multiply(ref transform, ref Rotation, out transform);// Added
            Matrix.Multiply(ref transform, ref Zoom, out transform);

            SimCenter.M41 = translateCenter.X;
            SimCenter.M42 = translateCenter.Y;
            Matrix.Multiply(ref transform, ref SimCenter, out transform);

            if (NoParallax)
            {
                transform_horizon1 = transform;
                transform_horizon2 = transform;
                transform_horizon3 = transform;
                // Returning here keeps the parallax shift off the display-unit horizon matrices;
                // in display units horizon3 gets 0.8, so it scrolls at 20% of camera speed.
                return;
            }

            parallaxSize = (-translateBody) * _currentZoom;
            transform_horizon1 = transform;
            transform_horizon2 = transform;
            transform_horizon3 = transform;
            transform_horizon3.M41 += parallaxSize.X * 0.8f;
            transform_horizon3.M42 += parallaxSize.Y * 0.8f;
        }

        public void Update(GameTime gameTime)
        {
            // Smooth Zoom
            if (_targetZoom != 0)
            {
                // Skipped while _targetZoom is 0, its initial value, so zoom only eases once
                // TargetZoom has been set.
                Zoom = MathHelper.SmoothStep(_currentZoom, _targetZoom, TargetZoomSpeed);
            }

            // A NaN X resets the position or shake offset to zero, so the NaN does not reach the
            // matrices built by SetView.
            if (float.IsNaN(_currentPosition.X)) _currentPosition = Vector2.Zero;
            if (float.IsNaN(shakeOffset.X)) shakeOffset = Vector3.Zero;

            // Smooth position and rotation
            if (_positionTracking)
            {
                // While tracking is on, the tracking point replaces the target every frame, so
                // values written through Position are overridden.
                _targetPosition = _trackingPosition;
                if (_minPosition != _maxPosition)
                    Vector2.Clamp(ref _targetPosition, ref _minPosition, ref _maxPosition, out _targetPosition);
            }

            Vector2 direction = _targetPosition - _currentPosition;
            float length = direction.Length();
            // A zero length leaves direction at zero, which avoids dividing by zero when the
            // camera is already on target.
            if (length > 0) direction /= (length);

            // anfahren
            float distance;
            // Full speed beyond 30 simulation units; closer than that the factor is (length/30)²,
            // so at 15 units the camera moves at 0.25 speed and slows as it arrives.
            if (length < 30)
            {
                distance = (float)Math.Pow(((length / 30)),2);
            }
            else
            {
                distance = 1;
            }

            // anshalten
            float rotdistance;
            float rotdirection = _targetRotation - _currentRotation;
            // Same shape with a threshold of 5 radians. Squaring loses the sign, so rotdirection
            // is then reduced to ±1 to restore it; a 0.5 rad gap gives 80·0.01 = 0.8 rad/s at zoom
            // 1.
            if (Math.Abs(rotdirection) < 5)
            {
                rotdistance = (float)Math.Pow(((rotdirection / 5)), 2);
            }
            else
            {
                rotdistance = 1;
            }
            if (Math.Abs(rotdirection) > 0)
                rotdirection /= (Math.Abs(rotdirection));


            // Step = Speed·factor·seconds/Zoom. At Speed 100, full factor, 1/60 s and zoom 1 that
            // is about 1.67 units per frame; zoom 2 halves it.
            _currentPosition += direction * Speed * distance * (float)gameTime.ElapsedGameTime.TotalSeconds / Zoom;
            _currentRotation += 80 * rotdirection * rotdistance * (float)gameTime.ElapsedGameTime.TotalSeconds / Zoom;

            // If the tracking point lies more than MaxFromTrackingPosition below the camera on Y,
            // the camera is pulled down to that limit: tracking Y 50, camera 30, limit 10 gives
            // 40.
            if (MaxFromTrackingPosition != 0)
                if (_trackingPosition.Y > _currentPosition.Y + MaxFromTrackingPosition)
                {
                    _currentPosition.Y = _trackingPosition.Y - MaxFromTrackingPosition;
                }

            // Shake
            if (shaking)
            {
                shakeTimer += (float)gameTime.ElapsedGameTime.TotalSeconds;
                if (shakeTimer >= shakeDuration)
                {
                    shaking = false;
                    shakeTimer = shakeDuration;
                }
                float progress = 0f;
                if (shakeDuration > 0f) progress = shakeTimer / shakeDuration;
                // The strength falls off as 1−progress², so it is 0.75 halfway through; once the
                // timer reaches a positive duration, progress is 1 and the final offset is zero.
                float currentMagnitude = shakeMagnitude * (1f - (progress * progress));
                shakeOffset = new Vector3(NextFloat(), NextFloat(), NextFloat()) * currentMagnitude;
            }

            // Recoil
            if (recoiling)
            {
                // Uses Engine.instance.ElapsedTime rather than gameTime. The envelope rises to 0.5
                // at the midpoint and then mirrors back: with duration 0.2 and timer 0.15,
                // progress 0.75 becomes 0.25.
                recoilTimer += (float)Engine.instance.ElapsedTime;
                if (recoilTimer >= recoilDuration)
                {
                    recoiling = false;
                    recoilTimer = recoilDuration;
                }
                float progress = 0f;
                if (recoilDuration > 0f) progress = recoilTimer / recoilDuration;
                if (progress > 0.5f) progress = 1f - progress;
                float currentMagnitude = recoilMagnitude * progress;
                recoilOffset = recoilDirection * currentMagnitude;
            }

            // The offsets are added into _currentPosition itself, not only into the view, so they
            // also shift the start point of the next frame's easing.
            _currentPosition = _currentPosition + new Vector2(shakeOffset.X, shakeOffset.Y) + recoilOffset;

            // Teleport?
            if (CurrentTeleport != null)
            {
                // Destination is compared against the simulation-unit position, so it must be in
                // the same units. On arrival the player body is re-enabled, Outro runs if set and
                // the teleport is cleared; otherwise only _trackingPosition is steered, which
                // moves the camera only while position tracking is on.
                if (Vector2.Distance(CurrentTeleport.Destination, _currentPosition) < CurrentTeleport.CameraRange)
                {
                    CurrentTeleport.Player.Body.Enabled = true;
                    CurrentTeleport.Player.Teleporting = false;
                    if (CurrentTeleport.Outro != null)
                        CurrentTeleport.Outro();
                    CurrentTeleport = null;
                }
                else
                    _trackingPosition = CurrentTeleport.Destination;
            }

            // Called last so the matrices reflect this frame's position, rotation and zoom.
            SetView();
        }

        private float NextFloat()
        {
            // Uniform in [-1, 1), giving each shake axis either sign.
            return (float)(random.NextDouble() * 2.0f - 1.0f);
        }

        // Move vector to position
        public Vector2 MoveVectorIntoView(Vector2 Pos, Vector2 Offset)
        {
            // Keeps a simulation-unit point inside the on-screen rectangle around the camera,
            // inset by Offset display pixels on each side and scaled by 1/Zoom; it ignores
            // rotation. A width of 1280 and Offset.X 40 give a half-width of 600 pixels in sim
            // units, halved at zoom 2.
            float xw = ConvertUnits.ToSimUnits((Size.X / 2) - Offset.X);
            if (Pos.X < _currentPosition.X - ((1/Zoom)*xw))
            {
                Pos.X = _currentPosition.X - ((1/Zoom)*xw);
            }
            else if (Pos.X > _currentPosition.X + ((1/Zoom)*xw))
            {
                Pos.X = _currentPosition.X + ((1/Zoom)*xw);
            }
            float yw = ConvertUnits.ToSimUnits((Size.Y / 2) - Offset.Y);
            if (Pos.Y < _currentPosition.Y - ((1 / Zoom) * yw))
            {
                Pos.Y = _currentPosition.Y - ((1 / Zoom) * yw);
            }
            else if (Pos.Y > _currentPosition.Y + ((1 / Zoom) * yw))
            {
                Pos.Y = _currentPosition.Y + ((1 / Zoom) * yw);
            }
            return Pos;
        }

        // Determines the world position of the mouse
        public Vector2 ConvertScreenToWorld(Vector2 location)
        {
            // Create a vector that has 0 for z
            Vector3 mouse = new Vector3(location, 0);
            // Uses the simulation-unit projection and view, so the result is in simulation units
            // and reflects the last SetView.
            mouse = _graphics.Viewport.Unproject(
                        mouse,
                        _projection,
                        _view,
                        Matrix.Identity);

            return new Vector2(mouse.X, mouse.Y);
        }

        /// <summary>
        /// Converts a vector in simulation units to a vector in
        /// screen pixel units.
        /// </summary>
        /// <param name="location">The vector to convert.</param>
        /// <returns>A vector in screen pixel units.</returns>
        public Vector2 ConvertWorldToScreen(Vector2 location)
        {
            // Applies _viewProjection to (x, y, 0, 1) by hand, giving normalised device
            // coordinates where -1..1 spans the viewport.
            float x =  (location.X * _viewProjection.M11) + (location.Y * _viewProjection.M21) + (_viewProjection.M41);
            float y = (location.X * _viewProjection.M12) + (location.Y * _viewProjection.M22) + (_viewProjection.M42);

            Viewport viewport = _graphics.Viewport;


            x = (x + 1) * .5f * viewport.Width + viewport.X;
            // Y is negated because device Y points up while screen Y points down; device (0,0)
            // maps to the viewport centre.
            y = (-y + 1) * .5f * viewport.Height + viewport.Y;

            return new Vector2(x, y);
        }
    }
}
