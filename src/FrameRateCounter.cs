/*
 * Shows a frame-rate readout. Draw counts frames. Once the stopwatch passes 0.2 seconds, Update
 * turns that count into frames per second and milliseconds per frame, rebuilds the text with the
 * generation-0 GC count and restarts the sample. The text is drawn twice, a black copy one pixel
 * down and right under a white copy, and only after the game content has loaded.
 */
using System.Diagnostics;
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Text;
using System.Timers;
using Medusa;

namespace Medusa
{
    public class FrameRateCounter : DrawableGameComponent
    {
        float _fps;
        int _frameCounter = 0;
        /// <summary>
        /// Cleared and refilled each sample, so the readout is rebuilt in place rather than as a
        /// new string.
        /// </summary>
        readonly StringBuilder _fpsText = new StringBuilder(24);
        readonly TimeSpan _sampleSpan = TimeSpan.FromSeconds(0.2);
        readonly Stopwatch _stopwatch;
        readonly Vector2 _position = new Vector2(30, 25);
        readonly Vector2 _shadowPos;
        ScreenManager ScreenManager;

        public FrameRateCounter(ScreenManager screenManager)
            : base(screenManager.Game)
        {
            _shadowPos = this._position + Vector2.One;
            this.ScreenManager = screenManager;
            _stopwatch = Stopwatch.StartNew();
        }

        public override void Update(GameTime gameTime)
        {
            if (_stopwatch.Elapsed <= _sampleSpan)
                return;
    
                float elapsedSeconds = (float)_stopwatch.Elapsed.TotalSeconds;
                // Example: 12 frames over about 0.2 s gives 60 FPS and 16.67 ms per frame. When no
                // frames were counted, the ms value is 0 and the division is skipped.
                _fps = _frameCounter / elapsedSeconds;
                float ms = ((_frameCounter == 0) ? 0f : elapsedSeconds / _frameCounter * 1000);
                
                _stopwatch.Restart();
                _frameCounter = 0;
                
                _fpsText.Length = 0;
                _fpsText.AppendFormat("FPS: {0:0.00}/{1:0.00}", _fps, Math.Max(0, ms));
                
                _frameCounter = 0;
            
                _fpsText.AppendFormat("\nGen 0 GCs: {0}", GC.CollectionCount(0));
        }

        public override void Draw(GameTime gameTime)
        {
            // The count goes up before the content check, so frames drawn during loading still
            // count toward the sample.
            _frameCounter++;
            // The font comes with the content, loaded on a thread after the first frames.
            if (!ScreenManager.GameContentLoaded)
                return;

            ScreenManager.SpriteBatch.Begin();
            ScreenManager.SpriteBatch.DrawString(ScreenManager.Fonts.TimesNewRoman, _fpsText, _shadowPos, Color.Black);
            ScreenManager.SpriteBatch.DrawString(ScreenManager.Fonts.TimesNewRoman, _fpsText, _position, Color.White);
            ScreenManager.SpriteBatch.End();
        }
    }
}
