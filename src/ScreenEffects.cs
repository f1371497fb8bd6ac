using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
	/// <summary>
	/// Holds the full-screen effects (bloom, blur, bump mapping, refraction, glow, mesh effects,
	/// fluid, zaps) and the overlay target drawn over the scene.
	/// </summary>
	public class ScreenEffects
	{
		public static ScreenEffects Instance;

		public Bloom Bloom;
		public Blur Blur;
		public Bumpmapping Bumpmapping;
		public Refraction Refraction;
		public InterfaceGlow InterfaceGlow;
		public MeshEffects MeshEffects;
		public FluidRenderer FluidRenderer;
		public ZapRenderer ZapRenderer;

		public bool Visible = true;

		public RenderTarget2D Overlay;
		public bool DrawOverlay;
		public float OverlayAlpha;

		private GraphicsDevice graphicsDevice;
		private SpriteBatch spriteBatch;

		/// <summary>
		/// Set by BeginDraw, so EndDraw knows the frame went into the bloom's scene target.
		/// </summary>
		private bool drawingScene;

		public ScreenEffects()
		{
			Instance = this;
		}

		/// <summary>
		/// Makes and loads every effect. Blur works in the bloom's targets, so the bloom comes
		/// first; the fluid renderer takes ScreenManager.ParticleTex, which must be loaded.
		/// </summary>
		public void LoadContent(Game game)
		{
			graphicsDevice = game.GraphicsDevice;
			spriteBatch = new SpriteBatch(graphicsDevice);

			Bloom = new Bloom();
			Bloom.LoadContent(game);
			Blur = new Blur(game);
			Blur.Bloom = Bloom;
			Blur.LoadContent();
			Bumpmapping = new Bumpmapping(game);
			Bumpmapping.LoadContent();
			Refraction = new Refraction();
			Refraction.LoadContent();
			InterfaceGlow = new InterfaceGlow();
			InterfaceGlow.LoadContent();
			MeshEffects = new MeshEffects();
			MeshEffects.LoadContent();
			FluidRenderer = new FluidRenderer();
			FluidRenderer.LoadContent();
			ZapRenderer = new ZapRenderer();
			ZapRenderer.LoadContent();

			Overlay = NewOverlay();
		}

		/// <summary>
		/// Remakes every target at the new back-buffer size.
		/// </summary>
		public void Reload()
		{
			Bloom.Reload();
			Blur.Reload();
			Bumpmapping.Reload();
			Refraction.Reload();
			InterfaceGlow.Reload();
			MeshEffects.Reload();
			FluidRenderer.Reload();

			Overlay.Dispose();
			Overlay = NewOverlay();
		}

		private RenderTarget2D NewOverlay()
		{
			PresentationParameters pp = graphicsDevice.PresentationParameters;
			return new RenderTarget2D(graphicsDevice, pp.BackBufferWidth, pp.BackBufferHeight, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
		}

		/// <summary>
		/// Called by Start before the screens draw, to redirect drawing into the effect targets.
		/// </summary>
		public void BeginDraw()
		{
			GraphicsDeviceHelpers.PushRenderTargets(graphicsDevice);
			graphicsDevice.SetRenderTarget(Bloom.Scene);
			drawingScene = true;
		}

		/// <summary>
		/// Called by the ScreenManager after the screens: puts the frame through the bloom onto the
		/// target BeginDraw found, then lays the overlay over it while DrawOverlay is set.
		/// </summary>
		public void EndDraw()
		{
			if (drawingScene)
			{
				drawingScene = false;
				GraphicsDeviceHelpers.PopRenderTargets(graphicsDevice);
				Bloom.Draw();
			}

			if (DrawOverlay)
			{
				spriteBatch.Begin();
				spriteBatch.Draw(Overlay, Overlay.Bounds, Color.White * OverlayAlpha);
				spriteBatch.End();
			}
		}
	}
}
