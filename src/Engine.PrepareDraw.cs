/*
 * Turns the engine's renderable entities into per-frame draw lists and then fills the render
 * targets that later compositing reads. GatherRendableEntities culls entities against the camera's
 * view box and sorts them by layer, skeleton, opacity, emissive, refraction and additive settings
 * into the Renderable* lists. The Prepare methods draw from those lists: the opaque background,
 * the normal-map pass (horizons, background, game, characters, foreground, fluid), the emissive
 * mask, the refraction normals and the colour GameLayer. The normal pass binds OpaqueLayer as a
 * texture, and it clears RenderableBackgroundSkeletons once they are drawn, so this frame's gather
 * must come before these passes. The NormalMapDrawing, EmissiveMapDrawing and RefractionMapDrawing
 * flags are true only while their passes run.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Medusa
{
    public partial class Engine : GameScreen
    {
        /// <summary>
        /// Rebuilds every Renderable* list from RenderableEntities. Lights are collected before any
        /// culling, and the other lists only get entities that are on screen and overlap the
        /// camera's view box.
        /// </summary>
        private void GatherRendableEntities()
        {
            // Each call starts from empty lists. Without these clears, entries from earlier frames
            // would pile up and be drawn again.
            RenderableBackground.Clear();
            RenderableBackgroundSkeletons.Clear();
            RenderableOpaqueBackground.Clear();
            RenderableForeground.Clear();
            RenderableForegroundSkeletons.Clear();
            RenderableGameEntities.Clear();
            RenderableEmissives.Clear();
            RenderableRefractives.Clear();
            RenderableAdditives.Clear();
            RenderableLights.Clear();

            // True only when HideLayers contains every bit of the layer value. A hidden layer
            // skips its own lists but still feeds the refraction and additive lists.
            Boolean hideBackground = (HideLayers & Layer.BACKGROUND) == Layer.BACKGROUND;
            Boolean hideForeground = (HideLayers & Layer.FOREGROUND) == Layer.FOREGROUND;

            // Compute bounding box of camera visible region.
            Vector2 pos = Camera._currentPosition;
            float zoom = Camera._currentZoom;
            // The view's size in world units is screen pixels divided by zoom, converted to sim
            // units. For example, 1280 pixels at zoom 2 covers 640 display units before
            // conversion, so zooming in shrinks the box.
            float width = ConvertUnits.ToSimUnits(ScreenManager.ScreenSize.X / zoom);
            float height = ConvertUnits.ToSimUnits(ScreenManager.ScreenSize.Y / zoom);
            // p0 is the minimum corner and p1 the maximum corner of a box centred on the camera
            // position.
            Vector2 p0 = new Vector2(pos.X - width * 0.5f, pos.Y - height * 0.5f);
            Vector2 p1 = new Vector2(pos.X + width * 0.5f, pos.Y + height * 0.5f);

            for (int i = 0; i < RenderableEntities.Count; i++)
            {
                Entity entity = RenderableEntities[i];

                // Lights are added before the OffScreen and bounding-box tests, so lights outside
                // the view still reach RenderableLights.
                if (entity.Type == EntityType.OBJECT &&
                    entity.GameObject.Class.Type == GameObjectType.LIGHT)
                {
                    RenderableLights.Add(entity.GameObject);
                }

                if (entity.OffScreen)
                    continue;

                if (entity.BoundingBox != null)
                {
                    // This is an axis-aligned overlap test. extentPos is positive on an axis when
                    // the entity's upper edge lies before the view's minimum, and extentNeg is
                    // positive when its lower edge lies past the view's maximum. For example, p0.X
                    // = 10 and Upper.X = 8 give extentPos.X = 2, so the entity is skipped.
                    // Entities without a BoundingBox are never culled here.
                    Vector2 extentPos = p0 - entity.BoundingBox.Upper;
                    Vector2 extentNeg = entity.BoundingBox.Lower - p1;
                    if (extentPos.X > 0.0f || extentPos.Y > 0.0f || extentNeg.X > 0.0f || extentNeg.Y > 0.0f)
                    {
                        continue;
                    }
                }
                var isGO = entity.Type == EntityType.OBJECT;

                // Refractive and additive objects are listed before the layer switch. This happens
                // even when their layer is hidden or their Draw is null.
                if (isGO)
                {
                    GameObject gameObject = entity.GameObject;

                    if (gameObject.Class.RefractionMap != null)
                    {
                        RenderableRefractives.Add(gameObject);
                    }

                    if (gameObject.Class.Additive)
                    {
                        RenderableAdditives.Add(gameObject);
                    }
                }

                switch (entity.Layer)
                {
                case Layer.FOREGROUND:
                {
                    // Skeleton-less foreground entities go only to RenderableForeground. Skeletal
                    // ones can also go to RenderableEmissives, and additive objects stay out of
                    // the skeleton list while keeping their emissive entry.
                    if (hideForeground || entity.Draw == null)
                        continue;

                    if (entity.skeleton == null)
                    {
                        RenderableForeground.Add(entity);
                        continue;
                    }

                    if (entity.skeleton.HasEmissiveMap)
                    {
                        RenderableEmissives.Add(entity);
                    }

                    if (isGO && entity.GameObject.Class.Additive)
                    {
                        continue;
                    }

                    RenderableForegroundSkeletons.Add(entity);
                    continue;
                }

                case Layer.BACKGROUND:
                {
                    if (hideBackground || entity.Draw == null)
                        continue;

                    // Opaque brushes go only to the opaque list, which
                    // PrepareScreenEffect_OpaqueLayer draws with BlendState.Opaque.
                    if (entity.Type == EntityType.BRUSH && entity.Brush.Opaque)
                    {
                        RenderableOpaqueBackground.Add(entity);
                        continue;
                    }

                    if (entity.skeleton == null)
                    {
                        RenderableBackground.Add(entity);
                        continue;
                    }

                    RenderableBackgroundSkeletons.Add(entity);
                    continue;
                }

                // Game-layer entities are kept for drawing only if they have a skeleton, a normal
                // map or texture bounds. Other layers such as CHARACTERS and the horizons match no
                // case and are drawn straight from EntityLayers.
                case Layer.GAME:
                    if (entity.Draw != null)
                    {
                        if (entity.skeleton != null ||
                            (entity.NormalmapTexture != null) ||
                            (entity.TextureBounds != null)
                        )
                        {
                            RenderableGameEntities.Add(entity);
                        }

                        // Unlike the foreground case, this case checks EmissivesDisabled before
                        // adding an entity to the emissive list.
                        if (entity.skeleton != null &&
                            entity.skeleton.HasEmissiveMap &&
                            !entity.EmissivesDisabled)
                        {
                            RenderableEmissives.Add(entity);
                        }
                    }
                    continue;
                }
            }
        }


        #region =========================== [ DRAW TAKE 2 ] ========================

        /// <summary>
        /// Compares the cosine of the angle between forward and the target direction with the
        /// cosine of half the field of view, since dot(edge, forward) is cos(fov/2). For example,
        /// fov = π/2 gives a threshold of about 0.707, and a target 30° off forward gives 0.866, so
        /// it returns true. The comparison is strict, so a target exactly on the edge returns
        /// false.
        /// </summary>
        public bool InFieldOfVision(Vector2 eyePosition, float eyeRotation, Vector2 target, float fovAngleRads)
        {
            Vector2 forward = new Vector2((float)Math.Cos(eyeRotation), (float)Math.Sin(eyeRotation));
            float edgeRotation = eyeRotation - fovAngleRads * 0.5f;
            Vector2 edge = new Vector2((float)Math.Cos(edgeRotation), (float)Math.Sin(edgeRotation));
            Vector2 toTarget = (target - eyePosition);
            toTarget.Normalize();

            return Vector2.Dot(toTarget, forward) > Vector2.Dot(edge, forward);
        }

        /// <summary>
        /// Draws the opaque background brushes into OpaqueLayer in world space with the camera
        /// transform. The bump-mapping pass later samples this target.
        /// </summary>
        public void PrepareScreenEffect_OpaqueLayer()
        {
            graphicsDevice.SetRenderTarget(OpaqueLayer);
            graphicsDevice.Clear(Color.Transparent);
            Spritebatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, SamplerState.LinearWrap, null, null, null, Camera.transform);
            for (int i = 0; i < RenderableOpaqueBackground.Count; i++)
            {
                Entity entity = RenderableOpaqueBackground[i];
                // Opacity, Draw and OffScreen are tested again here at draw time instead of
                // relying only on the gather.
                if (entity.Type == EntityType.BRUSH && !entity.Brush.Opaque)
                    continue;
                if (entity.Draw != null && !entity.OffScreen)
                {
                    entity.Draw(entity);
                }
            }
            Spritebatch.End();
        }


        public void PrepareScreenEffect_Bumpmapping()
        {
            // In low detail mode the whole normal, emissive and mask pass is skipped, so those
            // targets are not redrawn this frame.
            if (ScreenManager.GameConfig.LowDetailMode)
            {
                return;
            }

            NormalMapDrawing = true;

            // (128, 128, 255) is the flat normal facing the viewer in the usual normal-map
            // encoding, so any pixel no horizon entity covers reads as flat.
            ScreenManager.GraphicsDevice.SetRenderTarget(HorizonNormals);
            ScreenManager.ScreenEffects.Blur.BeginDraw();

            ScreenManager.GraphicsDevice.Clear(new Color(128, 128, 255));

            List<Entity> renderables = EntityLayers[Layer.HORIZON2];

            // Horizon 2 uses its own camera transform and view. CurrentTransform and effect.View
            // are switched together so the normal-rotation effect matches the sprite placement.
            Camera.CurrentTransform = Camera.transform_horizon2;
            effect.View = Camera.transform_horizon2_view;
            Spritebatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, ScreenManager.ScreenEffects.Bumpmapping.NormalRotationEffect, Camera.CurrentTransform);
            for (int i = 0; i < renderables.Count; i++)
            {
                Entity entity = renderables[i];
                if (entity.Draw != null && !entity.OffScreen)
                {
                    entity.Draw(entity);
                }
            }
            Spritebatch.End();

            Spritebatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null);
            // A full-screen BlankNormal is laid over horizon 2, with its colour scaled by
            // Horizon2NormalDamping. Horizon 1 is drawn afterwards and gets its own damping, so
            // horizon 2 is damped a second time.
            Spritebatch.Draw(ScreenManager.BlankNormal, new Rectangle(0, 0, (int)ScreenManager.ScreenSize.X, (int)ScreenManager.ScreenSize.Y), Color.White * ScreenManager.SingleplayerSettings.Horizon2NormalDamping);
            Spritebatch.End();

            Camera.CurrentTransform = Camera.transform_horizon1;
            effect.View = Camera.transform_horizon1_view;
            Spritebatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, ScreenManager.ScreenEffects.Bumpmapping.NormalRotationEffect, Camera.CurrentTransform);

            renderables = EntityLayers[Layer.HORIZON1];

            for (int i = 0; i < renderables.Count; i++)
            {
                Entity entity = renderables[i];
                if (entity.Draw != null && !entity.OffScreen)
                {
                    entity.Draw(entity);
                }
            }
            Spritebatch.End();

            Spritebatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null);
            Spritebatch.Draw(ScreenManager.BlankNormal, new Rectangle(0, 0, (int)ScreenManager.ScreenSize.X, (int)ScreenManager.ScreenSize.Y), Color.White * ScreenManager.SingleplayerSettings.Horizon1NormalDamping);
            Spritebatch.End();

            // Finishes the blur that BeginDraw started on the horizon normals before they are
            // reused.
            ScreenManager.ScreenEffects.Blur.DrawBlur(GameTime);

            ScreenManager.GraphicsDevice.SetRenderTarget(ScreenManager.ScreenEffects.Bumpmapping.Normals);
            ScreenManager.GraphicsDevice.Clear(new Color(128, 128, 255));

            // Sampler slot 1 gets OpaqueLayer for the NormalMapHorizon effect.
            // PrepareScreenEffect_OpaqueLayer must therefore have run this frame, or stale opaque
            // contents are sampled.
            graphicsDevice.Textures[1] = OpaqueLayer;

            Spritebatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, NormalMapHorizon);
            Spritebatch.Draw(HorizonNormals, Vector2.Zero, Color.White);
            Spritebatch.End();

            // The main camera transform is restored for the background, game, character and
            // foreground normals.
            Camera.CurrentTransform = Camera.transform;
            effect.View = Camera.SimView;
            Spritebatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, ScreenManager.ScreenEffects.Bumpmapping.NormalRotationEffect, Camera.transform);

            for (int i = 0; i < RenderableBackground.Count; i++)
            {
                Entity entity = RenderableBackground[i];

                // If it is of type ENT, draw it in the same batch
                if (entity.Type != EntityType.OBJECT)
                {
                    // Draw is called without a null check because the gather only adds background
                    // entities whose Draw is set.
                    entity.Draw(entity);
                    continue;
                }

                // Objects without an animation are not drawn here
                else if (entity.AnimationState == null)
                    continue;

                // Otherwise, end the current batch, draw the object with an Animation batch, and then begin a new batch
                else
                {
                    Spritebatch.End();
                    entity.Draw(entity);
                    Spritebatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, ScreenManager.ScreenEffects.Bumpmapping.NormalRotationEffect, Camera.transform);
                }

            }
            Spritebatch.End();

            // Background skeletons are drawn after the sprite batch has ended. The list is then
            // emptied, so later passes this frame find it empty until the next gather.
            for (int i = 0; i < RenderableBackgroundSkeletons.Count; i++)
            {
                Entity entity = RenderableBackgroundSkeletons[i];
                entity.Draw(entity);
            }
            RenderableBackgroundSkeletons.Clear();

            // Background damping blends a BlankNormal over everything drawn so far. The game,
            // character and foreground normals drawn next stay undamped.
            Spritebatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null);
            Spritebatch.Draw(ScreenManager.BlankNormal, new Rectangle(0, 0, (int)ScreenManager.ScreenSize.X, (int)ScreenManager.ScreenSize.Y), Color.White * ScreenManager.SingleplayerSettings.BackgroundNormalDamping);
            Spritebatch.End();

            // Draw gibbed skeleton normals
            foreach (var g in GibbedSkeletons)
            {
                ScreenManager.SkeletonRenderer.CurrentEffect = ScreenManager.SkeletonRenderer.NormalRotationEffect;
                ScreenManager.SkeletonRenderer.BeginNormals(Camera.CurrentTransform);
                ScreenManager.SkeletonRenderer.Draw(g.Skeleton, true, false, false, false);
                ScreenManager.SkeletonRenderer.End();
            }

            Spritebatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, ScreenManager.ScreenEffects.Bumpmapping.NormalRotationEffect, Camera.transform);

            for (int i = 0; i < RenderableGameEntities.Count; i++)
            {
                var entity = RenderableGameEntities[i];
                entity.Draw(entity);
            }
            Spritebatch.End();

            // Characters are drawn while this method has no sprite batch begun, and only those
            // that have a Draw and are not OffScreen.
            renderables = EntityLayers[Layer.CHARACTERS];

            for (int i = 0; i < renderables.Count; i++)
            {
                Entity entity = renderables[i];

                if (entity.Draw != null && !entity.OffScreen)
                {
                    entity.Draw(entity);
                }
            }

            Spritebatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, ScreenManager.ScreenEffects.Bumpmapping.NormalRotationEffect, Camera.transform);

            // Foreground for player light.
            if (Player != null)
            {
                // Only items with a positive weapon charge, whose projectile class has a charge
                // texture, add the normal-map version of that texture at the light's follow bone.
                // A quarter turn is added to the bone rotation. The origin uses integer halves, so
                // a 65-pixel-wide texture gets origin X = 32.
                foreach (InventoryItem item in Player.Inventory.Items.Values)
                {
                    if (item.CurrentWeaponCharge > 0)
                    {
                        GameObjectClass projectileClass = Classes.GameObjectClasses[item.GameObjectClass.ProjectileClassfile];
                        if (projectileClass.HasWeaponChargeTexture)
                        {
                            Texture2D tex = projectileClass.WeaponChargeTexture_Norm;
                            Vector2 origin = new Vector2(tex.Width / 2, tex.Height / 2);
                            Vector2 pos = SpineFunc.GetBonePosition(Player, item.WeaponChargeLightObj.Light.FollowBoneName);
                            float rotation = SpineFunc.GetBoneRotation(Player, item.WeaponChargeLightObj.Light.FollowBoneName);
                            Spritebatch.Draw(tex, ConvertUnits.ToDisplayUnits(pos), null,  Color.White,
                              rotation + (float)(Math.PI / 2),
                              origin, 1f, SpriteEffects.None, 0f);

                        }
                    }
                }
            }

            for (int i = 0; i < RenderableForeground.Count; i++)
            {
                Entity entity = RenderableForeground[i];
                entity.Draw(entity);
            }
            Spritebatch.End();

            // Foreground skeletons get their own batch after the plain foreground sprites, so they
            // are layered above them.
            Spritebatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, ScreenManager.ScreenEffects.Bumpmapping.NormalRotationEffect, Camera.transform);
            for (int i = 0; i < RenderableForegroundSkeletons.Count; i++)
            {
                Entity entity = RenderableForegroundSkeletons[i];
                entity.Draw(entity);
            }
            Spritebatch.End();

            // hack for fluid
            if (ScreenManager.ScreenEffects.FluidRenderer != null && FluidSimulation.NumActiveParticles > 0)
            {
                Spritebatch.Begin();
                Spritebatch.Draw(ScreenManager.ScreenEffects.FluidRenderer.Normals, ScreenManager.ScreenEffects.FluidRenderer.Normals.Bounds, Color.White);
                Spritebatch.End();
            }

            NormalMapDrawing = false;

            // The emissive target is cleared to black. If NoEmissive is set, it stays black apart
            // from the mask drawn below.
            this.ScreenManager.GraphicsDevice.SetRenderTarget(ScreenManager.ScreenEffects.Bumpmapping.Emissive);
            this.ScreenManager.GraphicsDevice.Clear(Color.Black);

            // Emissives, foreground and alpha mask.
            if (!ScreenManager.GameConfig.NoEmissive)
            {
                EmissiveMapDrawing = true;

                // Emissive entities are drawn through SpineFunc.DrawAnimation while
                // EmissiveMapDrawing is true, and the flag is reset afterwards.
                for (int i = 0; i < RenderableEmissives.Count; i++)
                {
                    Entity entity = RenderableEmissives[i];
                    SpineFunc.DrawAnimation(entity);
                }

                EmissiveMapDrawing = false;
            }

            Spritebatch.Begin();
            // ForegroundLayer is drawn tinted black over the whole screen. With alpha blending,
            // this blacks out emissive pixels wherever the foreground has alpha.
            Spritebatch.Draw(ForegroundLayer, new Rectangle(0, 0, (int)ScreenManager.ScreenSize.X, (int)ScreenManager.ScreenSize.Y), Color.Black);
            Spritebatch.End();
        }

        /// <summary>
        /// Draws refraction normals in screen space: the batch has no transform, so world positions
        /// go through ConvertWorldToScreen and scales are multiplied by ScreenScale.
        /// </summary>
        private void PrepareScreenEffect_Refraction()
        {
            RefractionMapDrawing = true;

            graphicsDevice.SetRenderTarget(ScreenManager.ScreenEffects.Refraction.Normals);
            graphicsDevice.Clear(new Color(128, 128, 255));

            Spritebatch.Begin();

            for (int i = 0; i < RenderableRefractives.Count; i++)
            {
                GameObject gameObject = RenderableRefractives[i];

                Vector2 screenPosition = Camera.ConvertWorldToScreen(gameObject.Position);
                // A positive class RefractionScale overrides the object's own scale. For example,
                // object scale 2 with class scale 0 gives 2, and class scale 1.5 gives 1.5.
                float refractionScale = gameObject.Scale;

                if (gameObject.Class.RefractionScale > 0f)
                {
                    refractionScale = gameObject.Class.RefractionScale;
                }

                Vector2 origin;
                if (gameObject.Class.UseRefractionOrigin)
                {
                    origin = gameObject.Class.RefractionOrigin;
                }
                else
                {
                    // Without UseRefractionOrigin, the sprite rotates about the centre of the
                    // refraction map.
                    origin = new Vector2((float)gameObject.Class.RefractionMap.Width, (float)gameObject.Class.RefractionMap.Height) * 0.5f;
                }

                Spritebatch.Draw(gameObject.Class.RefractionMap, screenPosition, null,
                                 gameObject.Color * gameObject.RefractionAlpha,
                                 gameObject.Rotation,
                                 origin, // center
                                 refractionScale * ScreenManager.ScreenScale,
                                 SpriteEffects.None, 0f);
            }

            foreach (Character character in CharacterList)
            {
                if (character.OffScreen)
                    continue;

                // A character's skeleton refraction is drawn only when it has the Invisible
                // powerup, or when it is a player clone and the PlayerCloneEffect setting is on.
                if (character.skeleton.HasRefractionMap)
                {
                    var draw = false;

                    if (ItemsFunc.HasPowerup(character, PowerupEffectType.Invisible))
                    {
                        draw = true;
                    }

                    else if (character.PlayerClone && ScreenManager.instance.GameConfig.PlayerCloneEffect)
                    {
                        draw = true;
                        // This sets the clone skeleton's alpha to 0.1 on the skeleton itself, and
                        // that value stays after this pass.
                        character.skeleton.A = .1f;
                    }

                    if (draw)
                    {
                        SpineFunc.DrawAnimation(character);
                    }
                }

                // Refractive items are skipped, but a skeleton refraction already drawn above for
                // this character is kept.
                if (!character.HasRefractiveItems)
                    continue;

                foreach (InventoryItem inventoryItem in character.Inventory.Items.Values)
                {
                    if (inventoryItem.GameObjectClass.RefractionMap == null || inventoryItem.RefractionAlpha <= 0.0f)
                        continue;

                    // Every refractive item of a character is placed at that character's muzzle
                    // bone, and items with zero or negative RefractionAlpha are skipped.
                    string followBoneName = WeaponsFunc.GetMuzzleName(character);
                    float boneRotation = SpineFunc.GetBoneRotation(character, followBoneName);
                    Vector2 bonePosition = SpineFunc.GetBonePosition(character, followBoneName);

                    // The same override rule applies as for objects: a positive class
                    // RefractionScale replaces the item's RefractionMapScale.
                    float refractionScale = inventoryItem.RefractionMapScale;
                    if (inventoryItem.GameObjectClass.RefractionScale > 0f)
                    {
                        refractionScale = inventoryItem.GameObjectClass.RefractionScale;
                    }

                    Vector2 origin;
                    if (inventoryItem.GameObjectClass.UseRefractionOrigin)
                    {
                        origin = inventoryItem.GameObjectClass.RefractionOrigin;
                    }
                    else
                    {
                        origin = new Vector2((float)inventoryItem.GameObjectClass.RefractionMap.Width, (float)inventoryItem.GameObjectClass.RefractionMap.Height) * 0.5f;
                    }

                    Spritebatch.Draw(inventoryItem.GameObjectClass.RefractionMap, instance.Camera.ConvertWorldToScreen(bonePosition), null,
                                     Color.White * inventoryItem.RefractionAlpha,
                                     boneRotation,
                                     origin, // center
                                     refractionScale * ScreenManager.ScreenScale,
                                     SpriteEffects.None, 0f);
                }
            }

            Spritebatch.End();

            RefractionMapDrawing = false;
        }

        /// <summary>
        /// Returns early when there is no ScreenManager, the HUD is hidden or there is no console
        /// text, so no sprite batch is begun.
        /// </summary>
        public void DrawConsole(GameTime gameTime, Boolean isGlow)
        {
            if (ScreenManager == null || ScreenManager.NoHud || ConsoleText.Count == 0)
                return;

            // Show some text in the corner.
            Spritebatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null);

            // Start at bottom corner, right aligned.
            Vector2 position = new Vector2(ScreenManager.GraphicsDevice.PresentationParameters.BackBufferWidth / 2, ScreenManager.GraphicsDevice.PresentationParameters.BackBufferHeight - (200 * ScreenManager.ScreenScale));

            for (int i = 0; i < ConsoleText.Count; i++)
            {
                ConsoleText ct = ConsoleText[i];
                // fadeAmount is the time left until the line's stored time and is passed to the
                // drawing calls as is.
                float fadeAmount = (float)(ct.time - RealTime);

                if (ct.ConsoleTextType == ConsoleTextType.ObjectiveText)
                {
                    // Objective text is not drawn here.
                }
                else if (ct.ConsoleTextType == ConsoleTextType.LevelnameText)
                {
                    DrawLevelnameLabel(ct.Text, fadeAmount);
                }
                else if (ct.ConsoleTextType == ConsoleTextType.Developer)
                {
                    DrawGameText(ct.Text, Vector2.Zero, false, false, fadeAmount, true, false);
                }
                else
                {
                    DrawGameText(ct.Text, position, true, false, fadeAmount, false, isGlow);

                    // Only regular lines move the position, by the height of one line of
                    // IngameFont measured on a sample string. Level-name and developer text do not
                    // take up rows.
                    position += new Vector2(0, ScreenManager.Fonts.IngameFont.MeasureString("blah").Y);
                }
            }

            Spritebatch.End();
        }

        /// <summary>
        /// The overlay target is redrawn only in the editor or when debug flags are set. Otherwise
        /// DrawOverlay is turned off and the target is left as it was.
        /// </summary>
        public void PrepareScreenEffect_Overlay(GameTime gameTime)
        {
            if (GameType == GameType.Editor || DebugView.Flags > 0)
            {
                ScreenManager.ScreenEffects.DrawOverlay = true;
                ScreenManager.ScreenEffects.OverlayAlpha = OverlayFadeIn;

                ScreenManager.GraphicsDevice.SetRenderTarget(ScreenManager.ScreenEffects.Overlay);
                ScreenManager.GraphicsDevice.Clear(Color.Transparent);
                DrawDebug();
            }
            else
            {
                ScreenManager.ScreenEffects.DrawOverlay = false;
            }
        }

        /// <summary>
        /// Draws the colour pass into GameLayer using the same game entities as the normal pass. It
        /// skips additive objects, draws the characters, and uses the colour weapon-charge texture
        /// instead of the normal-map one.
        /// </summary>
        public void PrepareGame()
        {
            ScreenManager.GraphicsDevice.SetRenderTarget(GameLayer);
            ScreenManager.GraphicsDevice.Clear(Color.Transparent);

            Spritebatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null, null, Camera.transform);

            for (int i = 0; i < RenderableGameEntities.Count; i++)
            {
                var entity = RenderableGameEntities[i];

                // Additive objects are left out of GameLayer. They are still in
                // RenderableAdditives from the gather.
                if (entity.Type == EntityType.OBJECT && entity.GameObject.Class.Additive)
                    continue;

                entity.Draw(entity);
            }

            List<Entity> ents = EntityLayers[Layer.CHARACTERS];

            for (int i = 0; i < ents.Count; i++)
            {
                Entity ed = ents[i];
                // Character entities are drawn inside this method's batch here, unlike the normal
                // pass, where they are drawn between batches.
                if (ed.Draw != null && !ed.OffScreen)
                {
                    ed.Draw(ed);
                }
            }

            if (Player != null)
            {
                foreach (InventoryItem item in Player.Inventory.Items.Values)
                {
                    if (item.CurrentWeaponCharge > 0)
                    {
                        GameObjectClass projectileClass = Classes.GameObjectClasses[item.GameObjectClass.ProjectileClassfile];
                        if (projectileClass.HasWeaponChargeTexture)
                        {
                            Texture2D tex = projectileClass.WeaponChargeTexture;
                            Vector2 origin = new Vector2(tex.Width / 2, tex.Height / 2);
                            Vector2 pos = SpineFunc.GetBonePosition(Player, item.WeaponChargeLightObj.Light.FollowBoneName);
                            float rotation = SpineFunc.GetBoneRotation(Player, item.WeaponChargeLightObj.Light.FollowBoneName);
                            Spritebatch.Draw(tex, ConvertUnits.ToDisplayUnits(pos), null, Color.White,
                              rotation + (float)(Math.PI / 2),
                              origin, 1f, SpriteEffects.None, 0f);

                        }
                    }
                }
            }

            Spritebatch.End();
        }

        #endregion

        #region =========================== [ UNORGANIZED ] ========================
        /// <summary>
        /// Clears the shared MeshEffects collection before the base screen exit runs.
        /// </summary>
        public override void ExitScreen()
        {
            this.ScreenManager.ScreenEffects.MeshEffects.Clear();
            base.ExitScreen();
        }
        #endregion

    }
}
