using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
	/// <summary>
	/// The bloom post-process: its settings, its intermediate target and the Gaussian blur helpers
	/// that Blur shares.
	/// </summary>
	public class Bloom
	{
		public class BloomSettings
		{
			public float BloomThreshold;
			public float BlurAmount;
			public float BloomIntensity;
			public float BloomSaturation;
			public float BaseSaturation;
		}

		private const int SampleCount = 15;

		public BloomSettings Settings = new BloomSettings();

		/// <summary>
		/// How fast the shown settings ease toward Settings, per update.
		/// </summary>
		public float SettingsLerp;

		/// <summary>
		/// Standard deviation of the Gaussian blur.
		/// </summary>
		public float BlurAmount;

		public RenderTarget2D renderTarget1;

		private SpriteBatch spriteBatch;

		/// <summary>
		/// Fills the effect's SampleWeights and SampleOffsets with a Gaussian kernel of
		/// SampleCount taps along (dx, dy), dx and dy being one texel.
		/// </summary>
		public void SetBlurEffectParameters(float dx, float dy, Effect effect)
		{
			float[] weights = new float[SampleCount];
			Vector2[] offsets = new Vector2[SampleCount];

			weights[0] = ComputeGaussian(0);
			offsets[0] = Vector2.Zero;
			float totalWeights = weights[0];

			for (int i = 0; i < SampleCount / 2; i++)
			{
				float weight = ComputeGaussian(i + 1);
				weights[i * 2 + 1] = weight;
				weights[i * 2 + 2] = weight;
				totalWeights += weight * 2;

				// Sampling between two texels lets the linear filter average both.
				float sampleOffset = i * 2 + 1.5f;
				Vector2 delta = new Vector2(dx, dy) * sampleOffset;
				offsets[i * 2 + 1] = delta;
				offsets[i * 2 + 2] = -delta;
			}

			for (int i = 0; i < weights.Length; i++)
			{
				weights[i] /= totalWeights;
			}

			EffectParameter weightsParameter = effect.Parameters["SampleWeights"];
			EffectParameter offsetsParameter = effect.Parameters["SampleOffsets"];
			if (weightsParameter != null)
				weightsParameter.SetValue(weights);
			if (offsetsParameter != null)
				offsetsParameter.SetValue(offsets);
		}

		/// <summary>
		/// Unnormalised Gaussian at n; the weights are normalised after.
		/// </summary>
		private float ComputeGaussian(float n)
		{
			return (float)Math.Exp(-(n * n) / (2 * BlurAmount * BlurAmount));
		}

		/// <summary>
		/// Draws the texture through the effect into the render target, at the target's size.
		/// </summary>
		public void DrawFullscreenQuad(Texture2D texture, RenderTarget2D renderTarget, Effect effect, IntermediateBuffer currentBuffer)
		{
			texture.GraphicsDevice.SetRenderTarget(renderTarget);
			DrawFullscreenQuad(texture, renderTarget.Width, renderTarget.Height, effect, currentBuffer);
		}

		/// <summary>
		/// Draws the texture through the effect over a width by height rectangle of the bound
		/// target.
		/// </summary>
		public void DrawFullscreenQuad(Texture2D texture, int width, int height, Effect effect, IntermediateBuffer currentBuffer)
		{
			if (spriteBatch == null)
				spriteBatch = new SpriteBatch(texture.GraphicsDevice);

			spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, null, null, null, effect);
			spriteBatch.Draw(texture, new Rectangle(0, 0, width, height), Color.White);
			spriteBatch.End();
		}
	}
}
