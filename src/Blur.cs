using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;


namespace Medusa
{
    public class Blur
    {
        Microsoft.Xna.Framework.Game Game;
        GraphicsDevice GraphicsDevice;

        // SpriteBatch object simplifies the drawing of *post-processing quads*.
        SpriteBatch spriteBatch;

        // Loaded effect object.
        Effect gaussianBlurEffect;

        // Images used to control the blurring achieved by the techniques in the
        // effect file.
        Texture2D gradientTexture;
        Texture2D drunkTexture;
        Texture2D dizzinessNoise;

        // The final dizziness value of the blur shader
        public float dizziness = 0;

        /// <summary>
        /// The eased strength that actually reaches the shader; dizziness is only the target it
        /// moves toward.
        /// </summary>
        public float last_dizziness = 0;
        private float last_time = 0;
        private float time = 0;
        // Holds the Render Target upon which the scene will be drawn.
        RenderTarget2D sceneRenderTarget;

        public bool gradientBlur = false;
        public bool drunkenBlur = false;

        public Vector2 CameraPosition;
        public Medusa.Bloom Bloom;

        /// <summary>
        /// Rate per second in the exponent of the easing step.
        /// </summary>
        private float
        dizziness_transition_speed = 0.5f;

        public Blur(Microsoft.Xna.Framework.Game game)
        {
            Game = game;
        }

        // Initialize the render targets, textures, and effect parameters.
        public void LoadContent()
        {
            // Bloom must be assigned before this call. gradientBlur is read only here, so toggling
            // it later leaves BlurAmount unchanged.
            GraphicsDevice = Game.GraphicsDevice;
            spriteBatch = new SpriteBatch(GraphicsDevice);

            gaussianBlurEffect = Game.Content.Load<Effect>("GaussianBlur");

            drunkTexture = Game.Content.Load<Texture2D>("_blurgradient_drunk");
            gradientTexture = Game.Content.Load<Texture2D>("_blurgradient");

            dizzinessNoise = Game.Content.Load<Texture2D>("dizziness_noise");


            // We use the color and depth formats of the current back buffer to create 
            // a new RenderTarget2D to hold our scene.
            PresentationParameters pp = GraphicsDevice.PresentationParameters;
            int width = pp.BackBufferWidth;
            int height = pp.BackBufferHeight;
            SurfaceFormat format = pp.BackBufferFormat;
            sceneRenderTarget = new RenderTarget2D(GraphicsDevice, width, height, false, format, pp.DepthStencilFormat, pp.MultiSampleCount, RenderTargetUsage.DiscardContents);

            // This sample can use different amounts of blur at different times - the
            // effect has multiple techniques. One a lot more blurry than the other.
            // The following code lets you play with the current level of blur.
            if(gradientBlur)
                Bloom.BlurAmount = 5f;
            else
                Bloom.BlurAmount = 1f;

            // Set the offset and weight parameters of the effect to
            // match the size of the scene.
            Bloom.SetBlurEffectParameters(1.0f / this.Bloom.renderTarget1.Width,
                                    1.0f / this.Bloom.renderTarget1.Height,
                                    gaussianBlurEffect);
        }

        // This helper is called before scene drawing begins - it just activates  
        // our scene render target, instead of drawing directly to the back buffer.
        public void BeginDraw()
        {
            // Store the current back buffer - we need to remember what this is so 
            // we can restore it after drawing into our scene render target.
            GraphicsDeviceHelpers.PushRenderTargets(GraphicsDevice);

            // Activate the scene render target.
            GraphicsDevice.SetRenderTarget(sceneRenderTarget);
        }

        public void Reload()
        {
            // We use the color and depth formats of the current back buffer to create 
            // a new RenderTarget2D to hold our scene.
            PresentationParameters pp = GraphicsDevice.PresentationParameters;
            int width = pp.BackBufferWidth;
            int height = pp.BackBufferHeight;
            SurfaceFormat format = pp.BackBufferFormat;
            // Requires LoadContent to have run first. The old target is disposed before it is
            // replaced so its GPU memory is released.
            sceneRenderTarget.Dispose();
            sceneRenderTarget = new RenderTarget2D(GraphicsDevice, width, height, false, format, pp.DepthStencilFormat, pp.MultiSampleCount, RenderTargetUsage.DiscardContents);
        }

        // Draws the scene with the gaussian blur effect.
        public void DrawBlur(GameTime gameTime)
        {
            GraphicsDevice.SamplerStates[1] = SamplerState.LinearClamp;
            // Pull the target back buffer out of the device.
            Viewport vp = GraphicsDevice.Viewport;            

            // Start by applying the blur in the horizontal direction, rendering the scene
            // to a render target.
            gaussianBlurEffect.CurrentTechnique = gaussianBlurEffect.Techniques["HorizontalGaussianBlur"];

            // Keeps animating while the eased value is still nonzero, so setting dizziness to 0
            // fades out instead of cutting off.
            if (dizziness != 0 || last_dizziness != 0)
            {
                time = (float)gameTime.TotalGameTime.TotalSeconds;

                // init when start animate
                // avoid to big animation start
                if (last_time == 0)
                    last_time = time;

                gaussianBlurEffect.Parameters["Time"].SetValue(time);
                gaussianBlurEffect.Parameters["CameraPos"].SetValue(CameraPosition);

                // Steps only when game time has advanced, so drawing twice in one frame does not
                // ease twice.
                if (time != last_time)
                {
                    // Within 0.05 of the target it snaps there; otherwise the exponential step
                    // would only approach it and never reach it.
                    if (Math.Abs(last_dizziness - dizziness) > 0.05f)
                    {
                        // Eases the shown strength toward the target at a frame-rate-independent
                        // speed. Example: with a 1 second gap and speed 0.5, 1 - e^-0.5 ≈ 0.39, so
                        // a gap of 1.0 shrinks to about 0.61.
                        last_dizziness +=
                            (dizziness - last_dizziness) *
                                (float)(1 - Math.Exp(-(time - last_time) *
                                    dizziness_transition_speed));
                    }
                    else
                    {
                        last_dizziness = dizziness;
                    }

                    last_time = time;
                }
            }
            else
            {
                // Clearing last_time lets the next start take the last_time == 0 branch, so that
                // start gets no large elapsed-time step.
                time = 0;
                last_time = 0;
                last_dizziness = 0;
            }

            // Set every frame, so the shader receives 0 once the effect has fully faded.
            gaussianBlurEffect.Parameters["Dizziness"].SetValue(last_dizziness);
            this.Bloom.DrawFullscreenQuad(sceneRenderTarget, this.Bloom.renderTarget1, gaussianBlurEffect, IntermediateBuffer.BlurredHorizontally);

            // Be sure to pop the render target here so it can finish.
            GraphicsDeviceHelpers.PopRenderTargets(GraphicsDevice);

            if (gradientBlur)
            {
                // Bound as a texture only after the pop, since a render target cannot be sampled
                // while it is still set on the device.
                GraphicsDevice.Textures[1] = sceneRenderTarget;

                if (drunkenBlur)
                    GraphicsDevice.Textures[2] = drunkTexture;
                else
                    GraphicsDevice.Textures[2] = gradientTexture;

                GraphicsDevice.Textures[3] = dizzinessNoise;

                gaussianBlurEffect.CurrentTechnique = gaussianBlurEffect.Techniques["GradientVerticalGaussianBlur"];
                this.Bloom.DrawFullscreenQuad(this.Bloom.renderTarget1, vp.Width, vp.Height, gaussianBlurEffect, IntermediateBuffer.FinalResult);
                // The gradient technique replaces the plain vertical pass, so that pass must not
                // run as well.
                return;
            }

            // Now apply the vertical blur effect.
            gaussianBlurEffect.CurrentTechnique = gaussianBlurEffect.Techniques["VerticalGaussianBlur"];
            this.Bloom.DrawFullscreenQuad(this.Bloom.renderTarget1, vp.Width, vp.Height, gaussianBlurEffect, IntermediateBuffer.FinalResult);
        }


    }
}
