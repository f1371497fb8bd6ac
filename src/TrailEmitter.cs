/*
 * Simulates one trail that moves in steps along an angle, recording each position into a fixed
 * ring of dots, and writes those dots as colored quads into a vertex buffer. Update may turn or
 * restore the angle, moves every IntegrateDelay frames, stores one dot per call and reports when
 * the trail should be removed. Draw fades each dot a step per call.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
    public class TrailEmitter
    {
        /// <summary>
        /// Ring of recorded positions, with the length fixed at construction.
        /// </summary>
        public readonly Dot[] dots;
        public int Thickness;
        public int PositionX;
        public int PositionY;
        public int BaseAngle;
        public int CurrentAngle;
        public int Speed;
        public Vector3 Color = Vector3.One * 255;
        public int ChanceToDeviate;
        public int ChanceToRestore;
        public int IntegrateDelay = 3;
        public float Alpha;

        private int currentDotIndex;
        private float timeSpentAlive;
        


        public TrailEmitter(Random rng, int minTrailLength, int maxTrailLength)
        {
            // The upper bound of Random.Next is exclusive, so the +1 includes the maximum.
            // Example: lengths 10 and 20 give 10 to 20 dots.
            int desiredDots = rng.Next(minTrailLength, maxTrailLength + 1);

            this.dots = new Dot[desiredDots];

            for (int i = 0; i < desiredDots; ++i)
            {
                this.dots[i] = new Dot
                {
                    Alpha = 1
                };
            } 
        }

        /// <summary>
        /// Writes four vertices per dot, so buffer needs room for four times dots.Length vertices.
        /// Only position and color are set.
        /// </summary>
        public unsafe void Draw(GameTime gameTime, VertexPositionColorTexture* buffer)
        {
            int i = this.dots.Length;
            float alphaDecrease = 1 / (float)i;

            fixed (Dot* dots = this.dots)
            {
                Dot* dot = dots;
                while (i-- > 0)
                {
                    // Squaring the dot's alpha steepens the fade. Each channel is scaled by the
                    // result and packed red-lowest for the Color reinterpretation. Example: white
                    // with dot alpha 0.5 gives 0.25, so every byte is 63.
                    float alpha = dot->Alpha * dot->Alpha * this.Alpha;
                    uint dotColor = (byte)(this.Color.X * alpha);
                    dotColor |= (uint)(byte)(this.Color.Y * alpha) << 8;
                    dotColor |= (uint)(byte)(this.Color.Z * alpha) << 16;
                    dotColor |= (uint)(byte)(alpha * 255) << 24;

                    //A B
                    //C D

                    //A
                    buffer->Position.X = dot->Rect.X;
                    buffer->Position.Y = dot->Rect.Y;
                    buffer->Color = *(Color*)&dotColor;
                    buffer++;

                    //B
                    buffer->Position.X = dot->Rect.Right;
                    buffer->Position.Y = dot->Rect.Y;
                    buffer->Color = *(Color*)&dotColor;
                    buffer++;

                    //C
                    buffer->Position.X = dot->Rect.X;
                    buffer->Position.Y = dot->Rect.Bottom;
                    buffer->Color = *(Color*)&dotColor;
                    buffer++;

                    //D
                    buffer->Position.X = dot->Rect.Right;
                    buffer->Position.Y = dot->Rect.Bottom;
                    buffer->Color = *(Color*)&dotColor;
                    buffer++;

                    // Each draw lowers the dot by 1/length. With 10 dots, ten draws take a dot
                    // from 1 to 0.
                    dot->Alpha -= alphaDecrease;
                    ++dot;
                }
            }
        }

        public bool Update(float elapsedSeconds, int frame, Random rng, Rectangle bounds)
        {
            int variance = rng.Next(100);
            // At the base angle, the chance to deviate is ChanceToDeviate percent. Off it, the
            // chance to return is ChanceToRestore percent.
            if (this.CurrentAngle == this.BaseAngle)
            {
                if (variance < this.ChanceToDeviate)
                {
                    int deviatedAngle = this.BaseAngle + rng.Next(-90, 91);
                    // The deviation snaps to a multiple of 90, and exact halves round to even.
                    // Example: base 30 plus 50 gives 80, which rounds to 90; 45 gives 0.5, which
                    // rounds to 0.
                    this.CurrentAngle = (int)(Math.Round(deviatedAngle / 90f) * 90);
                }
            }
            else
            {
                if (variance < this.ChanceToRestore)
                {
                    this.CurrentAngle = this.BaseAngle;
                }
            }

            // IntegrateDelay must not be zero. Each axis moves by Speed truncated to an int.
            // Example: angle 90 and speed 5 give x 0 and y 5.
            if (frame % this.IntegrateDelay == 0)
            {
                float rads = MathHelper.ToRadians(this.CurrentAngle);
                Vector2 advance = new Vector2((float)Math.Cos(rads), (float)Math.Sin(rads));
                int x = (int)(advance.X * this.Speed);
                int y = (int)(advance.Y * this.Speed);
                this.PositionX += x;
                this.PositionY += y;
            }

            this.timeSpentAlive += elapsedSeconds;

            // A trail survives its first two seconds even outside the bounds. After that, leaving
            // them ends it.
            if (this.timeSpentAlive > 2.0f && !bounds.Contains(this.PositionX, this.PositionY))
            {
                return true;
            }

            Dot dot = new Dot
            {
                Rect = new Rectangle(this.PositionX, this.PositionY, this.Thickness, this.Thickness),
                Alpha = 1
            };

            // Overwrites the oldest slot, and the index wraps at the array length. Draw walks the
            // slots in index order, so a dot's fade comes from its own alpha, which restarts at 1
            // here.
            this.dots[this.currentDotIndex] = dot;
            this.currentDotIndex = (this.currentDotIndex + 1) % this.dots.Length;
            return false;
        }
    }
}
