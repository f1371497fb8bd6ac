/*
 * Holds five lists of points, rectangles, origins, angles and textures, all created empty by the
 * constructor; nothing here keeps their lengths or order in step.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
    public class Zap
    {
        public List<Vector2> Points;
        public List<Rectangle> Rects;
        public List<Vector2> Origins;
        public List<float> Angles;
        public List<Texture2D> Textures;

        public Zap()
        {
            Points = new List<Vector2>();
            Rects = new List<Rectangle>();
            Origins = new List<Vector2>();
            Angles = new List<float>();
            Textures = new List<Texture2D>();
        }
    }
}
