using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
	/// <summary>
	/// The glow over the whole frame. Each frame ScreenEffects draws into Scene; Draw then keeps
	/// the parts brighter than Settings.BloomThreshold, blurs them over Settings.BlurAmount texels
	/// and lays them back over the frame with their own strength and saturation. A hit writes
	/// strong Settings (CFunc); every frame they ease back toward Calm by SettingsLerp, which the
	/// level lowers as the player's health drops, so the flash fades more slowly.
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

		/// <summary>
		/// Taps of the blur kernel, one texel apart, centred on the pixel.
		/// </summary>
		private const int TapCount = 15;

		/// <summary>
		/// The look with nothing happening: no glow, full colour.
		/// </summary>
		public static readonly BloomSettings Calm = new BloomSettings { BloomThreshold = 1, BlurAmount = 4, BloomIntensity = 0, BloomSaturation = 1, BaseSaturation = 1 };

		public BloomSettings Settings = new BloomSettings { BloomThreshold = Calm.BloomThreshold, BlurAmount = Calm.BlurAmount, BloomIntensity = Calm.BloomIntensity, BloomSaturation = Calm.BloomSaturation, BaseSaturation = Calm.BaseSaturation };

		/// <summary>
		/// Share of the way from Settings to Calm covered per frame (0 holds the settings).
		/// </summary>
		public float SettingsLerp = 0.1f;

		/// <summary>
		/// Width (standard deviation, in texels) of the kernel SetBlurEffectParameters writes.
		/// </summary>
		public float BlurAmount;

		/// <summary>
		/// The frame as the screens drew it.
		/// </summary>
		public RenderTarget2D Scene;

		/// <summary>
		/// Half-size work targets: the bright parts, then their blur. Blur borrows renderTarget1.
		/// </summary>
		public RenderTarget2D renderTarget1;
		private RenderTarget2D renderTarget2;

		private GraphicsDevice graphicsDevice;
		private SpriteBatch spriteBatch;
		private Effect brightPassEffect;
		private Effect blurEffect;
		private Effect mixEffect;

		public void LoadContent(Game game)
		{
			graphicsDevice = game.GraphicsDevice;
			spriteBatch = new SpriteBatch(graphicsDevice);
			brightPassEffect = game.Content.Load<Effect>("BrightPass");
			// A copy, because Blur keeps its own weights in the loaded effect.
			blurEffect = game.Content.Load<Effect>("GaussianBlur").Clone();
			mixEffect = game.Content.Load<Effect>("BloomMix");
			Reload();
		}

		public void Reload()
		{
			PresentationParameters pp = graphicsDevice.PresentationParameters;
			if (Scene != null)
			{
				Scene.Dispose();
				renderTarget1.Dispose();
				renderTarget2.Dispose();
			}

			// Scene keeps its contents while screens switch to their own targets in between.
			Scene = new RenderTarget2D(graphicsDevice, pp.BackBufferWidth, pp.BackBufferHeight, false, pp.BackBufferFormat, pp.DepthStencilFormat, pp.MultiSampleCount, RenderTargetUsage.PreserveContents);
			renderTarget1 = new RenderTarget2D(graphicsDevice, pp.BackBufferWidth / 2, pp.BackBufferHeight / 2, false, pp.BackBufferFormat, DepthFormat.None);
			renderTarget2 = new RenderTarget2D(graphicsDevice, pp.BackBufferWidth / 2, pp.BackBufferHeight / 2, false, pp.BackBufferFormat, DepthFormat.None);
		}

		/// <summary>
		/// Eases Settings toward Calm and draws Scene with its glow onto the bound target. While
		/// the glow is off only the saturation pass runs.
		/// </summary>
		public void Draw()
		{
			Settings.BloomThreshold = MathHelper.Lerp(Settings.BloomThreshold, Calm.BloomThreshold, SettingsLerp);
			Settings.BlurAmount = MathHelper.Lerp(Settings.BlurAmount, Calm.BlurAmount, SettingsLerp);
			Settings.BloomIntensity = MathHelper.Lerp(Settings.BloomIntensity, Calm.BloomIntensity, SettingsLerp);
			Settings.BloomSaturation = MathHelper.Lerp(Settings.BloomSaturation, Calm.BloomSaturation, SettingsLerp);
			Settings.BaseSaturation = MathHelper.Lerp(Settings.BaseSaturation, Calm.BaseSaturation, SettingsLerp);

			Viewport viewport = graphicsDevice.Viewport;
			GraphicsDeviceHelpers.PushRenderTargets(graphicsDevice);

			if (Settings.BloomIntensity > 0.001f)
			{
				brightPassEffect.Parameters["BloomThreshold"].SetValue(Settings.BloomThreshold);
				DrawFullscreenQuad(Scene, renderTarget1, brightPassEffect, IntermediateBuffer.BlurredHorizontally);

				BlurAmount = Settings.BlurAmount;
				blurEffect.CurrentTechnique = blurEffect.Techniques["HorizontalGaussianBlur"];
				SetBlurEffectParameters(1f / renderTarget1.Width, 0, blurEffect);
				DrawFullscreenQuad(renderTarget1, renderTarget2, blurEffect, IntermediateBuffer.BlurredHorizontally);
				blurEffect.CurrentTechnique = blurEffect.Techniques["VerticalGaussianBlur"];
				SetBlurEffectParameters(0, 1f / renderTarget2.Height, blurEffect);
				DrawFullscreenQuad(renderTarget2, renderTarget1, blurEffect, IntermediateBuffer.BlurredHorizontally);
			}
			else
			{
				graphicsDevice.SetRenderTarget(renderTarget1);
				graphicsDevice.Clear(Color.Transparent);
			}

			GraphicsDeviceHelpers.PopRenderTargets(graphicsDevice);

			// The mix reads the glow from slot 1; the batch puts the frame in slot 0.
			graphicsDevice.Textures[1] = renderTarget1;
			mixEffect.Parameters["BloomIntensity"].SetValue(Settings.BloomIntensity);
			mixEffect.Parameters["BloomSaturation"].SetValue(Settings.BloomSaturation);
			mixEffect.Parameters["BaseSaturation"].SetValue(Settings.BaseSaturation);
			DrawFullscreenQuad(Scene, viewport.Width, viewport.Height, mixEffect, IntermediateBuffer.FinalResult);
		}

		/// <summary>
		/// Loads the blur effect with a one-dimensional bell-curve kernel along (dx, dy), dx and dy
		/// being one texel of the source: TapCount taps a whole texel apart, centred on the pixel,
		/// weighted by the curve of width BlurAmount and scaled to add up to one.
		/// </summary>
		public void SetBlurEffectParameters(float dx, float dy, Effect effect)
		{
			float[] weights = new float[TapCount];
			Vector2[] offsets = new Vector2[TapCount];
			float total = 0;

			for (int i = 0; i < TapCount; i++)
			{
				int step = i - TapCount / 2;
				weights[i] = (float)Math.Exp(-0.5 * step * step / (BlurAmount * BlurAmount));
				offsets[i] = new Vector2(dx, dy) * step;
				total += weights[i];
			}
			for (int i = 0; i < TapCount; i++)
			{
				weights[i] /= total;
			}

			effect.Parameters["Weights"].SetValue(weights);
			effect.Parameters["Offsets"].SetValue(offsets);
		}

		/// <summary>
		/// Binds the render target and fills it with the texture drawn through the effect.
		/// </summary>
		public void DrawFullscreenQuad(Texture2D texture, RenderTarget2D renderTarget, Effect effect, IntermediateBuffer currentBuffer)
		{
			graphicsDevice.SetRenderTarget(renderTarget);
			DrawFullscreenQuad(texture, renderTarget.Width, renderTarget.Height, effect, currentBuffer);
		}

		/// <summary>
		/// Draws the texture through the effect, stretched over width by height pixels of the bound
		/// target from its corner, replacing what was there.
		/// </summary>
		public void DrawFullscreenQuad(Texture2D texture, int width, int height, Effect effect, IntermediateBuffer currentBuffer)
		{
			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearClamp, null, null, effect);
			spriteBatch.Draw(texture, new Rectangle(0, 0, width, height), Color.White);
			spriteBatch.End();
		}
	}
}
