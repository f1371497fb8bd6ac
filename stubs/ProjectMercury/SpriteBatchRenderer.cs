// Replacement for the Mercury particle library (namespace ProjectMercury.Renderers): own minimal code written from the game's calls.
// Draws an effect's live particles with a SpriteBatch, one batch per emitter with its texture and blend mode.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using ProjectMercury.Emitters;

namespace ProjectMercury.Renderers
{
	public class SpriteBatchRenderer
	{
		private SpriteBatch spriteBatch;

		/// <summary>
		/// Makes the sprite batch on the graphics device the content manager's services hold.
		/// </summary>
		public void LoadContent(ContentManager content)
		{
			var graphics = (IGraphicsDeviceService)content.ServiceProvider.GetService(typeof(IGraphicsDeviceService));
			spriteBatch = new SpriteBatch(graphics.GraphicsDevice);
		}

		/// <summary>
		/// Draws the effect with the transform (world to screen). Emitters without a texture
		/// are skipped. A particle's scale is its drawn width in world units.
		/// </summary>
		public void RenderEffect(ParticleEffect effect, ref Matrix transform)
		{
			foreach (Emitter e in effect)
			{
				if (e.ParticleTexture == null || e.ActiveParticlesCount == 0)
					continue;
				Texture2D texture = e.ParticleTexture;
				Vector2 origin = new Vector2(texture.Width, texture.Height) / 2f;
				BlendState blend = e.BlendMode == EmitterBlendMode.Add ? BlendState.Additive : BlendState.AlphaBlend;
				spriteBatch.Begin(SpriteSortMode.Deferred, blend, null, null, null, null, transform);
				for (int i = 0; i < e.ActiveParticlesCount; i++)
				{
					ref Particle p = ref e.Particles[i];
					spriteBatch.Draw(texture, p.Position, null, new Color(p.Colour) * p.Opacity, p.Rotation, origin, p.Scale / texture.Width, SpriteEffects.None, 0f);
				}
				spriteBatch.End();
			}
		}
	}
}
