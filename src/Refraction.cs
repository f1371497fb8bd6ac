/*
 * Bends the scene through a normal map. Reload sizes Normals to the back buffer, and Draw binds
 * Normals to texture slot 1 and draws sceneInput through the refraction effect into sceneOutput.
 */
#region Using Statements

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace Medusa
{
	public class Refraction
	{
		ScreenManager screenManager;
		GraphicsDevice graphicsDevice;
		SpriteBatch spriteBatch;
		
		Effect refractionEffect;

		public RenderTarget2D Normals;
		
		public Refraction()
		{
			this.screenManager = ScreenManager.instance;
			this.graphicsDevice = screenManager.GraphicsDevice;
			this.spriteBatch = screenManager.SpriteBatch;
		}
		
		public void LoadContent()
		{
			refractionEffect = screenManager.Content.Load<Effect>("Refraction");
			Reload();
		}
		
		public void Reload()
		{
			PresentationParameters pp = graphicsDevice.PresentationParameters;

            if (Normals != null) Normals.Dispose();
			// PreserveContents keeps this target's pixels when other targets are set in between.
			Normals = new RenderTarget2D(graphicsDevice, 
			                              pp.BackBufferWidth, 
			                              pp.BackBufferHeight, 
			                              false, 
			                              pp.BackBufferFormat, 
			                              pp.DepthStencilFormat, 
			                              pp.MultiSampleCount, 
                                          RenderTargetUsage.PreserveContents);

            refractionEffect.Parameters["screenSize"].SetValue(new Vector2(graphicsDevice.Viewport.Width, graphicsDevice.Viewport.Height));
		}
		
		public void Draw(GameTime gameTime, RenderTarget2D sceneInput, RenderTarget2D sceneOutput)
		{
			// While screen effects are hidden, sceneOutput is left untouched.
			if (!ScreenEffects.Instance.Visible) return;
			
			graphicsDevice.SetRenderTarget(sceneOutput);
			
			// Slot 0 holds sceneInput from the sprite batch, and slot 1 holds the normals the
			// effect samples.
			graphicsDevice.Textures[1] = Normals;
			spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.LinearClamp, null, null, refractionEffect);
			spriteBatch.Draw(sceneInput, sceneInput.Bounds, Color.White);
			spriteBatch.End();
		}
	}
}
