/*
 * Builds and draws lightning-bolt entities made of straight textured segments. CreateZapEntity
 * walks from start toward end in random-length steps and jitters the inner points. It then
 * precomputes each segment's source rectangle, origin, angle and texture and registers the entity
 * with Engine, with a removal time zapTTL seconds ahead. Draw replays those precomputed lists with
 * one SpriteBatch.Draw per segment. LoadContent must run before CreateZapEntity, which picks
 * segment textures from the loaded list.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace Medusa
{
    public class ZapRenderer
    {
        /// <summary>
        /// Caps the step loop; if the end is still at least maxSegmentLength away after this many
        /// passes, the bolt stops short without the end point.
        /// </summary>
        public const int ZAP_LOOP_LIMIT = 200;

        private ScreenManager screenManager;
        private SpriteBatch spriteBatch;
        private List<Texture2D> zapTextures;

        public ZapRenderer()
        {
            this.screenManager = ScreenManager.instance;
            this.spriteBatch = screenManager.SpriteBatch;
        }

        /// <summary>
        /// Load textures for zap rendering
        /// </summary>
        public void LoadContent()
        {
            Texture2D[] zapTextures = {
                screenManager.Content.Load<Texture2D>(@"GameObjects\Projectiles\zap_1")
            };
            this.zapTextures = new List<Texture2D>(zapTextures);
        }
        
        /// <summary>
        /// Create zap entity from start to end position.
        /// </summary>
        public Entity CreateZapEntity(Vector2 start, Vector2 end, float minSegmentLength = 0.3f, float maxSegmentLength = 1, float zapTTL = 1 )
        {
            Entity zapEnt = new Entity();
            Zap zap = new Zap();
            
            bool finished = false;

            Vector2 dir = Vector2.Normalize( end - start );

            int limit = 0;


            zapEnt.Type = EntityType.ZAP;
            zapEnt.Layer = Layer.FULLBRIGHT;
            zapEnt.Zap = zap;
            zapEnt.RemoveTime = Engine.instance.Time + zapTTL;
            zapEnt.Position = start;

            zap.Points.Add(start);            

            while (!finished)
            {
                Vector2 pos = zap.Points[zap.Points.Count - 1];

                if (limit >= Medusa.ZapRenderer.ZAP_LOOP_LIMIT){
                    finished = true;
                }else if (Vector2.Distance(end, pos) < maxSegmentLength)
                {
                    zap.Points.Add(end);
                    finished = true;
                }
                else
                {
                    float len = MiscFunc.RandomBetween(minSegmentLength, maxSegmentLength);
                    zap.Points.Add(pos + (dir * len));
                }

                limit++;
            }

            // Only inner points are jittered, so the bolt keeps its exact start and end points.
            for (int i = 1; i < zap.Points.Count - 1; i++)
            {
                // Each axis moves by up to maxSegmentLength either way, so an inner point can
                // leave the straight line by as much as a full step.
                zap.Points[i] = zap.Points[i] + new Vector2(MiscFunc.RandomBetween(-maxSegmentLength, maxSegmentLength), MiscFunc.RandomBetween(-maxSegmentLength, maxSegmentLength));
            }

            for (int i = 0; i < zap.Points.Count - 1; i++)
            {
                Vector2 d = zap.Points[i + 1] - zap.Points[i];
                float len = d.Length();

                Texture2D zt;

                zt = zapTextures[MiscFunc.mRandom.Next(zapTextures.Count)];

                // Source width is the segment length in display units and height is the full
                // texture height; the origin at the middle of the left edge starts the texture at
                // point i and rotates it around that point.
                zap.Rects.Add(new Rectangle(0, 0, (int)ConvertUnits.ToDisplayUnits(len), zt.Height));
                zap.Origins.Add(new Vector2(0, zt.Height * 0.5f));
                zap.Angles.Add((float)Math.Atan2(d.Y, d.X));
                zap.Textures.Add(zt);
            }


            Engine.instance.AddEntity(zapEnt);

            return zapEnt;
        }

        /// <summary>
        /// Draw zap entity.
        /// </summary>
        public void Draw(Entity ent)
        {
            Zap zap = ent.Zap;

            for (int i = 0; i < zap.Points.Count - 1; i++)
            {
                // Points are stored in simulation units and converted here; SpriteBatch requires
                // this call to fall between its Begin and End.
                Vector2 p = ConvertUnits.ToDisplayUnits(zap.Points[i]);
                
                spriteBatch.Draw(zap.Textures[i], p, zap.Rects[i], Color.White, zap.Angles[i], zap.Origins[i], 1f, SpriteEffects.None, 0);
            }
        }
    }
}
