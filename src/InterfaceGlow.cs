/*
 * Adds a glow to whatever is drawn into GlowSource by blurring it with a two-pass Gaussian and
 * combining the blur with the original. The constructor takes the device from
 * ScreenManager.instance. LoadContent loads both effects and then calls Reload, which builds four
 * back-buffer-sized targets and uploads the blur weights and offsets; it needs blurEffect, so it
 * cannot run before LoadContent. Each frame, callers render into GlowSource, call PreDraw to fill
 * Final, then call Draw to copy Final onto the current target.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
    public class InterfaceGlow
    {
        GraphicsDevice graphicsDevice;
        ScreenManager screenManager;
        SpriteBatch spriteBatch;

        Effect blurEffect;
        Effect glowCombineEffect;

        EffectTechnique horizontalTechnique;
        EffectTechnique verticalTechnique;

        RenderTarget2D blurRT1;
        RenderTarget2D blurRT2;

        /// <summary>
        /// Used as theta in ComputeGaussian; a larger value flattens the kernel, so outer samples
        /// weigh more and the glow spreads wider.
        /// </summary>
        float blurAmount = 5f;

        public RenderTarget2D GlowSource;
        public RenderTarget2D Final;

        public InterfaceGlow()
        {
            screenManager = ScreenManager.instance;
            graphicsDevice = screenManager.GraphicsDevice;
            spriteBatch = new SpriteBatch(graphicsDevice);
        }

        public void LoadContent()
        {
            blurEffect = screenManager.Content.Load<Effect>("GlowBlur");
            glowCombineEffect = screenManager.Content.Load<Effect>("GlowCombine");

            horizontalTechnique = blurEffect.Techniques["HorizontalGaussianBlur"];
            verticalTechnique = blurEffect.Techniques["VerticalGaussianBlur"];

            Reload();
        }

        public void Reload()
        {
            var pp = graphicsDevice.PresentationParameters;

            // Disposing the old targets first means repeat calls replace them instead of leaving
            // the previous GPU resources undisposed.
            if (GlowSource != null)
            {
                this.GlowSource.Dispose();
            }
            if (blurRT1 != null)
            {
                blurRT1.Dispose();
            }
            if (blurRT2 != null)
            {
                blurRT2.Dispose();
            }
            if (Final != null)
            {
                Final.Dispose();
            }

            // Only GlowSource keeps PreserveContents, so what callers draw into it survives
            // switching targets before PreDraw reads it. The other three are cleared before each
            // use, so their contents may be discarded.
            var usage = RenderTargetUsage.DiscardContents;

            GlowSource = new RenderTarget2D(
                graphicsDevice,
                pp.BackBufferWidth,
                pp.BackBufferHeight,
                false, // no mip map
                pp.BackBufferFormat,
                pp.DepthStencilFormat,
                pp.MultiSampleCount,
                RenderTargetUsage.PreserveContents
                );

            blurRT1 = new RenderTarget2D(
                graphicsDevice,
                pp.BackBufferWidth,
                pp.BackBufferHeight,
                false, // no mip map
                pp.BackBufferFormat,
                pp.DepthStencilFormat,
                pp.MultiSampleCount,
                usage
                );

            blurRT2 = new RenderTarget2D(
                graphicsDevice,
                pp.BackBufferWidth,
                pp.BackBufferHeight,
                false, // no mip map
                pp.BackBufferFormat,
                pp.DepthStencilFormat,
                pp.MultiSampleCount,
                usage
                );

            Final = new RenderTarget2D(
                graphicsDevice,
                pp.BackBufferWidth,
                pp.BackBufferHeight,
                false, // no mip map
                pp.BackBufferFormat,
                pp.DepthStencilFormat,
                pp.MultiSampleCount,
                usage
                );

            // These are one texel in texture coordinates; for a 1280-pixel-wide buffer, dx is
            // 1/1280, about 0.00078.
            SetupBlurEffect(1f / pp.BackBufferWidth, 1f / pp.BackBufferHeight);
        }

        private void SetupBlurEffect(float dx, float dy)
        {
            var weightsParameter = blurEffect.Parameters["SampleWeights"];
            var offsetsHParameter = blurEffect.Parameters["SampleOffsetsH"];
            var offsetsVParameter = blurEffect.Parameters["SampleOffsetsV"];

            // The kernel size comes from the shader's array length. Index 0 is the centre, and
            // each loop step fills a mirrored pair at 2i+1 and 2i+2. With 15 elements, 7 steps
            // fill indices 1 through 14; an even count leaves the last entry at weight 0 and
            // offset 0.
            var sampleCount = weightsParameter.Elements.Count;
            var sampleWeights = new float[sampleCount];
            var sampleOffsetsH = new Vector2[sampleCount];
            var sampleOffsetsV = new Vector2[sampleCount];

            sampleWeights[0] = ComputeGaussian(0);
            sampleOffsetsH[0] = new Vector2(0);
            sampleOffsetsV[0] = new Vector2(0);

            var totalWeights = sampleWeights[0];

            for (var i = 0; i < (sampleCount - 1) / 2; i++)
            {
                var weight = ComputeGaussian(i + 1);

                sampleWeights[i * 2 + 1] = weight;
                sampleWeights[i * 2 + 2] = weight;

                totalWeights += weight * 2;

                // The pairs sit at ±1.5, ±3.5, ±5.5 texels and so on, stepping two texels each
                // time.
                float offset = i * 2 + 1.5f;

                var delta = new Vector2(dx, 0) * offset;
                sampleOffsetsH[i * 2 + 1] = delta;
                sampleOffsetsH[i * 2 + 2] = -delta;

                delta = new Vector2(0, dy) * offset;
                sampleOffsetsV[i * 2 + 1] = delta;
                sampleOffsetsV[i * 2 + 2] = -delta;
            }

            // Dividing by the sum, which counts every pair twice, makes the weights add up to 1,
            // so the blur keeps the overall brightness of the source.
            for (var i = 0; i < sampleWeights.Length; i++)
            {
                sampleWeights[i] /= totalWeights;
            }

            weightsParameter.SetValue(sampleWeights);
            offsetsHParameter.SetValue(sampleOffsetsH);
            offsetsVParameter.SetValue(sampleOffsetsV);
        }

        private float ComputeGaussian(float n)
        {
            // With theta 5, n 0 gives 1/sqrt(2π·5), about 0.178, and n 1 gives about 0.175. The
            // leading factor is the same for every n and cancels in the later normalisation, so
            // only the exponential shapes the kernel.
            var theta = blurAmount;

            return (float)(
                (1.0 / Math.Sqrt(2 * Math.PI * theta))
                * Math.Exp(-(n * n) / (2 * theta * theta))
                );
        }

        public void PreDraw(GameTime gameTime)
        {
            // Runs the passes on this instance's own targets, so Reload must have created them.
            PreDraw(gameTime, GlowSource, blurRT1, blurRT2, Final);
        }

        public void PreDraw(GameTime gameTime, RenderTarget2D source, RenderTarget2D blurRT1, RenderTarget2D blurRT2, RenderTarget2D final)
        {
            // Paired with PopRenderTargets at the end; all three passes switch targets between
            // these two calls.
            GraphicsDeviceHelpers.PushRenderTargets(graphicsDevice);

            // Pass 1
            // Source -> Blur RT1
            graphicsDevice.SetRenderTarget(blurRT1);
            graphicsDevice.Clear(Color.Transparent);
            // The horizontal pass reads SampleOffsetsH and the vertical pass reads SampleOffsetsV,
            // so the two together give a 2D blur.
            blurEffect.CurrentTechnique = horizontalTechnique;
            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                null,
                null,
                null,
                null,
                blurEffect
                );
            spriteBatch.Draw(source, source.Bounds, Color.White);
            spriteBatch.End();

            // Pass 2
            // Blur RT1 -> Blur RT2
            graphicsDevice.SetRenderTarget(blurRT2);
            graphicsDevice.Clear(Color.Transparent);
            blurEffect.CurrentTechnique = verticalTechnique;
            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                null,
                null,
                null,
                null,
                blurEffect
                );
            spriteBatch.Draw(blurRT1, blurRT1.Bounds, Color.White);
            spriteBatch.End();

            // Pass 3
            // Source + Blur RT2 -> Final
            graphicsDevice.SetRenderTarget(final);
            graphicsDevice.Clear(Color.Transparent);
            // SpriteBatch binds the texture it draws to slot 0, so the combine effect sees the
            // source in slot 0 and the finished blur in slot 1.
            graphicsDevice.Textures[1] = (Texture)blurRT2;
            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                null,
                null,
                null,
                null,
                glowCombineEffect
                );
            spriteBatch.Draw(source, source.Bounds, Color.White);
            spriteBatch.End();

            GraphicsDeviceHelpers.PopRenderTargets(graphicsDevice);
            // This clears the target restored by the pop to black, so anything drawn to it before
            // PreDraw is lost. Call PreDraw before drawing the rest of the frame.
            graphicsDevice.Clear(Color.Black);
        }

        public void Draw(GameTime gameTime)
        {
            // Uses SpriteBatch's default states and draws whatever the last PreDraw left in Final.
            spriteBatch.Begin();
            spriteBatch.Draw(Final, Final.Bounds, Color.White);
            spriteBatch.End();
        }
    }
}
