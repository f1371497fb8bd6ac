/*
 * Renders an animated backdrop of colored dot trails and white highlight trails, drawing each dot
 * as a textured quad through one pre-indexed vertex batch. Update spawns trail emitters five at a
 * time until TargetEmitterCount is reached. It then advances every emitter against a rectangle 100
 * pixels larger than the screen on each side and drops those whose Update returns true. Draw
 * writes the trail quads straight into a pinned vertex array, dims them with a half-transparent
 * black overlay, then draws the highlight trails on top. The constructor builds its GPU resources
 * from ScreenManager.instance, so that instance and its GraphicsDevice must exist first.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Medusa
{
    public class BackgroundEffect
    {
        /// <summary>
        /// Upper bound on quads per draw call; the vertex array holds four vertices and the index
        /// buffer six indices per quad, so the largest vertex index is 3999, which fits the 16-bit
        /// index buffer.
        /// </summary>
        private const int MaxBatch = 1000;

        private readonly ScreenManager screenManager;
        /// <summary>
        /// Ambient trails, spawned by Update and drawn beneath the dimming overlay.
        /// </summary>
        private readonly List<TrailEmitter> trailEmitters;
        /// <summary>
        /// Trails added by Highlight; they are drawn after the overlay so they are not dimmed, and
        /// they do not count toward TargetEmitterCount.
        /// </summary>
        private readonly List<TrailEmitter> highlightEmitters;

        /// <summary>
        /// Update keeps spawning while trailEmitters holds fewer than this; spawning adds groups of
        /// five, so the count can pass it by up to four, e.g. 999 becomes 1004.
        /// </summary>
        public int TargetEmitterCount = 1000;

        public float MinEmitterSpawnDelay = 0.025f;
        public float MaxEmitterSpawnDelay = 0.05f;

        /// <summary>
        /// Range for the random dot size before it is scaled by ScreenScale; MaxThickness also
        /// divides the thickness to give alpha, so thinner trails are fainter.
        /// </summary>
        public int MinThickness = 2;
        public int MaxThickness = 6;
        /// <summary>
        /// Added to thickness to give an emitter's Speed, e.g. thickness 4 gives speed 7.
        /// </summary>
        public int DotSpacing = 3;

        /// <summary>
        /// Passed to each TrailEmitter constructor along with the shared Random.
        /// </summary>
        public int MinTrailLength = 20;
        public int MaxTrailLength = 80;

        /// <summary>
        /// Ends of the range that Update blends between at a random point for each trail's color.
        /// </summary>
        public Color ColorA = new Color(.1f, .7f, .2f);
        public Color ColorB = new Color(0, .5f, 0);

        /// <summary>
        /// Game time in seconds after which the next group may spawn; Update sets it to the current
        /// time, so a group spawns on each Update whose total time has moved past the previous
        /// spawn.
        /// </summary>
        private float nextEmitterSpawn;
        /// <summary>
        /// Counter passed to every emitter Update and incremented once at the end of each Update.
        /// </summary>
        private int frame;

        /// <summary>
        /// While true, new emitters are scattered anywhere on screen; after it turns false they
        /// start 10 pixels outside an edge.
        /// </summary>
        private bool doRandomPlacement = true;
        /// <summary>
        /// 1x1 white texture, so textured quads show only their vertex color.
        /// </summary>
        private Texture2D pixel;
        private readonly Random rng;
        private readonly BasicEffect effect;
        /// <summary>
        /// Pinned in Draw so emitters can write vertices through a pointer; texture coordinates are
        /// set once in the constructor and not rewritten in this class.
        /// </summary>
        private readonly VertexPositionColorTexture[] buffer;
        private readonly DynamicVertexBuffer vertexBuffer;
        private readonly IndexBuffer indexBuffer;

        public BackgroundEffect()
        {
            screenManager = ScreenManager.instance;
            rng = new Random();
            trailEmitters = new List<TrailEmitter>();
            highlightEmitters = new List<TrailEmitter>();

            // Init effect
            effect = new BasicEffect(screenManager.GraphicsDevice);
            effect.VertexColorEnabled = true;
            effect.TextureEnabled = true;
            effect.World = Matrix.Identity;
            effect.View = Matrix.Identity;


            // Init batching buffers
            vertexBuffer = new DynamicVertexBuffer(screenManager.GraphicsDevice, VertexPositionColorTexture.VertexDeclaration, 4 * MaxBatch, BufferUsage.WriteOnly);
            buffer = new VertexPositionColorTexture[4 * MaxBatch];

            // Each quad's corners go top-left, top-right, bottom-left, bottom-right in texture
            // space.
            for (int i = 0; i < MaxBatch; i++)
            {
                buffer[i * 4].TextureCoordinate = new Vector2(0, 0);
                buffer[i * 4 + 1].TextureCoordinate = new Vector2(1, 0);
                buffer[i * 4 + 2].TextureCoordinate = new Vector2(0, 1);
                buffer[i * 4 + 3].TextureCoordinate = new Vector2(1, 1);
            }

            var indices = new short[6 * MaxBatch];
            for (int i = 0; i < MaxBatch; i++)
            {
                // Two triangles per quad, (0,1,2) and (2,1,3), matching the corner order above;
                // quad 2 gives indices 8, 9, 10, 10, 9, 11.
                indices[i * 6] = (short)(i * 4);
                indices[i * 6 + 1] = (short)(i * 4 + 1);
                indices[i * 6 + 2] = (short)(i * 4 + 2);
                indices[i * 6 + 3] = (short)(i * 4 + 2);
                indices[i * 6 + 4] = (short)(i * 4 + 1);
                indices[i * 6 + 5] = (short)(i * 4 + 3);
            }

            indexBuffer = new IndexBuffer(screenManager.GraphicsDevice, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
            indexBuffer.SetData(indices);


            // Pixel texture
            pixel = new Texture2D(screenManager.GraphicsDevice, 1, 1);
            pixel.SetData(new[] { Color.White });
        }

        /// <summary>
        /// Adds amount white trails in a horizontal band: even indices start half of width left of
        /// screen center with BaseAngle 180, odd indices start as far right with BaseAngle 0, each
        /// at a random height between y and y + height.
        /// </summary>
        public void Highlight(float y, float width, float height, int amount = 20)
        {
            Vector2 center = screenManager.ScreenCenter;

            for (int i = 0; i < amount; i++)
            {
                bool left = i % 2 == 0;


                var emitter = new TrailEmitter(rng, MinTrailLength, MaxTrailLength);
                // Random thickness scaled by ScreenScale, truncated and kept at least 1; e.g. 3 at
                // scale 0.3 gives 0.9, truncated to 0, raised to 1.
                emitter.Thickness = Math.Max((int)(MiscFunc.RandomBetween(MinThickness, MaxThickness) * screenManager.ScreenScale), 1);
                // Alpha follows thickness: 3 with MaxThickness 6 gives 0.5.
                emitter.Alpha = emitter.Thickness / (float)MaxThickness;

                emitter.Speed = emitter.Thickness + DotSpacing;

                emitter.ChanceToDeviate = 30;
                emitter.ChanceToRestore = 50;

                // Colors are in 0–255 units; this one is white.
                emitter.Color = Vector3.One * 255;

                emitter.IntegrateDelay = 1;

                emitter.PositionX = (int)center.X + (int)((left ? -width : width) * 0.5f);
                emitter.PositionY = (int)y + (int)MiscFunc.RandomBetween(0f, height);

                emitter.BaseAngle = left ? 180 : 0;
                highlightEmitters.Add(emitter);
            }
        }

        /// <summary>
        /// batchSize counts quads; each emitter writes dots.Length quads of four vertices at the
        /// current offset, and the batch is flushed first if those quads would push it past
        /// MaxBatch.
        /// </summary>
        public unsafe void Draw(GameTime gameTime)
        {
            GraphicsDevice device = effect.GraphicsDevice;
            Viewport viewport = device.Viewport;

            // Init transforms
            Matrix projection;
            // Places the top of the viewport at y 0 and the bottom at Height, so vertex positions
            // are screen pixels with y growing downward.
            Matrix.CreateOrthographicOffCenter(0, viewport.Width, viewport.Height, 0f, 0, -1.0f, out projection);

            effect.Projection = projection;
            effect.Texture = pixel;

            device.RasterizerState = RasterizerState.CullCounterClockwise;
            device.BlendState = BlendState.AlphaBlend;
            device.DepthStencilState = DepthStencilState.None;
            device.Indices = indexBuffer;
            device.SetVertexBuffer(vertexBuffer);

            EffectPass pass = effect.CurrentTechnique.Passes[0];
            pass.Apply();

            int batchSize = 0;

            // Pins the array so a raw pointer into it can be handed to emitters without the
            // garbage collector moving it.
            fixed (VertexPositionColorTexture* ptr = buffer)
            {
                // Trailing emitter
                foreach (var emitter in trailEmitters)
                {
                    int dotCount = emitter.dots.Length;

                    // Flush when full
                    if ((batchSize + dotCount) > MaxBatch)
                    {
                        // Discard lets the driver give fresh storage rather than wait on a draw
                        // still reading the buffer; each quad is 4 vertices and 2 triangles.
                        vertexBuffer.SetData(buffer, 0, batchSize * 4, SetDataOptions.Discard);
                        device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 4 * batchSize, 0, 2 * batchSize);
                        batchSize = 0;
                    }

                    emitter.Draw(gameTime, ptr + batchSize * 4);
                    batchSize += dotCount;
                }

                // Flush if still something to flush
                if (batchSize != 0)
                {
                    vertexBuffer.SetData(buffer, 0, batchSize * 4, SetDataOptions.Discard);
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 4 * batchSize, 0, 2 * batchSize);
                    batchSize = 0;
                }


                // Render black transparent quad over existing screen to fake slightly blurred emitters
                var sprite = screenManager.SpriteBatch;

                // Draw transparent black over entire screen to mute stuff
                sprite.Begin();
                // Half-transparent black over the whole screen darkens the trails just drawn and
                // anything drawn before this call.
                sprite.Draw(ScreenManager.instance.Black, new Rectangle(0, 0, (int)ScreenManager.instance.ScreenSize.X, (int)ScreenManager.instance.ScreenSize.Y), Color.White * 0.5f);
                sprite.End();

                // Restore state
                device.RasterizerState = RasterizerState.CullCounterClockwise;
                device.BlendState = BlendState.AlphaBlend;
                device.DepthStencilState = DepthStencilState.None;
                device.Indices = indexBuffer;
                device.SetVertexBuffer(vertexBuffer);

                pass.Apply();

                // Highlighter emitters
                foreach (var emitter in highlightEmitters)
                {
                    int dotCount = emitter.dots.Length;

                    // Flush when full
                    if ((batchSize + dotCount) > MaxBatch)
                    {
                        vertexBuffer.SetData(buffer, 0, batchSize * 4, SetDataOptions.Discard);
                        device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 4 * batchSize, 0, 2 * batchSize);
                        batchSize = 0;
                    }

                    emitter.Draw(gameTime, ptr + batchSize * 4);
                    batchSize += dotCount;
                }

                // Flush if still something to flush
                if (batchSize != 0)
                {
                    vertexBuffer.SetData(buffer, 0, batchSize * 4, SetDataOptions.Discard);
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 4 * batchSize, 0, 2 * batchSize);
                }
            }
        }

        /// <summary>
        /// Spawns while below the target, then advances and prunes both emitter lists, passing
        /// elapsed seconds, the frame counter, the shared Random and the bounds rectangle.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            float time = (float)gameTime.TotalGameTime.TotalSeconds;

            if (trailEmitters.Count < TargetEmitterCount)
            {
                if (nextEmitterSpawn < time)
                {
                    // Five emitters per spawn step; side picks one of four edges (0 left, 1 top, 2
                    // right, 3 bottom) and with it the BaseAngle.
                    for (int i = 0; i < 5; i++)
                    {
                        var emitter = new TrailEmitter(rng, MinTrailLength, MaxTrailLength);
                        int side = rng.Next(0, 4);
                        var size = screenManager.ScreenSize;

                        emitter.Thickness = Math.Max((int)(MiscFunc.RandomBetween(MinThickness, MaxThickness) * screenManager.ScreenScale), 1);
                        emitter.Alpha = emitter.Thickness / (float)MaxThickness;

                        emitter.Speed = emitter.Thickness + DotSpacing;

                        emitter.ChanceToDeviate = 30;
                        emitter.ChanceToRestore = 50;

                        emitter.Color = Color.Lerp(ColorA, ColorB, (float)rng.NextDouble()).ToVector3() * 255;

                        if (side == 0) // Left
                        {
                            if (!doRandomPlacement)
                            {
                                emitter.PositionX = -10;
                                // Edge spawn: 10 pixels outside the left edge, at a height kept 10
                                // pixels inside the top and bottom.
                                emitter.PositionY = (int)MiscFunc.RandomBetween(10f, size.Y - 10);
                            }
                            emitter.BaseAngle = 0;
                        }
                        else if (side == 1) // Top
                        {
                            if (!doRandomPlacement)
                            {
                                emitter.PositionX = (int)MiscFunc.RandomBetween(10f, size.X - 10);
                                emitter.PositionY = -10;
                            }
                            
                            emitter.BaseAngle = 90;
                        }
                        else if (side == 2) // Right
                        {
                            if (!doRandomPlacement)
                            {
                                emitter.PositionX = (int)size.X + 10;
                                emitter.PositionY = (int)MiscFunc.RandomBetween(10f, size.Y - 10);
                            }
                            emitter.BaseAngle = 180;
                        }
                        else if (side == 3) // Bottom
                        {
                            if (!doRandomPlacement)
                            {
                                emitter.PositionX = (int)MiscFunc.RandomBetween(10f, size.X - 10);
                                emitter.PositionY = (int)size.Y + 10;
                            }
                            emitter.BaseAngle = -90;
                        }

                        // Random placement of initial emitters
                        if (doRandomPlacement)
                        {
                            // Scattered placement overrides the edge position but keeps the
                            // BaseAngle chosen for the side.
                            emitter.PositionX = rng.Next(0, (int)size.X);
                            emitter.PositionY = rng.Next(0, (int)size.Y);
                        }

                        nextEmitterSpawn = time;

                        trailEmitters.Add(emitter);
                    }
                }

            }

            // Once the target is reached, edge spawning stays on for this object's lifetime, even
            // after removals lower the count.
            if (trailEmitters.Count >= TargetEmitterCount)
            {
                doRandomPlacement = false;
            }


            // Bounds reach 100 pixels past each screen edge; e.g. 1280x720 gives x from -100 to
            // 1380 and y from -100 to 820.
            var rect = new Rectangle(-100, -100, (int)screenManager.ScreenSize.X + 200, (int)screenManager.ScreenSize.Y + 200);
            float elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;


            // Update emitters
            for (int i = 0; i < trailEmitters.Count; i++)
            {
                var emitter = trailEmitters[i];

                // The emitter reports whether it is done; RemoveAt plus i-- keeps the next
                // emitter, which shifts into slot i, from being skipped.
                bool remove = emitter.Update(elapsed, frame, rng, rect);
                if (remove)
                {
                    trailEmitters.RemoveAt(i);
                    i--;
                }
            }

            // Update highlight emitters
            for (int i = 0; i < highlightEmitters.Count; i++)
            {
                var emitter = highlightEmitters[i];

                bool remove = emitter.Update(elapsed, frame, rng, rect);
                if (remove)
                {
                    highlightEmitters.RemoveAt(i);
                    i--;
                }
            }

            frame++;
        }
    }
}
