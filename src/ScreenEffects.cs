using System;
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

		public ScreenEffects()
		{
			Instance = this;
		}

		/// <summary>
		/// Called by Start before the screens draw, to redirect drawing into the effect targets.
		/// </summary>
		public void BeginDraw()
		{
			throw new NotImplementedException();
		}
	}
}
