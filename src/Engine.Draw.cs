/*
 * Renders one frame of the level by building a stack of offscreen layers and compositing them into
 * the final image. The engine first fills separate render targets: three parallax horizons,
 * background, decals and foreground. It blends the horizons and background into one layer, then
 * stacks stars, horizons, the game layer, additive sprites, foreground and decals into
 * ScreenLayer. That result is copied to SceneUnlitLayer, and unless low detail mode is on, the
 * lighting and refraction effects turn it into FinalScreen. After the saved render targets are
 * restored, one of those images is drawn to the screen with optional debug overlays. LevelSection
 * is the serializable data of a level part, and its BackgroundColor is used as fog colour.
 */
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using ProjectMercury.Renderers;
using Steamworks;
using Spine;
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Medusa;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Medusa.Physics;
using Medusa.Physics.Dynamics;
using Medusa.Physics.Collision;
using Medusa.Physics.Collision.Shapes;
using Medusa.Physics.Dynamics.Contacts;
using Medusa.Physics.Dynamics.Joints;
using Microsoft.Xna.Framework.Content;

namespace Medusa
{
	public partial class Engine : GameScreen
	{
        /// <summary>
        /// Each bit of HideLayers hides one layer: a test like (HideLayers &amp; L) != L is true
        /// when layer L is visible. While the console is active, every layer pass is skipped, but
        /// fluids, screen effects and the final composite still run.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // Both matrices come from the simulation camera and are reset here each frame, because
            // the horizon passes below overwrite effect.View with their own parallax views.
            graphicsDevice = ScreenManager.GraphicsDevice;
            Matrix proj = Camera.SimProjection;
            Matrix view = Camera.SimView;

            Camera.CurrentTransform = Camera.transform;
            ScreenManager.ScreenEffects.Blur.CameraPosition = Camera.Position;

            effect.Projection = proj;
            effect.View = view;

            // Saves the current render targets. PopRenderTargets near the end restores them, and
            // the finished image is then drawn to the restored target.
            GraphicsDeviceHelpers.PushRenderTargets(graphicsDevice);

            if (!ScreenManager.console.Active)
            {
                // This gather runs before any pass that reads the Renderable lists, and those
                // lists are cleared again at the end of this branch.
                GatherRendableEntities();

                if ((HideLayers & Layer.GAME) != Layer.GAME)
                {
                    // Runs under the same hidden-layer test as the GameLayer composite in the
                    // scene pass below, so GameLayer is drawn only on frames where this step ran.
                    PrepareGame();
                }
                BrushShader.Parameters["ToColor"]
                    .SetValue(new Vector4(1f,1f,1f,1f));
#region Horizon 3
                // The farthest horizon is cleared to black, not transparent, because it is later
                // drawn additively into ScreenLayer, where black adds nothing to the stars
                // underneath.
                graphicsDevice.SetRenderTarget(Horizon3Layer);
                // BeginDraw and the DrawBlur call below enclose this layer's drawing, so the blur
                // effect works on the far horizon pass.
                ScreenManager.ScreenEffects.Blur.BeginDraw();

                graphicsDevice.Clear(Color.Black);
                Camera.CurrentTransform = Camera.transform_horizon3;
                effect.View = Camera.transform_horizon3_view;

                if ((HideLayers & Layer.HORIZON3) != Layer.HORIZON3)
                {
                    var entities = EntityLayers[Layer.HORIZON3];

                    // Additive blending lets overlapping far-horizon sprites add light. The
                    // horizon3 transform gives this layer its own parallax against the main
                    // camera.
                    Spritebatch.Begin(SpriteSortMode.BackToFront, BlendState.Additive, SamplerState.LinearWrap, null, null, null, Camera.CurrentTransform);
                    for (int i = 0; i < entities.Count; i++)
                    {
                        var entity = entities[i];
                        // Entities without a draw delegate or flagged off screen are skipped. This
                        // same check guards every EntityLayers loop in the method.
                        if (entity.Draw != null && entity.OffScreen == false)
                            entity.Draw(entity);
                    }
                    Spritebatch.End();
                }

                ScreenManager.ScreenEffects.Blur.DrawBlur(gameTime);

#endregion
#region Horizon 2
                // The nearer horizon is cleared transparent, so only the pixels its entities draw
                // cover what lies behind it when it is blended into HorizonsLayer.
                graphicsDevice.SetRenderTarget(Horizon2Layer);
                graphicsDevice.Clear(Color.Transparent);

                Camera.CurrentTransform = Camera.transform_horizon2;
                effect.View = Camera.transform_horizon2_view;
                if ((HideLayers & Layer.HORIZON2) != Layer.HORIZON2)
                {
                    var entities = EntityLayers[Layer.HORIZON2];

                    // The same loop as horizon 3, but with alpha blending and the horizon2
                    // transform, so this layer scrolls at its own parallax rate.
                    Spritebatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, null, Camera.CurrentTransform);
                    for (int i = 0; i < entities.Count; i++)
                    {
                        var entity = entities[i];
                        if (entity.Draw != null && entity.OffScreen == false)
                            entity.Draw(entity);
                    }
                    Spritebatch.End();
                }
#endregion
#region Horizon 1
                graphicsDevice.SetRenderTarget(Horizon1Layer);
                graphicsDevice.Clear(Color.Transparent);

                Camera.CurrentTransform = Camera.transform_horizon1;
                effect.View = Camera.transform_horizon1_view;
                if ((HideLayers & Layer.HORIZON1) != Layer.HORIZON1)
                {
                    var entities = EntityLayers[Layer.HORIZON1];

                    // Same pattern as horizon 2, with the horizon1 transform.
                    Spritebatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, null, Camera.CurrentTransform);
                    for (int i = 0; i < entities.Count; i++)
                    {
                        var entity = entities[i];
                        if (entity.Draw != null && entity.OffScreen == false)
                            entity.Draw(entity);
                    }
                    Spritebatch.End();
                }
#endregion
#region Background
                graphicsDevice.SetRenderTarget(BackgroundLayer);
                graphicsDevice.Clear(Color.Transparent);
                                                
                // The camera transform and view are put back to the main camera here, because the
                // horizon passes left their own matrices in place.
                Camera.CurrentTransform = Camera.transform;
                effect.View = Camera.SimView;
                if ((HideLayers & Layer.BACKGROUND) != Layer.BACKGROUND)
                {
                    // The renderable background lists are drawn without the null-delegate or
                    // off-screen checks that the EntityLayers loops use.
                    Spritebatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, null, Camera.transform);
                    for (int i = 0; i < RenderableBackground.Count; i++) {
                        var entity = RenderableBackground[i];
                        entity.Draw(entity);
                    }
                    Spritebatch.End();

                    // Skeletons get their own batch after the background sprites, so they always
                    // cover them, whatever their depth values; BackToFront sorts only inside one
                    // batch.
                    Spritebatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, null, Camera.transform);
                    for (int i = 0; i < RenderableBackgroundSkeletons.Count; i++)
                    {
                        var entity = RenderableBackgroundSkeletons[i];
                        entity.Draw(entity);
                    }
                    Spritebatch.End();
                }
#endregion
#region Horizons
                graphicsDevice.SetRenderTarget(HorizonsLayer);
                // Binds OpaqueLayer to sampler slot 1, next to the sprite texture, for
                // BackgroundShader while the horizons and background are blended.
                graphicsDevice.Textures[1] = OpaqueLayer;
                ScreenManager.ScreenEffects.Blur.BeginDraw();
                graphicsDevice.Clear(Color.Transparent);

                // Horizons are blended far to near into one target: horizon 2, then horizon 1,
                // then the background. Each one gets its own contrast, brightness and saturation
                // from the settings, and all three are fogged toward the level section's
                // background colour.
                Spritebatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, BackgroundShader);
                BackgroundShader.Parameters["Contrast"]
                    .SetValue(ScreenManager.SingleplayerSettings.Horizon2Contrast);
                BackgroundShader.Parameters["Brightness"]
                    .SetValue(ScreenManager.SingleplayerSettings.Horizon2Brightness);
                BackgroundShader.Parameters["Saturation"]
                    .SetValue(ScreenManager.SingleplayerSettings.Horizon2Saturation);
                BackgroundShader.Parameters["FogColor"]
                    .SetValue(LevelSection.BackgroundColor);
                // Set once here and not reset before the horizon 1 draw, so that draw also runs
                // with OpaqueLayer true. The background draw below sets it to false.
                BackgroundShader.Parameters["OpaqueLayer"]
                    .SetValue(true);
                Spritebatch.Draw(Horizon2Layer, Vector2.Zero, Color.White);
                Spritebatch.End();

                Spritebatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, BackgroundShader);
                BackgroundShader.Parameters["Contrast"]
                    .SetValue(ScreenManager.SingleplayerSettings.Horizon1Contrast);
                BackgroundShader.Parameters["Brightness"]
                    .SetValue(ScreenManager.SingleplayerSettings.Horizon1Brightness);
                BackgroundShader.Parameters["Saturation"]
                    .SetValue(ScreenManager.SingleplayerSettings.Horizon1Saturation);
                BackgroundShader.Parameters["FogColor"]
                    .SetValue(LevelSection.BackgroundColor);
                Spritebatch.Draw(Horizon1Layer, Vector2.Zero, Color.White);
                Spritebatch.End();

                // Called after both horizons are blended into HorizonsLayer and before the
                // background is drawn over them.
                ScreenManager.ScreenEffects.Blur.DrawBlur(gameTime);

                Spritebatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, BackgroundShader);
                BackgroundShader.Parameters["Contrast"]
                    .SetValue(ScreenManager.SingleplayerSettings.BackgroundContrast);
                BackgroundShader.Parameters["Brightness"]
                    .SetValue(ScreenManager.SingleplayerSettings.BackgroundBrightness);
                BackgroundShader.Parameters["Saturation"]
                    .SetValue(ScreenManager.SingleplayerSettings.BackgroundSaturation);
                BackgroundShader.Parameters["FogColor"]
                    .SetValue(LevelSection.BackgroundColor);
                BackgroundShader.Parameters["OpaqueLayer"]
                    .SetValue(false);
                Spritebatch.Draw(BackgroundLayer, Vector2.Zero, Color.White);
                Spritebatch.End();
#endregion
#region Decal
                // In low detail mode the whole decal pass is skipped, including the decal entities
                // and the Decals list.
                if (!ScreenManager.GameConfig.LowDetailMode)
                {
                    graphicsDevice.SetRenderTarget(DecalLayer);
                    graphicsDevice.Clear(Color.Transparent);

                    // Decal entities and the Decals list are drawn in world space through
                    // Camera.transform. Immediate mode draws each sprite in call order, so later
                    // decals cover earlier ones.
                    Spritebatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, null, Camera.transform);
                    var entities = EntityLayers[Layer.DECAL];
                    for (int i = 0; i < entities.Count; i++)
                    {
                        var entity = entities[i];
                        if (entity.Draw != null && entity.OffScreen == false)
                            entity.Draw(entity);
                    }
                    // Every decal is a region of the one DecalsDict atlas texture. Its position is
                    // converted from simulation units to pixels. The origin is half the region
                    // size, so a 64 by 32 region rotates and scales around (32, 16), its centre.
                    foreach (var decal in Decals)
                    {
                        Spritebatch.Draw(
                           ScreenManager.DecalsDict.Texture,
                           ConvertUnits.ToDisplayUnits(decal.Position),
                           decal.Texture.Location,
                           Color.White,
                           decal.Rotation,
                           new Vector2(decal.Texture.Width, decal.Texture.Height) * 0.5f,
                           decal.Scale,
                           SpriteEffects.None,
                           0);
                    }
                    Spritebatch.End();
                }
#endregion
#region Foreground
                graphicsDevice.SetRenderTarget(ForegroundLayer);
                graphicsDevice.Clear(Color.Transparent);

                // Foreground sprites and skeletons are drawn like the background ones: in two
                // batches, skeletons on top, and without per-entity checks.
                if ((HideLayers & Layer.FOREGROUND) != Layer.FOREGROUND)
                {
                    Spritebatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, null, Camera.transform);
                    for (int i = 0; i < RenderableForeground.Count; i++)
                    {
                        var entity = RenderableForeground[i];
                        entity.Draw(entity);
                    }
                    Spritebatch.End();

                    Spritebatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, null, Camera.transform);
                    for (int i = 0; i < RenderableForegroundSkeletons.Count; i++)
                    {
                        var entity = RenderableForegroundSkeletons[i];
                        entity.Draw(entity);
                    }
                    Spritebatch.End();
                }

                // These four preparation steps run at this point, after every offscreen layer
                // above has been filled and before ScreenLayer is composed.
                PrepareScreenEffect_OpaqueLayer();
                PrepareScreenEffect_Bumpmapping();
                PrepareScreenEffect_Refraction();
                PrepareScreenEffect_Overlay(gameTime);
#endregion
#region Scene
                graphicsDevice.SetRenderTarget(ScreenLayer);
                // ScreenLayer is built back to front: stars, far horizon, blended horizons,
                // background particles, gibbed skeletons, game layer, additives, foreground, then
                // decals.
                graphicsDevice.Clear(Color.Black);

                Camera.CurrentTransform = Camera.transform;
                effect.View = Camera.SimView;

                Spritebatch.Begin(SpriteSortMode.BackToFront, BlendState.Additive, SamplerState.LinearWrap, null, null, null, Camera.CurrentTransform);
                // The star field is one 5000 by 5000 world-space rectangle. Its top-left corner is
                // placed so the rectangle is centred on the camera.
                const int repeatWidth = 5000;
                const int repeatHeight = 5000;
                var starmapOffset = new Vector2(repeatWidth, repeatHeight);

                var position = Camera.Position - new Vector2(starmapOffset.X / 2, starmapOffset.Y / 2);
                // The source rectangle is offset by the position times the parallax factor, and it
                // may reach past the texture's edges; LinearWrap makes the texture repeat there.
                // For example, camera (1000, 400) gives position (-1500, -2100), and parallax 0.1
                // gives a source offset of (-150, -210), so the stars move slower than the world.
                Vector2 scroll = position * SingleplayerSettings.Instance.StarMapParallax;
                Spritebatch.Draw(ScreenManager.StarBackground, 
                    new Rectangle((int)Math.Round(position.X), (int)Math.Round(position.Y), repeatWidth, repeatHeight),
                    new Rectangle((int)Math.Round(scroll.X), (int)Math.Round(scroll.Y), repeatWidth, repeatHeight),
                    Color.White);

                {
                    // The second copy of the same texture uses a fixed (1000, 1000) source offset
                    // and a second parallax factor, so the two star layers don't line up and drift
                    // at different rates.
                    var starmapOffset2 = new Vector2(1000, 1000);
                    scroll = starmapOffset2 + (position * SingleplayerSettings.Instance.StarMapParallax2);
                    Spritebatch.Draw(ScreenManager.StarBackground,
                        new Rectangle((int)Math.Round(position.X), (int)Math.Round(position.Y), repeatWidth, repeatHeight),
                        new Rectangle((int)Math.Round(scroll.X), (int)Math.Round(scroll.Y), repeatWidth, repeatHeight),
                        Color.White);
                }
                Spritebatch.End();

                // Horizon3Layer is drawn in screen space with no transform. Additive blending
                // makes its black clear colour invisible over the stars.
                Spritebatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.LinearWrap, null, null, null);
                Spritebatch.Draw(Horizon3Layer, Vector2.Zero, Color.White);
                Spritebatch.End();

                Spritebatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, null);
                Spritebatch.Draw(HorizonsLayer, Vector2.Zero, Color.White);
                Spritebatch.End();

                // Background particle effects are drawn only outside the editor, and only those
                // that have live particles.
                if (GameType != GameType.Editor)
                {
                    foreach (var effect2D in Particles.BGParticles)
                    {
                        if (effect2D.ActiveParticlesCount > 0)
                        {
                            ScreenManager.ParticleRenderer.RenderEffect(effect2D, ref Camera.transform);
                        }
                    }
                }
                // Each gibbed skeleton gets its own Begin, Draw and End on the skeleton renderer,
                // in world space.
                foreach (var skeleton in GibbedSkeletons)
                {
                    ScreenManager.SkeletonRenderer.BeginColor(Camera.transform, false, false);
                    ScreenManager.SkeletonRenderer.Draw(skeleton.Skeleton);
                    ScreenManager.SkeletonRenderer.End();
                }

                if ((HideLayers & Layer.GAME) != Layer.GAME)
                {
                    Spritebatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, null);
                    Spritebatch.Draw(GameLayer, Vector2.Zero, Color.White);
                    Spritebatch.End();
                    

                    // Additive entities are drawn right after the game layer, so their light adds
                    // on top of it but stays under the foreground and decals.
                    Spritebatch.Begin(SpriteSortMode.Immediate, BlendState.Additive, SamplerState.LinearWrap, null, null, null, Camera.transform);
                    for (int i = 0; i < RenderableAdditives.Count; i++)
                    {
                        GameObject entity = RenderableAdditives[i];
                        entity.Draw(entity);
                    }

                    Spritebatch.End();
                }
                

                Spritebatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, null);
                Spritebatch.Draw(ForegroundLayer, Vector2.Zero, Color.White);
                Spritebatch.End();

                // The foreground is bound to sampler slot 1 before the decal layer is drawn, so
                // DecalShader can read the foreground while placing decals over it.
                graphicsDevice.Textures[1] = ForegroundLayer;
                
                Spritebatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, DecalShader);
                Spritebatch.Draw(DecalLayer, Vector2.Zero, Color.White);
                Spritebatch.End();

                graphicsDevice.SetRenderTarget(SceneUnlitLayer);
                // SceneUnlitLayer is cleared to white, and then the whole of ScreenLayer is
                // alpha-blended onto it.
                graphicsDevice.Clear(Color.White);
                Spritebatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, null);
                Spritebatch.Draw(ScreenLayer, Vector2.Zero, Color.White);
                Spritebatch.End();

                // Clears the lists filled by this frame's gather, so the next frame starts empty.
                // RenderableLights is cleared later, and only when the lighting effects run.
                RenderableBackground.Clear();
                RenderableBackgroundSkeletons.Clear();
                RenderableForeground.Clear();
                RenderableForegroundSkeletons.Clear();
                RenderableGameEntities.Clear();
                RenderableEmissives.Clear();
                RenderableRefractives.Clear();
                RenderableAdditives.Clear();
#endregion
            }

            if (ScreenManager.ScreenEffects.FluidRenderer != null)
            ScreenManager.ScreenEffects.FluidRenderer.Draw();
            
            if (!ScreenManager.GameConfig.LowDetailMode)
            {
                // Lighting reads the unlit scene and the gathered lights and writes SceneLitLayer.
                // Refraction then reads SceneLitLayer and writes FinalScreen, so this order
                // matters.
                ScreenManager.ScreenEffects.Bumpmapping.Draw(gameTime, SceneUnlitLayer, SceneLitLayer, RenderableLights);

                ScreenManager.ScreenEffects.Refraction.Draw(gameTime, SceneLitLayer, ScreenManager.FinalScreen);

                RenderableLights.Clear();
            }
            
            ScreenManager.ScreenEffects.MeshEffects.Draw(gameTime);

            #region PostProcess
            if ((HideLayers & Layer.GAME) != Layer.GAME)
            {
                // Copies Camera.transform into a local, because RenderEffect takes the matrix by
                // ref. The background particles above pass the field itself.
                var matrix = Camera.transform;
                if (GameType != GameType.Editor)
                {
                    foreach (var effect2D in Particles.GParticles)
                    {
                        if (effect2D.ActiveParticlesCount > 0)
                        {
                            ScreenManager.ParticleRenderer.RenderEffect(effect2D, ref matrix);
                        }
                    }
                }
            }
            

            // Fullbright entities are drawn after lighting and refraction, into whatever render
            // target those steps left bound, before the saved targets are restored.
            if ((HideLayers & Layer.FULLBRIGHT) != Layer.FULLBRIGHT)
            {
                var entities = EntityLayers[Layer.FULLBRIGHT];

                Spritebatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, null, Camera.transform);
                for (int i = 0; i < entities.Count; i++)
                {
                    var entity = entities[i];
                    if (entity.Draw != null && entity.OffScreen == false)
                        entity.Draw(entity);
                }
                Spritebatch.End();
            }

            GraphicsDeviceHelpers.PopRenderTargets(graphicsDevice);
            // The restored target is cleared and gets one full-screen image. Low detail mode, or
            // screen effects turned off, shows SceneUnlitLayer; otherwise FinalScreen, the lit and
            // refracted result.
            graphicsDevice.Clear(Color.Black);
            Spritebatch.Begin();
            
            if (ScreenManager.GameConfig.LowDetailMode)
            {
                Spritebatch.Draw(SceneUnlitLayer, SceneUnlitLayer.Bounds, Color.White);
            }
            else
            {
                if (!ScreenManager.ScreenEffects.Visible)
                {
                    Spritebatch.Draw(SceneUnlitLayer,
                        SceneUnlitLayer.Bounds,
                        Color.White);
                }
                else
                {
                    Spritebatch.Draw(ScreenManager.FinalScreen,
                        ScreenManager.FinalScreen.Bounds,
                        Color.White);
                }
            }

            Spritebatch.End();
            
            if (NormalMapOverlay)
            {
                Spritebatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, null);
                // The bump-map normals are stretched to the full screen size, while the refraction
                // normals below are drawn at their own size from the top-left corner.
                Spritebatch.Draw(ScreenManager.ScreenEffects.Bumpmapping.Normals, new Rectangle(0, 0, (int)ScreenManager.ScreenSize.X, (int)ScreenManager.ScreenSize.Y), Color.White);

                Spritebatch.End();
            }
            if (RefractionMapOverlay)
            {
                Spritebatch.Begin();
                Spritebatch.Draw(ScreenManager.ScreenEffects.Refraction.Normals, Vector2.Zero, Color.White);
                Spritebatch.End();
            }
            if (LightingOverlay)
            {
                // The lighting overlay clears the target first, so it replaces the scene and any
                // overlays drawn before it.
                graphicsDevice.Clear(Color.Black);
                Spritebatch.Begin();

                Spritebatch.Draw(ScreenManager.ScreenEffects.Bumpmapping.Lighting, Vector2.Zero, Color.White);
                Spritebatch.End();
            }

            #endregion
            // The console and the base screen draw come last, so they sit above the scene and
            // every debug overlay.
            DrawConsole(gameTime, false);
            base.Draw(gameTime);
        }

        /// <summary>
        /// Returns a point on the unit circle at angle seconds times speed, in radians. For
        /// example, at 3.1416 seconds with speed 0.5 the angle is about pi/2, which gives roughly
        /// (0, 1).
        /// </summary>
        private static Vector2 MoveInCircle(GameTime gameTime, float speed)
        {
            double angle = gameTime.TotalGameTime.TotalSeconds * speed;
            float x = (float)Math.Cos(angle);
            float y = (float)Math.Sin(angle);
            return new Vector2(x, y);
        }
    }

    /// <summary>
    /// Holds a level section's contents as plain public fields. The Serializable attribute lets the
    /// .NET runtime serializers write it, including BinaryFormatter, which this file imports. The
    /// array fields start as null until they are assigned.
    /// </summary>
    [Serializable]
    public class LevelSection
    {
        public Entity[] Entities;

        /// <summary>
        /// The section size defaults to 100 by 100 if no other value is set.
        /// </summary>
        public float Width = 100f;
        public float Height = 100f;

        public string ColorName;
        public Color Color;

        /// <summary>
        /// Colours are stored as RGBA vectors in the 0 to 1 range. BackgroundColor is passed to
        /// BackgroundShader as FogColor for the horizon and background blends.
        /// </summary>
        public Vector4 AmbientColor = new Vector4(0.15f, 0.15f, 0.15f, 1.0f);
        public Vector4 BackgroundColor = new Vector4(0.44f, 0.21f, 0.08f, 1f);


        public Character[] Characters;

        public Brush[] Brushes;

        public GameObject[] GameObject;

        public Collision[] Collision;

        public ParticleEnt[] Particles;

        public SoundEffectEnt[] Sounds;
    }
}
