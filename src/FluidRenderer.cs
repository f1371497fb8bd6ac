/*
 * Draws fluid particles as a surface in two passes. PrepareDraw splats each active particle sprite
 * into FluidData in world space, then runs the fluid effect over FluidData, writing FluidResult
 * and Normals together. It leaves the back buffer as the render target. Draw, called afterwards,
 * copies FluidResult onto whatever target is current.
 */
#region Using Statements

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
#endregion


namespace Medusa
{
	public class FluidRenderer
	{
		ScreenManager screenManager;
		GraphicsDevice graphicsDevice;
		SpriteBatch spriteBatch;
		
		Effect fluidEffect;
		
		Texture2D particleTex;
		Vector2 particleTexOrigin;

		public RenderTarget2D FluidData;
		public RenderTarget2D FluidResult;
		public RenderTarget2D Normals;
		
		/// <summary>
		/// Takes the device and the shared sprite batch from the screen manager instance, so that
		/// instance has to exist first.
		/// </summary>
		public FluidRenderer()
		{
			this.screenManager = ScreenManager.instance;
			this.graphicsDevice = screenManager.GraphicsDevice;
			this.spriteBatch = screenManager.SpriteBatch;
		}
		
		public void LoadContent()
		{
			fluidEffect = screenManager.Content.Load<Effect>("FluidEffect");
			
			particleTex = screenManager.ParticleTex;
			particleTexOrigin = screenManager.ParticleTexOrigin;
			
			Reload();
		}
		
		/// <summary>
		/// Recreates all three targets at the back buffer size with no depth buffer, and updates
		/// renderSize from the viewport.
		/// </summary>
		public void Reload()
		{
			PresentationParameters pp = graphicsDevice.PresentationParameters;

            if (FluidData != null)
                FluidData.Dispose();
			
            if (FluidResult != null)
                FluidResult.Dispose();
			
            if (Normals != null)
                Normals.Dispose();
			
            FluidData = new RenderTarget2D(graphicsDevice, pp.BackBufferWidth, pp.BackBufferHeight, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.DiscardContents);
			FluidResult = new RenderTarget2D(graphicsDevice, pp.BackBufferWidth, pp.BackBufferHeight, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.DiscardContents);
			Normals = new RenderTarget2D(graphicsDevice, pp.BackBufferWidth, pp.BackBufferHeight, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.DiscardContents);
			fluidEffect.Parameters["renderSize"].SetValue(new Vector2(graphicsDevice.Viewport.Width, graphicsDevice.Viewport.Height));
		}
		
		public void PrepareDraw()
		{
			FluidSimulation fluidSim = Engine.instance.FluidSimulation;
            SingleplayerSettings settings = screenManager.SingleplayerSettings;

            // With no particles, the two result targets are still cleared, so nothing from an
            // earlier frame stays in FluidResult or Normals.
            if (fluidSim.NumActiveParticles == 0)
			{
				graphicsDevice.SetRenderTargets(FluidResult, Normals);
				graphicsDevice.Clear(Color.Transparent);
			    graphicsDevice.SetRenderTarget(null);
				return;
			}
			
			// PRE
			graphicsDevice.SetRenderTargets(FluidData);
			graphicsDevice.Clear(Color.Transparent);

            // The camera transform maps particle positions, converted to display units, onto the
            // screen.
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, Engine.instance.Camera.transform);
			for (int i = 0; i < fluidSim.NumActiveParticles; i++)
			{
				Particle particle = fluidSim.Particles[fluidSim.ActiveParticles[i]];
				spriteBatch.Draw(particleTex, ConvertUnits.ToDisplayUnits(particle.Position), null, particle.Color, 0, particleTexOrigin, screenManager.ScreenScale, SpriteEffects.None, 0f);
			}
			spriteBatch.End();
			
			// EFFECT
			graphicsDevice.SetRenderTargets(FluidResult, Normals);
			graphicsDevice.Clear(Color.Transparent);
			spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, fluidEffect);
			spriteBatch.Draw(FluidData, FluidData.Bounds, Color.White);
			spriteBatch.End();
			
			graphicsDevice.SetRenderTarget(null);
		}
		
		public void Draw()
		{
			FluidSimulation fluidSim = Engine.instance.FluidSimulation;
			
			if (fluidSim.NumActiveParticles == 0)
			{
				return;
			}
			
			spriteBatch.Begin();
			spriteBatch.Draw(FluidResult, FluidResult.Bounds, Color.White);
			spriteBatch.End();
		}
	}
}
