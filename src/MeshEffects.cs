/*
 * Builds, animates and draws textured 2D meshes tied to entities: cones and circles fanned out
 * from an owner, straight and three-column split beams, and ribbons threaded along a list of chain
 * points. Create methods size the vertex and index arrays from a game object class and add the
 * effect to a shared list. Each Update call rebuilds screen-space vertices for every enabled,
 * on-screen effect through the current camera and advances its fade-in or fade-out. Draw then
 * sends the same arrays to the device as triangle lists with one shader. LoadContent must run
 * before Reload or Draw, and Update before Draw, so the shader, the projection and the camera are
 * all in place.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
    /// <summary>
    /// Holds every live effect in one list. Callers keep the MeshEffect a Create method returns and
    /// pass it back to EnableEffect, DisableEffect or RemoveEffect.
    /// </summary>
    public class MeshEffects
    {
        /// <summary>
        /// Chain arrays are allocated at creation with MAX_CHAIN_SEGMENTS * 2 entries, which is 400
        /// vertices and 400 chain points, and the index list is prebuilt for that many vertices.
        /// </summary>
        public const int MAX_CHAIN_SEGMENTS = 200;

        ScreenManager screenManager;
        GraphicsDevice graphicsDevice;
        /// <summary>
        /// Every registered effect. Update and Draw walk it by index in the order the effects were
        /// created.
        /// </summary>
        List<MeshEffect> effects;
        /// <summary>
        /// Shared by every effect. View and World stay identity, so vertices must already be in
        /// screen pixels when drawn.
        /// </summary>
        Effect shader;
        /// <summary>
        /// Kept from LoadContent so Reload can set the projection. It is null until LoadContent has
        /// run.
        /// </summary>
        EffectParameter shaderProjection;
        /// <summary>
        /// Refreshed at the start of each Update and used by every update method to turn world
        /// positions into screen positions.
        /// </summary>
        Camera2D camera;

        /// <summary>
        /// Needs ScreenManager.instance to exist already, because the graphics device is read from
        /// it here. The shader is not loaded until LoadContent.
        /// </summary>
        public MeshEffects()
        {
            screenManager = ScreenManager.instance;
            graphicsDevice = screenManager.GraphicsDevice;

            effects = new List<MeshEffect>();
        }

        /// <summary>
        /// Loads the shader and fixes its View and World matrices at identity. Reload then sets the
        /// projection from the current viewport.
        /// </summary>
        public void LoadContent()
        {
            shader = screenManager.Content.Load<Effect>("MeshEffect");
            shader.Parameters["View"].SetValue(Matrix.Identity);
            shader.Parameters["World"].SetValue(Matrix.Identity);
            shaderProjection = shader.Parameters["Projection"];

            Reload();
        }

        public void Reload()
        {
            // Maps x from 0 to Width and y from 0 to Height into clip space, with y growing
            // downward, so the screen coordinates from Camera2D.ConvertWorldToScreen land on
            // matching pixels. The viewport is read at call time, so the projection follows a
            // resized viewport only after another Reload.
            shaderProjection.SetValue(Matrix.CreateOrthographicOffCenter(0.0f,
                graphicsDevice.Viewport.Width, graphicsDevice.Viewport.Height,
                0.0f, 1.0f, 0.0f));
        }

        /// <summary>
        /// Drops all effects at once. Any reference a caller still holds is no longer updated or
        /// drawn.
        /// </summary>
        public void Clear()
        {
            effects.Clear();
        }

        public MeshEffect CreateEffect(Entity owner, string classfile)
        {
            // The class key both selects the settings and names the texture. The texture is loaded
            // once and stored on the class, so later effects of the same class reuse it.
            GameObjectClass effectClass = Classes.GameObjectClasses[classfile];
            // The effect's texture goes by its class key, as an object's does (GameObjects\<key>).
            if (effectClass.MeshEffectTexture == null)
                effectClass.MeshEffectTexture = screenManager.Content.Load<Texture2D>("GameObjects\\" + classfile);
            if (effectClass.MeshEffectType == MeshEffectType.Cone) {
                return CreateConeEffect(owner, effectClass);
            } else if (effectClass.MeshEffectType == MeshEffectType.Circle) {
                return CreateCircleEffect(owner, effectClass);
            } else if (effectClass.MeshEffectType == MeshEffectType.Beam)
            {
                return CreateBeamEffect(owner, effectClass);
            }
            else if (effectClass.MeshEffectType == MeshEffectType.SplitBeam)
            {
                return CreateSplitBeamEffect(owner, effectClass);
            }
            else if (effectClass.MeshEffectType == MeshEffectType.ChainBeam) {
                return CreateChainBeamEffect(owner, effectClass);
            }
            else if (effectClass.MeshEffectType == MeshEffectType.SmoothChainBeam) {
                return CreateSmoothChainBeamEffect(owner, effectClass);
            }
            // A type with no branch above gets no effect, and nothing is added to the list.
            return null;
        }

        /// <summary>
        /// Allocates a grid of (W+1) x (H+1) vertices, with W = MeshWidthSegments across the arc
        /// and H = MeshHeightSegments outward from the owner, plus 2*W*H triangles. For W = 4 and H
        /// = 2 that is 15 vertices, 16 triangles and 48 indices. UpdateConeOrCircle fills the
        /// vertices each frame; only the index list is fixed here.
        /// </summary>
        public MeshEffect CreateConeEffect(Entity owner, GameObjectClass coneClass)
        {
            MeshEffect coneEffect = new MeshEffect(MeshEffectType.Cone);
            coneEffect.Owner = owner;
            coneEffect.Texture = coneClass.MeshEffectTexture;
            coneEffect.NumWidthSegments = coneClass.MeshWidthSegments;
            coneEffect.NumHeightSegments = coneClass.MeshHeightSegments;
            coneEffect.NumPrimitives = coneEffect.NumWidthSegments 
                * coneEffect.NumHeightSegments * 2;
            coneEffect.Vertices = new VertexPositionColorTexture[
                (coneEffect.NumWidthSegments + 1)
                * (coneEffect.NumHeightSegments + 1)];
            coneEffect.Triangles = new int[coneEffect.NumPrimitives * 3];
            coneEffect.ArcAngle = coneClass.ConeArcAngle;
            // Centers the arc on the owner's rotation. Columns run from rotation - HalfArcAngle to
            // rotation + HalfArcAngle.
            coneEffect.HalfArcAngle = coneEffect.ArcAngle * 0.5f;
            coneEffect.Radius = coneClass.ConeRadius;
            coneEffect.ArcAngleIncrement = 
                coneClass.ConeArcAngle / coneClass.MeshWidthSegments;
            // ShiftU and ShiftV are scroll rates. UpdateConeOrCircle multiplies them by effect
            // time to slide the texture across and along the cone.
            coneEffect.ShiftU = coneClass.MeshEffectShiftU;
            coneEffect.ShiftV = coneClass.MeshEffectShiftV;
            coneEffect.TransitionInSpeed = coneClass.MeshEffectTransInSpeed;
            coneEffect.TransitionOutSpeed = coneClass.MeshEffectTransOutSpeed;
            // Adding the effect here puts it in the list that Update and Draw walk.
            effects.Add(coneEffect);

            // Generate triangle indices
            int triangleIndex = 0;
            // Starts at the first vertex of row 1 (index W+1) and builds each quad back to the row
            // below with triangles (v, v+1, v-(W+1)) and (v+1, v-W, v-(W+1)); v-(W+1) is the
            // vertex directly beneath v. numSegmentVertices starts at 2W, the second-to-last
            // vertex of row 1, which is the last vertex in the row that begins a quad.
            int vertexIndex = coneEffect.NumWidthSegments + 1;
            int numSegmentVertices = vertexIndex + coneEffect.NumWidthSegments 
                - 1;
            // One pass per quad, W*H in all, each writing six indices.
            for (int i = 0; i < coneEffect.NumPrimitives / 2; i++)
            {
                coneEffect.Triangles[triangleIndex++] = vertexIndex;
                coneEffect.Triangles[triangleIndex++] = vertexIndex + 1;
                coneEffect.Triangles[triangleIndex++] = vertexIndex 
                    - (coneEffect.NumWidthSegments + 1);
                coneEffect.Triangles[triangleIndex++] = vertexIndex + 1;
                coneEffect.Triangles[triangleIndex++] = vertexIndex 
                    - coneEffect.NumWidthSegments;
                coneEffect.Triangles[triangleIndex++] = vertexIndex 
                    - (coneEffect.NumWidthSegments + 1);

                // Skip from last vertex in one segment to next row
                if (vertexIndex == numSegmentVertices)
                {
                    // At the last quad of a row, skip over the row's final vertex to the first
                    // vertex of the next row, and move the limit on by a full row of W+1. Trace
                    // for W = 2: row 1 holds 3, 4 and 5, and the limit is 4. v = 3 gives (3,4,0)
                    // and (4,1,0). v = 4 gives (4,5,1) and (5,2,1) and hits the limit, so v
                    // becomes 6 and the limit 7 for row 2 (6, 7, 8).
                    vertexIndex += 2;
                    numSegmentVertices += coneEffect.NumWidthSegments + 1;
                }
                else
                {
                    vertexIndex += 1;
                }
            }

            return coneEffect;
        }

        /// <summary>
        /// Uses the same grid and index layout as CreateConeEffect, but the arc is fixed at a full
        /// turn. UpdateConeOrCircle therefore sweeps from rotation - pi to rotation + pi, and the
        /// first and last columns fall at the same angle, which closes the ring. The radius still
        /// comes from the class's ConeRadius.
        /// </summary>
        public MeshEffect CreateCircleEffect(Entity owner, GameObjectClass circleClass)
        {
            MeshEffect circleEffect = new MeshEffect(MeshEffectType.Circle);
            circleEffect.Owner = owner;
            circleEffect.Texture = circleClass.MeshEffectTexture;
            circleEffect.NumWidthSegments = circleClass.MeshWidthSegments;
            circleEffect.NumHeightSegments = circleClass.MeshHeightSegments;
            circleEffect.NumPrimitives = circleEffect.NumWidthSegments
                * circleEffect.NumHeightSegments * 2;
            circleEffect.Vertices = new VertexPositionColorTexture[
                (circleEffect.NumWidthSegments + 1)
                * (circleEffect.NumHeightSegments + 1)];
            circleEffect.Triangles = new int[circleEffect.NumPrimitives * 3];
            circleEffect.ArcAngle = MathHelper.TwoPi;
            circleEffect.HalfArcAngle = circleEffect.ArcAngle * 0.5f;
            circleEffect.Radius = circleClass.ConeRadius;
            circleEffect.ArcAngleIncrement =
                circleClass.ConeArcAngle / circleClass.MeshWidthSegments;
            circleEffect.ShiftU = circleClass.MeshEffectShiftU;
            circleEffect.ShiftV = circleClass.MeshEffectShiftV;
            circleEffect.TransitionInSpeed = circleClass.MeshEffectTransInSpeed;
            circleEffect.TransitionOutSpeed = circleClass.MeshEffectTransOutSpeed;
            effects.Add(circleEffect);

            // Generate triangle indices
            int triangleIndex = 0;
            // Same row-by-row quad walk as in CreateConeEffect.
            int vertexIndex = circleEffect.NumWidthSegments + 1;
            int numSegmentVertices = vertexIndex + circleEffect.NumWidthSegments
                - 1;
            for (int i = 0; i < circleEffect.NumPrimitives / 2; i++)
            {
                circleEffect.Triangles[triangleIndex++] = vertexIndex;
                circleEffect.Triangles[triangleIndex++] = vertexIndex + 1;
                circleEffect.Triangles[triangleIndex++] = vertexIndex
                    - (circleEffect.NumWidthSegments + 1);
                circleEffect.Triangles[triangleIndex++] = vertexIndex + 1;
                circleEffect.Triangles[triangleIndex++] = vertexIndex
                    - circleEffect.NumWidthSegments;
                circleEffect.Triangles[triangleIndex++] = vertexIndex
                    - (circleEffect.NumWidthSegments + 1);

                // Skip from last vertex in one segment to next row
                if (vertexIndex == numSegmentVertices)
                {
                    vertexIndex += 2;
                    numSegmentVertices += circleEffect.NumWidthSegments + 1;
                }
                else
                {
                    vertexIndex += 1;
                }
            }

            return circleEffect;
        }

        /// <summary>
        /// A straight beam of eight vertices in four left/right pairs along the owner's facing:
        /// start edge (0,1), end of the start cap (2,3), end of the body (4,5) and end edge (6,7).
        /// Six triangles form three quads: start cap, body and end cap. UpdateBeam reads the beam
        /// length from effect.Height, which this method does not set.
        /// </summary>
        public MeshEffect CreateBeamEffect(Entity owner, GameObjectClass effectClass)
        {
            MeshEffect beamEffect = new MeshEffect(MeshEffectType.Beam);
            beamEffect.Owner = owner;
            beamEffect.Texture = effectClass.MeshEffectTexture;
            beamEffect.NumPrimitives = 6;
            beamEffect.Vertices = new VertexPositionColorTexture[8];
            beamEffect.Triangles = new int[18];
            beamEffect.Width = effectClass.MeshEffectWidth;
            // The distance along the beam over which the texture repeats once: the texture's pixel
            // height converted to simulation units, scaled by the class's tile scale. The update
            // methods divide lengths by it to get V coordinates.
            beamEffect.TileDistance = ConvertUnits.ToSimUnits(
                beamEffect.Texture.Height) *
                effectClass.MeshEffectTileScale;
            beamEffect.StartCapWidth = effectClass.MeshEffectStartCapWidth;
            beamEffect.StartCapHeight = effectClass.MeshEffectStartCapHeight;
            beamEffect.EndCapWidth = effectClass.MeshEffectEndCapWidth;
            beamEffect.EndCapHeight = effectClass.MeshEffectEndCapHeight;
            beamEffect.ShiftV = effectClass.MeshEffectShiftV;
            beamEffect.TransitionInSpeed = effectClass.MeshEffectTransInSpeed;
            beamEffect.TransitionOutSpeed = effectClass.MeshEffectTransOutSpeed;
            effects.Add(beamEffect);

            // Start cap quad between pairs (0,1) and (2,3).
            beamEffect.Triangles[0] = 2;
            beamEffect.Triangles[1] = 0;
            beamEffect.Triangles[2] = 3;

            beamEffect.Triangles[3] = 3;
            beamEffect.Triangles[4] = 0;
            beamEffect.Triangles[5] = 1;

            // Body quad between pairs (2,3) and (4,5).
            beamEffect.Triangles[6] = 4;
            beamEffect.Triangles[7] = 2;
            beamEffect.Triangles[8] = 5;

            beamEffect.Triangles[9] = 5;
            beamEffect.Triangles[10] = 2;
            beamEffect.Triangles[11] = 3;

            // End cap quad between pairs (4,5) and (6,7).
            beamEffect.Triangles[12] = 6;
            beamEffect.Triangles[13] = 4;
            beamEffect.Triangles[14] = 7;

            beamEffect.Triangles[15] = 7;
            beamEffect.Triangles[16] = 4;
            beamEffect.Triangles[17] = 5;

            return beamEffect;
        }

        /// <summary>
        /// Twelve vertices in four rows of three (left, center, right) along the facing: start edge
        /// 0-2, end of the start cap 3-5, end of the body 6-8 and end edge 9-11. Each of the three
        /// bands is split down its center into two quads, twelve triangles in all, so
        /// UpdateSplitBeam can light only the center column and let both sides fade out.
        /// </summary>
        public MeshEffect CreateSplitBeamEffect(Entity owner, GameObjectClass effectClass)
        {
            MeshEffect beamEffect = new MeshEffect(MeshEffectType.SplitBeam);
            beamEffect.Owner = owner;
            beamEffect.Texture = effectClass.MeshEffectTexture;
            beamEffect.NumPrimitives = 12;
            beamEffect.Vertices = new VertexPositionColorTexture[12];
            beamEffect.Triangles = new int[36];
            beamEffect.Width = effectClass.MeshEffectWidth;
            beamEffect.TileDistance = ConvertUnits.ToSimUnits(
                beamEffect.Texture.Height) *
                effectClass.MeshEffectTileScale;
            beamEffect.StartCapWidth = effectClass.MeshEffectStartCapWidth;
            beamEffect.StartCapHeight = effectClass.MeshEffectStartCapHeight;
            beamEffect.EndCapWidth = effectClass.MeshEffectEndCapWidth;
            beamEffect.EndCapHeight = effectClass.MeshEffectEndCapHeight;
            beamEffect.ShiftU = effectClass.MeshEffectShiftU;
            beamEffect.ShiftV = effectClass.MeshEffectShiftV;
            beamEffect.TransitionInSpeed = effectClass.MeshEffectTransInSpeed;
            beamEffect.TransitionOutSpeed = effectClass.MeshEffectTransOutSpeed;
            effects.Add(beamEffect);

            // Start cap band. The left half uses 0, 1, 3 and 4, and the right half uses 1, 2, 4
            // and 5, so the two halves meet along center vertices 1 and 4.
            beamEffect.Triangles[0] = 3;
            beamEffect.Triangles[1] = 0;
            beamEffect.Triangles[2] = 4;

            beamEffect.Triangles[3] = 0;
            beamEffect.Triangles[4] = 1;
            beamEffect.Triangles[5] = 4;

            beamEffect.Triangles[6] = 4;
            beamEffect.Triangles[7] = 1;
            beamEffect.Triangles[8] = 5;

            beamEffect.Triangles[9] = 1;
            beamEffect.Triangles[10] = 2;
            beamEffect.Triangles[11] = 5;

            // Body band, vertices 3-5 joined to 6-8, left half then right half.
            beamEffect.Triangles[12] = 6;
            beamEffect.Triangles[13] = 3;
            beamEffect.Triangles[14] = 7;
            
            beamEffect.Triangles[15] = 3;
            beamEffect.Triangles[16] = 4;
            beamEffect.Triangles[17] = 7;

            beamEffect.Triangles[18] = 7;
            beamEffect.Triangles[19] = 4;
            beamEffect.Triangles[20] = 8;

            beamEffect.Triangles[21] = 4;
            beamEffect.Triangles[22] = 5;
            beamEffect.Triangles[23] = 8;

            // End cap band, vertices 6-8 joined to 9-11.
            beamEffect.Triangles[24] = 9;
            beamEffect.Triangles[25] = 6;
            beamEffect.Triangles[26] = 10;
            
            beamEffect.Triangles[27] = 6;
            beamEffect.Triangles[28] = 7;
            beamEffect.Triangles[29] = 10;
            
            beamEffect.Triangles[30] = 10;
            beamEffect.Triangles[31] = 7;
            beamEffect.Triangles[32] = 11;

            beamEffect.Triangles[33] = 7;
            beamEffect.Triangles[34] = 8;
            beamEffect.Triangles[35] = 11;

            return beamEffect;
        }

        /// <summary>
        /// Uses the same buffers and index list as CreateChainBeamEffect, but UpdateSmoothChainBeam
        /// writes four vertices for each interior chain point instead of two.
        /// </summary>
        public MeshEffect CreateSmoothChainBeamEffect(Entity owner, GameObjectClass effectClass) {
            MeshEffect beamEffect = new MeshEffect(MeshEffectType.SmoothChainBeam);
            beamEffect.Owner = owner;
            beamEffect.Texture = effectClass.MeshEffectTexture;

            // Max allowed vertices
            beamEffect.Vertices = new VertexPositionColorTexture[MAX_CHAIN_SEGMENTS * 2];
            // Nothing in this class writes into ChainPoints. The update method reads its first
            // NumChainPoints entries as world positions.
            beamEffect.ChainPoints = new Vector2[MAX_CHAIN_SEGMENTS * 2];
            // (400 - 2) * 3 = 1194 indices, which is 398 triangles: two for each of the 199 gaps
            // between consecutive vertex pairs.
            beamEffect.Triangles = new int[(MAX_CHAIN_SEGMENTS * 2 - 2) * 3];
            beamEffect.Width = effectClass.MeshEffectWidth;
            beamEffect.TileDistance = ConvertUnits.ToSimUnits(
                beamEffect.Texture.Height) *
                effectClass.MeshEffectTileScale;
            beamEffect.StartCapWidth = effectClass.MeshEffectStartCapWidth;
            beamEffect.StartCapHeight = effectClass.MeshEffectStartCapHeight;
            beamEffect.EndCapWidth = effectClass.MeshEffectEndCapWidth;
            beamEffect.EndCapHeight = effectClass.MeshEffectEndCapHeight;
            beamEffect.ShiftV = effectClass.MeshEffectShiftV;
            beamEffect.TransitionInSpeed = effectClass.MeshEffectTransInSpeed;
            beamEffect.TransitionOutSpeed = effectClass.MeshEffectTransOutSpeed;
            effects.Add(beamEffect);

            // Prebuilds two triangles for each pair of consecutive vertex pairs. For a pair
            // starting at i, (i+3, i, i+2) and (i+1, i, i+3) cover the quad i, i+1, i+2, i+3.
            // Because the list runs in order, drawing only the first NumVertices - 2 triangles
            // covers exactly the pairs written so far.
            int triangleIndex = 0;
            for (int i = 0; i < beamEffect.Vertices.Length - 2; i += 2) {
                beamEffect.Triangles[triangleIndex++] = i + 3;
                beamEffect.Triangles[triangleIndex++] = i + 0;
                beamEffect.Triangles[triangleIndex++] = i + 2;

                beamEffect.Triangles[triangleIndex++] = i + 1;
                beamEffect.Triangles[triangleIndex++] = i + 0;
                beamEffect.Triangles[triangleIndex++] = i + 3;
            }

            // Colors are set to opaque white once, here. The chain updates never change them, so a
            // chain beam shows no fade: it stays fully visible until a fade-out finishes and
            // Update disables it.
            for (int i = 0; i < beamEffect.Vertices.Length; i++) {
                beamEffect.Vertices[i].Color = Color.White;
            }

            return beamEffect;
        }

        /// <summary>
        /// A ribbon that follows the polyline in ChainPoints, with one vertex on each side of every
        /// point. The buffers are sized for the maximum up front, and UpdateChainBeam records how
        /// many entries it actually wrote.
        /// </summary>
        public MeshEffect CreateChainBeamEffect(Entity owner, GameObjectClass effectClass)
        {
            MeshEffect beamEffect = new MeshEffect(MeshEffectType.ChainBeam);
            beamEffect.Owner = owner;
            beamEffect.Texture = effectClass.MeshEffectTexture;
            // Max allowed vertices
            beamEffect.Vertices = new VertexPositionColorTexture[MAX_CHAIN_SEGMENTS * 2];
            beamEffect.ChainPoints = new Vector2[MAX_CHAIN_SEGMENTS * 2];
            beamEffect.Triangles = new int[(MAX_CHAIN_SEGMENTS * 2 - 2) * 3];
            beamEffect.Width = effectClass.MeshEffectWidth;
            beamEffect.TileDistance = ConvertUnits.ToSimUnits(
                beamEffect.Texture.Height) * 
                effectClass.MeshEffectTileScale;
            beamEffect.StartCapWidth = effectClass.MeshEffectStartCapWidth;
            beamEffect.StartCapHeight = effectClass.MeshEffectStartCapHeight;
            beamEffect.EndCapWidth = effectClass.MeshEffectEndCapWidth;
            beamEffect.EndCapHeight = effectClass.MeshEffectEndCapHeight;
            beamEffect.ShiftV = effectClass.MeshEffectShiftV;
            beamEffect.TransitionInSpeed = effectClass.MeshEffectTransInSpeed;
            beamEffect.TransitionOutSpeed = effectClass.MeshEffectTransOutSpeed;
            effects.Add(beamEffect);

            // Same consecutive-pair index layout as in CreateSmoothChainBeamEffect.
            int triangleIndex = 0;
            for (int i = 0; i < beamEffect.Vertices.Length - 2; i += 2) {
                beamEffect.Triangles[triangleIndex++] = i + 3;
                beamEffect.Triangles[triangleIndex++] = i + 0;
                beamEffect.Triangles[triangleIndex++] = i + 2;

                beamEffect.Triangles[triangleIndex++] = i + 1;
                beamEffect.Triangles[triangleIndex++] = i + 0;
                beamEffect.Triangles[triangleIndex++] = i + 3;
            }

            for (int i = 0; i < beamEffect.Vertices.Length; i++) {
                beamEffect.Vertices[i].Color = Color.White;
            }

            return beamEffect;
        }

        /// <summary>
        /// Removes the effect at once, with no fade. DisableEffect fades it out instead.
        /// </summary>
        public void RemoveEffect(MeshEffect effect)
        {
            effects.Remove(effect);
        }

        /// <summary>
        /// Starts a fade-in. TransitionProgress is not reset, so it depends on the last transition
        /// having ended at 0. An effect enabled in the middle of a fade-out continues from its
        /// current progress toward full visibility.
        /// </summary>
        public void EnableEffect(MeshEffect effect)
        {
            effect.TransitionType = MeshEffectTransitionType.In;
            effect.Enabled = true;
        }

        /// <summary>
        /// Only starts a fade-out. Enabled stays true, and the effect keeps updating and drawing
        /// until Update sees the progress pass 0.99 and clears Enabled. Update skips an effect that
        /// is already disabled, so on such an effect the Out state just waits for the next
        /// EnableEffect.
        /// </summary>
        public void DisableEffect(MeshEffect effect)
        {
            effect.TransitionType = MeshEffectTransitionType.Out;
        }

        /// <summary>
        /// Rebuilds vertices for each enabled effect whose owner is on screen, and always for
        /// effects with no owner. It then advances the effect's clock and its transition. Effects
        /// skipped here keep their Time and progress frozen.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            // Read fresh each call, so the vertices built below follow the camera's current view.
            camera = Engine.instance.Camera;

            for (int i = 0; i < effects.Count; i++)
            {
                MeshEffect effect = effects[i];

                if (!effect.Enabled)
                {
                    continue;
                }
                if (effect.Owner != null && effect.Owner.OffScreen) {
                    continue;
                }

                if (effect.Type == MeshEffectType.Cone || effect.Type == MeshEffectType.Circle) {
                    UpdateConeOrCircle(effect);
                }
                else if (effect.Type == MeshEffectType.Beam) {
                    UpdateBeam(effect);
                }
                else if (effect.Type == MeshEffectType.SplitBeam) {
                    UpdateSplitBeam(effect);
                }
                else if (effect.Type == MeshEffectType.ChainBeam) {
                    UpdateChainBeam(effect);
                }
                else if (effect.Type == MeshEffectType.SmoothChainBeam) {
                    UpdateSmoothChainBeam(effect);
                }

                // Time drives texture scrolling and grows by the engine's elapsed time. Transition
                // progress below grows by a fixed step per call instead.
                effect.Time += Engine.instance.ElapsedTime;

                if (effect.TransitionType == MeshEffectTransitionType.None)
                {
                    // Transition out if the owner gameobject is about to be removed
                    if (effect.Owner != null && effect.Owner.Type == EntityType.OBJECT) {
                        // Starts the fade-out just before the owner's removal. The window is 0.016
                        // / TransitionOutSpeed: with TransitionOutSpeed 0.1 the window is 0.16, so
                        // the fade starts once RemoveAtTime - Engine.instance.Time drops below
                        // 0.16. A RemoveAtTime of 0 or less is ignored.
                        float removeNextFrameIfWithinTime = 0.016f * 
                            (1.0f / effect.TransitionOutSpeed);
                        if (effect.Owner.GameObject.RemoveAtTime > 0.0 
                            && (effect.Owner.GameObject.RemoveAtTime 
                            - Engine.instance.Time) < removeNextFrameIfWithinTime)
                        {
                            DisableEffect(effect);
                        }
                    }
                }
                // Transition effect in or out
                else
                {
                    // A transition ends one call after progress passes 0.99. With speed 0.25 and
                    // SlowMo 1, progress goes 0.25, 0.5, 0.75 and 1.0 over four calls, and the
                    // fifth call ends it. Ending a fade-out clears Enabled. In either direction
                    // the state returns to None and progress to 0, ready for the next transition.
                    if (effect.TransitionProgress > 0.99f)
                    {
                        if (effect.TransitionType == MeshEffectTransitionType.Out)
                        {
                            effect.Enabled = false;
                        }
                        effect.TransitionType = MeshEffectTransitionType.None;
                        effect.TransitionProgress = 0.0f;
                    }
                    else
                    {
                        // The step per call is the in or out speed scaled by the world's SlowMo
                        // factor, so a smaller SlowMo stretches the fade over more calls.
                        float transitionSpeed = 
                            effect.TransitionType == 
                            MeshEffectTransitionType.In ? 
                            effect.TransitionInSpeed : 
                            effect.TransitionOutSpeed;
                        effect.TransitionProgress += transitionSpeed * 
                            Engine.instance.World.SlowMo;
                    }
                }
            }
        }

        /// <summary>
        /// Fills the grid row by row. Row r sits at distance r * Radius / H from the owner, and
        /// column c at angle rotation - HalfArcAngle + c * ArcAngle / W. Row 0 therefore collapses
        /// onto the owner's position, and the last row traces the arc at full radius.
        /// </summary>
        private void UpdateConeOrCircle(MeshEffect effect)
        {
            int vertexIndex = 0;
            Vector2 position = effect.Owner.Position;
            float rotation = effect.Owner.Rotation;
            // Scroll offsets grow with effect time. With ShiftV 0.5 and Time 2, tv is -1.
            float tu = -effect.ShiftU * effect.Time;
            float tv = -effect.ShiftV * effect.Time;
            float heightStep = effect.Radius / effect.NumHeightSegments;
            float rotationStep = effect.ArcAngle / effect.NumWidthSegments;
            float alphaValue = 1.0f;
            // An alphaValue below 1 switches vertex coloring to a blend toward the row color.
            // Outside a transition it stays 1, and colors are set directly.
            if (effect.TransitionType == MeshEffectTransitionType.In ||
                effect.TransitionType == MeshEffectTransitionType.Out)
            {
                alphaValue = effect.TransitionProgress;
            }

            unsafe
            {
                // Pins the vertex array and writes through a pointer. Each vertex is copied out,
                // edited and stored back at vertexIndex, which advances once per column so it
                // stays in step with the index layout from the Create method.
                fixed (VertexPositionColorTexture* pVertices = effect.Vertices)
                {
                    for (int row = 0; row < effect.NumHeightSegments + 1; row++)
                    {
                        float vProgress = (float)row
                            / (float)effect.NumHeightSegments;

                        // Sets each row's visibility. The outermost row is always transparent, so
                        // the far edge fades out. During a fade-in, rows with row/H below
                        // TransitionProgress are shown, so the shape grows outward: for H = 4 and
                        // progress 0.5, rows 0 and 1 are white and rows 2-4 transparent. During a
                        // fade-out the test flips and the shape vanishes from the owner outward.
                        // Outside transitions, every row but the last follows Enabled.
                        float segmentAlphaValue = 0.0f;
                        if (row == effect.NumHeightSegments)
                            {
                                segmentAlphaValue = 0.0f;
                            }
                            else if (effect.TransitionType == 
                                MeshEffectTransitionType.None)
                            {
                                segmentAlphaValue = effect.Enabled ? 1.0f : 0.0f;
                            }
                            else if (effect.TransitionType ==
                                MeshEffectTransitionType.In)
                            {
                                segmentAlphaValue = vProgress >= 
                                    effect.TransitionProgress ? 0.0f : 1.0f;
                            }
                            else if (effect.TransitionType ==
                                MeshEffectTransitionType.Out)
                            {
                                segmentAlphaValue = vProgress >= 
                                    effect.TransitionProgress ? 1.0f : 0.0f;
                            }

                        Color rowVertexColor = Color.White * segmentAlphaValue;
                        float v = (float)row / (float)effect.NumHeightSegments
                            + tv;
                        float distFromOwner = heightStep * row;
                        for (int col = 0; col < effect.NumWidthSegments + 1; col++)
                        {
                            float angle = rotation - effect.HalfArcAngle + rotationStep * col;
                            Vector2 direction = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
                            Vector2 vertexPosition = position + direction * distFromOwner;

                            VertexPositionColorTexture vertex = pVertices[vertexIndex];
                            vertex.Position = new Vector3(
                                camera.ConvertWorldToScreen(vertexPosition), 0.0f);
                            vertex.TextureCoordinate.X = (float)col / (float)effect.NumWidthSegments + tu;
                            // Before scrolling, V runs from 1 at the owner to 0 at the outer row.
                            vertex.TextureCoordinate.Y = 1.0f - v;
                            // Outside a transition, the row color is written outright. During one,
                            // the color moves from last frame's value toward the row color by
                            // TransitionProgress and is then scaled by AlphaMod, which is applied
                            // only on this path.
                            if (alphaValue == 1.0f)
                            {
                                vertex.Color = rowVertexColor;
                            }
                            else
                            {
                                vertex.Color = Color.Lerp(vertex.Color, rowVertexColor, alphaValue) * effect.AlphaMod;
                            }
                            pVertices[vertexIndex++] = vertex;
                        }
                    }
                }
            }

            // Every grid vertex is rewritten on each call, so the whole array is drawn.
            effect.NumVertices = effect.Vertices.Length;
        }

        /// <summary>
        /// Places the four vertex pairs along normal, the owner's facing, at distances 0,
        /// StartCapHeight, StartCapHeight + bodyHeight and Height. Each pair is spread by half its
        /// matching width along perpendicular. bodyHeight is what remains of Height after both
        /// caps: Height 10 with caps 1 and 2 gives a body of 7, so the pairs sit at 0, 1, 8 and 10.
        /// </summary>
        private void UpdateBeam(MeshEffect effect)
        {
            Vector2 position = effect.Owner.Position;
            float rotation = effect.Owner.Rotation;
            Vector2 normal = new Vector2((float)Math.Cos(rotation), 
                (float)Math.Sin(rotation));
            Vector2 perpendicular = new Vector2(-normal.Y, normal.X);
            float bodyHeight = effect.Height - effect.StartCapHeight
                - effect.EndCapHeight;
            float halfWidth = effect.Width * 0.5f;
            float halfStartWidth = effect.StartCapWidth * 0.5f;
            float halfEndWidth = effect.EndCapWidth * 0.5f;
            float tv = -effect.ShiftV * effect.Time;
            // Target opacity for the inner vertices: 1 when idle or fading in, 0 when fading out.
            float alphaValue = (effect.TransitionType == MeshEffectTransitionType.None
                || effect.TransitionType == MeshEffectTransitionType.In) ? 
                1.0f : 0.0f;
            // A Height below 0.01 zeroes the cap offsets, which moves pairs (2,3) and (6,7) to the
            // owner's position.
            float enabled = effect.Height < 0.01f ? 0.0f : 1.0f;
            float transitionProgress = 1.0f;
            Color fullVertexColor = Color.White * alphaValue;
            if (effect.TransitionType == MeshEffectTransitionType.In ||
                effect.TransitionType == MeshEffectTransitionType.Out)
            {
                transitionProgress = effect.TransitionProgress;
            }

            effect.Vertices[0].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + perpendicular * halfStartWidth), 0.0f);
            effect.Vertices[1].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + -perpendicular * halfStartWidth), 0.0f);
            effect.Vertices[2].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + normal * effect.StartCapHeight * enabled + perpendicular * halfWidth), 0.0f);
            effect.Vertices[3].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + normal * effect.StartCapHeight * enabled + -perpendicular * halfWidth), 0.0f);
            effect.Vertices[4].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + normal * (effect.StartCapHeight * enabled + bodyHeight) + perpendicular * halfWidth), 0.0f);
            effect.Vertices[5].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + normal * (effect.StartCapHeight * enabled + bodyHeight) + -perpendicular * halfWidth), 0.0f);
            effect.Vertices[6].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + normal * effect.Height * enabled + perpendicular * halfEndWidth), 0.0f);
            effect.Vertices[7].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + normal * effect.Height * enabled + -perpendicular * halfEndWidth), 0.0f);

            // U is 0 on the left edge and 1 on the right. V is 1 - (distance / TileDistance + tv).
            // With TileDistance 2 and tv 0, the end of a start cap 1 unit long gets V 0.5, and the
            // texture wraps every 2 units along the beam.
            effect.Vertices[0].TextureCoordinate.X = 0.0f;
            effect.Vertices[0].TextureCoordinate.Y = 1.0f - tv;
            effect.Vertices[1].TextureCoordinate.X = 1.0f;
            effect.Vertices[1].TextureCoordinate.Y = 1.0f - tv;

            effect.Vertices[2].TextureCoordinate.X = 0.0f;
            effect.Vertices[2].TextureCoordinate.Y = 1.0f - (effect.StartCapHeight / 
                effect.TileDistance + tv);
            effect.Vertices[3].TextureCoordinate.X = 1.0f;
            effect.Vertices[3].TextureCoordinate.Y = 1.0f - (effect.StartCapHeight /
                effect.TileDistance + tv);

            effect.Vertices[4].TextureCoordinate.X = 0.0f;
            effect.Vertices[4].TextureCoordinate.Y = 1.0f - 
                ((effect.StartCapHeight + bodyHeight) / 
                effect.TileDistance + tv);
            effect.Vertices[5].TextureCoordinate.X = 1.0f;
            effect.Vertices[5].TextureCoordinate.Y = 1.0f -
                ((effect.StartCapHeight + bodyHeight) /
                effect.TileDistance + tv);

            effect.Vertices[6].TextureCoordinate.X = 0.0f;
            effect.Vertices[6].TextureCoordinate.Y = 1.0f - (effect.Height / 
                effect.TileDistance + tv);
            effect.Vertices[7].TextureCoordinate.X = 1.0f;
            effect.Vertices[7].TextureCoordinate.Y = 1.0f - (effect.Height /
                effect.TileDistance + tv);

            // Start cap is always transparent
            effect.Vertices[0].Color = Color.Transparent;
            effect.Vertices[1].Color = Color.Transparent;

            // End cap is always transparent
            effect.Vertices[6].Color = Color.Transparent;
            effect.Vertices[7].Color = Color.Transparent;

            // Outside a transition, the middle pairs take the target color at once. During one,
            // they move from last frame's color toward it by TransitionProgress, so a fade-in
            // reaches full opacity gradually even though the target is already 1.
            if (transitionProgress == 1)
            {
                for (int i = 2; i < 6; i++)
                {
                    effect.Vertices[i].Color = fullVertexColor;
                }
            }
            else
            {
                for (int i = 2; i < 6; i++)
                {
                    effect.Vertices[i].Color = Color.Lerp(effect.Vertices[i].Color,
                        fullVertexColor, transitionProgress);
                }
            }

            effect.NumVertices = effect.Vertices.Length;
        }

        /// <summary>
        /// Uses the same four distances along the facing as UpdateBeam. Each row, however, has
        /// left, center and right vertices, all spread by half the start cap width; the body and
        /// end cap widths are not read here.
        /// </summary>
        private void UpdateSplitBeam(MeshEffect effect)
        {
            Vector2 position = effect.Owner.Position;
            float rotation = effect.Owner.Rotation;
            Vector2 normal = new Vector2((float)Math.Cos(rotation),
                (float)Math.Sin(rotation));
            Vector2 perpendicular = new Vector2(-normal.Y, normal.X);
            float bodyHeight = effect.Height - effect.StartCapHeight
                - effect.EndCapHeight;
            float halfStartWidth = effect.StartCapWidth * 0.5f;
            // Both scroll offsets move with effect time: U shifts across the two halves, V along
            // the beam.
            float tuv = -effect.ShiftU * effect.Time;
            float tvv = -effect.ShiftV * effect.Time;
            float alphaValue = (effect.TransitionType == MeshEffectTransitionType.None
                || effect.TransitionType == MeshEffectTransitionType.In) ?
                1.0f : 0.0f;
            float enabled = effect.Height < 0.01f ? 0.0f : 1.0f;
            float transitionProgress = 1.0f;
            // Here the blend factor is the per-call speed itself, not the accumulated progress, so
            // each call moves the center colors that fraction of the remaining way to the target.
            // With speed 0.25, a fade-in from transparent reaches about 25%, then 44%, then 58% of
            // full opacity. Outside a transition the factor is 1 and the target is set directly.
            if (effect.TransitionType == MeshEffectTransitionType.In)
            {
                transitionProgress = effect.TransitionInSpeed * Engine.instance.World.SlowMo;
            }
            else if (effect.TransitionType == MeshEffectTransitionType.Out)
            {
                transitionProgress = effect.TransitionOutSpeed * Engine.instance.World.SlowMo;
            }

            effect.Vertices[0].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + perpendicular * halfStartWidth), 0.0f);
            effect.Vertices[1].Position = new Vector3(
                camera.ConvertWorldToScreen(position), 0.0f);
            effect.Vertices[2].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + -perpendicular * halfStartWidth), 0.0f);

            effect.Vertices[3].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + normal * effect.StartCapHeight * enabled + perpendicular * halfStartWidth), 0.0f);
            effect.Vertices[4].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + normal * effect.StartCapHeight * enabled), 0.0f);
            effect.Vertices[5].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + normal * effect.StartCapHeight * enabled + -perpendicular * halfStartWidth), 0.0f);

            effect.Vertices[6].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + normal * (effect.StartCapHeight * enabled + bodyHeight) + perpendicular * halfStartWidth), 0.0f);
            effect.Vertices[7].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + normal * (effect.StartCapHeight * enabled + bodyHeight)), 0.0f);
            effect.Vertices[8].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + normal * (effect.StartCapHeight * enabled + bodyHeight) + -perpendicular * halfStartWidth), 0.0f);

            effect.Vertices[9].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + normal * effect.Height * enabled + perpendicular * halfStartWidth), 0.0f);
            effect.Vertices[10].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + normal * effect.Height * enabled), 0.0f);
            effect.Vertices[11].Position = new Vector3(
                camera.ConvertWorldToScreen(
                position + normal * effect.Height * enabled + -perpendicular * halfStartWidth), 0.0f);

            // U is 1 on both outer columns and 0.5 down the center, so each half maps the same
            // right half of the texture, mirrored across the center line.
            effect.Vertices[0].TextureCoordinate.X = 1.0f + tuv;
            effect.Vertices[1].TextureCoordinate.X = 0.5f + tuv;
            effect.Vertices[2].TextureCoordinate.X = 1.0f + tuv;

            effect.Vertices[3].TextureCoordinate.X = 1.0f + tuv;
            effect.Vertices[4].TextureCoordinate.X = 0.5f + tuv;
            effect.Vertices[5].TextureCoordinate.X = 1.0f + tuv;

            effect.Vertices[6].TextureCoordinate.X = 1.0f + tuv;
            effect.Vertices[7].TextureCoordinate.X = 0.5f + tuv;
            effect.Vertices[8].TextureCoordinate.X = 1.0f + tuv;

            effect.Vertices[9].TextureCoordinate.X = 1.0f + tuv;
            effect.Vertices[10].TextureCoordinate.X = 0.5f + tuv;
            effect.Vertices[11].TextureCoordinate.X = 1.0f + tuv;

            // V steps through the same four distances as in UpdateBeam, divided by TileDistance
            // and offset by the scroll.
            float v = 1.0f - tvv;
            effect.Vertices[0].TextureCoordinate.Y = v;
            effect.Vertices[1].TextureCoordinate.Y = v;
            effect.Vertices[2].TextureCoordinate.Y = v;
            v = 1.0f - effect.StartCapHeight / effect.TileDistance
                - tvv;
            effect.Vertices[3].TextureCoordinate.Y = v;
            effect.Vertices[4].TextureCoordinate.Y = v;
            effect.Vertices[5].TextureCoordinate.Y = v;
            v = 1.0f - ((effect.StartCapHeight + bodyHeight) /
                effect.TileDistance + tvv);
            effect.Vertices[6].TextureCoordinate.Y = v;
            effect.Vertices[7].TextureCoordinate.Y = v;
            effect.Vertices[8].TextureCoordinate.Y = v;
            v = 1.0f - (effect.Height / effect.TileDistance + tvv);
            effect.Vertices[9].TextureCoordinate.Y = v;
            effect.Vertices[10].TextureCoordinate.Y = v;
            effect.Vertices[11].TextureCoordinate.Y = v;

            // Only the two interior center vertices, 4 and 7, carry color. Every edge and end
            // vertex is transparent, so the beam is brightest along its middle and fades toward
            // both sides and both ends.
            for (int i = 0; i < 12; i++)
            {
                if (i == 4 || i == 7)
                {
                    effect.Vertices[i].Color = Color.Lerp(effect.Vertices[i].Color,
                        Color.White * alphaValue, transitionProgress);   
                }
                else
                {
                    effect.Vertices[i].Color = Color.Transparent;
                }
            }
             
            effect.NumVertices = effect.Vertices.Length;
        }

        /// <summary>
        /// Turns ChainPoints[0..NumChainPoints-1] into a ribbon: each point gets a vertex at +Width
        /// and one at -Width along a normal. An end point uses the normal of its one segment. An
        /// interior point uses the normal of the averaged unit directions of its two segments, so
        /// neighbouring quads share an edge at the bend.
        /// </summary>
        public void UpdateChainBeam(MeshEffect effect) {
            int vertexIndex = 0;
            Vector2[] chainPoints = effect.ChainPoints;
            float tv = 0;
            // Scroll offset from ShiftV and effect time, added to every V.
            float tuv = -effect.ShiftV * effect.Time;

            // With fewer than two points, NumVertices and NumPrimitives keep the values from the
            // last call, so Draw shows the previous shape again.
            if (effect.NumChainPoints < 2) {
                return;
            }

            effect.NumVertices = 0;
            effect.NumPrimitives = 0;
            for (int i = 0; i < effect.NumChainPoints; i++) {
                if (i == 0) {
                    Vector2 point = chainPoints[i];
                    Vector2 next = chainPoints[i + 1];

                    Vector2 direction = Vector2.Normalize(next - point);
                    Vector2 normal = new Vector2(direction.Y, -direction.X);

                    float length = Vector2.Distance(point, next);
                    // V accumulates segment length divided by TileDistance before each pair is
                    // written. For the first point, that is the length to the second point.
                    float vStep = length / effect.TileDistance;
                    tv += vStep;

                    effect.Vertices[vertexIndex].Position =
                        new Vector3(camera.ConvertWorldToScreen(
                        point + normal * effect.Width), 0.0f);
                    effect.Vertices[vertexIndex++].TextureCoordinate = 
                        new Vector2(0.0f, tv + tuv);

                    effect.Vertices[vertexIndex].Position = 
                        new Vector3(camera.ConvertWorldToScreen(
                        point - normal * effect.Width), 0.0f);
                    effect.Vertices[vertexIndex++].TextureCoordinate = 
                        new Vector2(1.0f, tv + tuv);
                }
                else if (i == effect.NumChainPoints - 1) {
                    Vector2 prev = chainPoints[i - 1];
                    Vector2 point = chainPoints[i];

                    Vector2 direction = Vector2.Normalize(point - prev);
                    Vector2 normal = new Vector2(direction.Y, -direction.X);

                    float length = Vector2.Distance(prev, point);
                    float vStep = length / effect.TileDistance;
                    tv += vStep;

                    effect.Vertices[vertexIndex].Position =
                        new Vector3(camera.ConvertWorldToScreen(
                        point + normal * effect.Width), 0.0f);
                    effect.Vertices[vertexIndex++].TextureCoordinate = 
                        new Vector2(0.0f, tv + tuv);

                    effect.Vertices[vertexIndex].Position =
                        new Vector3(camera.ConvertWorldToScreen(
                        point - normal * effect.Width), 0.0f);
                    effect.Vertices[vertexIndex++].TextureCoordinate = 
                        new Vector2(1.0f, tv + tuv);
                }
                else {
                    Vector2 previous = chainPoints[i - 1];
                    Vector2 point = chainPoints[i];
                    Vector2 next = chainPoints[i + 1];

                    Vector2 prevToPoint = point - previous;
                    Vector2 pointToNext = next - point;

                    Vector2 prevNormalized = Vector2.Normalize(prevToPoint);
                    Vector2 nextNormalized = Vector2.Normalize(pointToNext);

                    // Get the average of the two line vectors for normal
                    Vector2 direction = Vector2.Normalize(
                        (prevNormalized + nextNormalized) * 0.5f);
                    // (y, -x) turns the direction a quarter turn. The +normal vertex always gets U
                    // 0 and the -normal vertex U 1, which keeps the two sides consistent along the
                    // strip.
                    Vector2 normal = new Vector2(direction.Y, -direction.X);
                    // An interior point adds the length of the segment behind it.
                    tv += prevToPoint.Length() / effect.TileDistance;

                    effect.Vertices[vertexIndex].Position =
                        new Vector3(camera.ConvertWorldToScreen(
                        point + normal * effect.Width), 0.0f);
                    effect.Vertices[vertexIndex++].TextureCoordinate = 
                        new Vector2(0.0f, tv + tuv);

                    effect.Vertices[vertexIndex].Position =
                        new Vector3(camera.ConvertWorldToScreen(
                        point - normal * effect.Width), 0.0f);
                    effect.Vertices[vertexIndex++].TextureCoordinate = 
                        new Vector2(1.0f, tv + tuv);
                }
            }
            // Two vertices per point and two triangles per gap between consecutive pairs: 5 points
            // give 10 vertices and 8 triangles.
            effect.NumVertices = vertexIndex;
            effect.NumPrimitives = effect.NumVertices - 2;
        }

        /// <summary>
        /// Works like UpdateChainBeam, except that each interior point adds an extra pair at
        /// secondPoint, partway toward the next point, with a normal perpendicular to the outgoing
        /// segment. The strip turns at the point on the averaged normal and then straightens along
        /// the next segment.
        /// </summary>
        public void UpdateSmoothChainBeam(MeshEffect effect) {
            int vertexIndex = 0;
            Vector2[] chainPoints = effect.ChainPoints;
            float tv = 0;
            float tuv = -effect.ShiftV * effect.Time;

            if (effect.NumChainPoints < 2) {
                return;
            }

            effect.NumVertices = 0;
            effect.NumPrimitives = 0;
            for (int i = 0; i < effect.NumChainPoints; i++) {
                if (i == 0) {
                    Vector2 point = chainPoints[i];
                    Vector2 next = chainPoints[i + 1];

                    Vector2 direction = Vector2.Normalize(next - point);
                    Vector2 normal = new Vector2(direction.Y, -direction.X);

                    float length = Vector2.Distance(point, next);
                    float vStep = length / effect.TileDistance;
                    tv += vStep;

                    effect.Vertices[vertexIndex].Position =
                        new Vector3(camera.ConvertWorldToScreen(
                        point + normal * effect.Width), 0.0f);
                    effect.Vertices[vertexIndex++].TextureCoordinate =
                        new Vector2(0.0f, tv + tuv);

                    effect.Vertices[vertexIndex].Position =
                        new Vector3(camera.ConvertWorldToScreen(
                        point - normal * effect.Width), 0.0f);
                    effect.Vertices[vertexIndex++].TextureCoordinate =
                        new Vector2(1.0f, tv + tuv);
                }
                else if (i == effect.NumChainPoints - 1) {
                    Vector2 prev = chainPoints[i - 1];
                    Vector2 point = chainPoints[i];

                    Vector2 direction = Vector2.Normalize(point - prev);
                    Vector2 normal = new Vector2(direction.Y, -direction.X);

                    float length = Vector2.Distance(prev, point);
                    float vStep = length / effect.TileDistance;
                    tv += vStep;

                    effect.Vertices[vertexIndex].Position =
                        new Vector3(camera.ConvertWorldToScreen(
                        point + normal * effect.Width), 0.0f);
                    effect.Vertices[vertexIndex++].TextureCoordinate =
                        new Vector2(0.0f, tv + tuv);

                    effect.Vertices[vertexIndex].Position =
                        new Vector3(camera.ConvertWorldToScreen(
                        point - normal * effect.Width), 0.0f);
                    effect.Vertices[vertexIndex++].TextureCoordinate =
                        new Vector2(1.0f, tv + tuv);
                }
                else {
                    Vector2 previous = chainPoints[i - 1];
                    Vector2 point = chainPoints[i];
                    Vector2 next = chainPoints[i + 1];

                    Vector2 prevToPoint = point - previous;
                    Vector2 pointToNext = next - point;

                    Vector2 prevNormalized = Vector2.Normalize(prevToPoint);
                    Vector2 nextNormalized = Vector2.Normalize(pointToNext);

                    // Get the average of the two line vectors for normal
                    Vector2 direction = Vector2.Normalize(
                        (prevNormalized + nextNormalized) * 0.5f);
                    Vector2 normal = new Vector2(direction.Y, -direction.X);

                    // secondPoint lies half the outgoing segment's length from the point, along
                    // the averaged raw direction. Trace with previous (-2,0), point (0,0) and next
                    // (0,2): avgDirection is (0.707, 0.707), and with a half-length of 1,
                    // secondPoint is (0.707, 0.707). Its pair is offset along (1, 0),
                    // perpendicular to the segment toward next.
                    Vector2 avgDirection = Vector2.Normalize(
                        (prevToPoint + pointToNext) * 0.5f);

                    Vector2 secondPoint = point + avgDirection * pointToNext.Length() * 0.5f;
                    Vector2 borderNormalized = (Vector2.Normalize(new Vector2(pointToNext.Y, -pointToNext.X)));
                    float distFirst = Vector2.Distance(point, secondPoint) / effect.TileDistance;
                    float distSecond = Vector2.Distance(secondPoint, next) / effect.TileDistance;

                    // V advances by the distance to secondPoint before the point's own pair is
                    // written, and by the distance from secondPoint to next before the extra pair.
                    tv += distFirst;

                    effect.Vertices[vertexIndex].Position =
                        new Vector3(camera.ConvertWorldToScreen(
                        point + normal * effect.Width), 0.0f);
                    effect.Vertices[vertexIndex++].TextureCoordinate =
                        new Vector2(0.0f, tv + tuv);

                    effect.Vertices[vertexIndex].Position =
                        new Vector3(camera.ConvertWorldToScreen(
                        point - normal * effect.Width), 0.0f);
                    effect.Vertices[vertexIndex++].TextureCoordinate =
                        new Vector2(1.0f, tv + tuv);

                    tv += distSecond;

                    effect.Vertices[vertexIndex].Position =
                        new Vector3(camera.ConvertWorldToScreen(
                        secondPoint + borderNormalized * effect.Width), 0.0f);
                    effect.Vertices[vertexIndex++].TextureCoordinate =
                        new Vector2(0.0f, tv + tuv);

                    effect.Vertices[vertexIndex].Position =
                        new Vector3(camera.ConvertWorldToScreen(
                        secondPoint - borderNormalized * effect.Width), 0.0f);
                    effect.Vertices[vertexIndex++].TextureCoordinate =
                        new Vector2(1.0f, tv + tuv);
                }
            }
            // Interior points add four vertices each, so N points give 4N - 4 vertices: 3 points
            // give 8 vertices and 6 triangles.
            effect.NumVertices = vertexIndex;
            effect.NumPrimitives = effect.NumVertices - 2;
        }

        /// <summary>
        /// Sends each enabled, on-screen effect that has something to draw to the device as an
        /// indexed triangle list, using the vertices built by the last Update.
        /// </summary>
        public void Draw(GameTime gameTime)
        {
            for (int i = 0; i < effects.Count; i++)
            {
                MeshEffect effect = effects[i];

                if (!effect.Enabled)
                {
                    continue;
                }
                if (effect.Owner != null && effect.Owner.OffScreen)
                {
                    continue;
                }

                // Skips effects with nothing built, such as a chain beam whose update has not yet
                // produced vertices.
                if (effect.NumPrimitives <= 0 || 
                    effect.NumVertices <= 0)
                {
                    continue;
                }

                // Pass 0 is applied for each effect, and then that effect's texture is bound to
                // slot 0.
                shader.CurrentTechnique.Passes[0].Apply();
                graphicsDevice.Textures[0] = (Texture)effect.Texture;
                // Wrap addressing makes texture coordinates outside 0 to 1 repeat, which the
                // scrolling offsets and the TileDistance-based V values rely on.
                graphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
                // Reads NumPrimitives triangles from the start of Triangles. NumVertices bounds
                // which vertices those indices may reach.
                graphicsDevice.DrawUserIndexedPrimitives(
                    PrimitiveType.TriangleList,
                    effect.Vertices, 0, effect.NumVertices,
                    effect.Triangles, 0, effect.NumPrimitives);
            }
        }
    }
}
