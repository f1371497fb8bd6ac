/*
 * Holds the state of one textured mesh effect: its vertex and triangle arrays, texture, segment
 * counts, UV shift, enable flag and timing. It also has fields used only by arc shapes and by line
 * or chain shapes, and transition progress and speeds. The constructor sets only Type, so the
 * arrays start null and the counts start at zero until other code fills them.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
    public class MeshEffect
    {
        public MeshEffectType Type;
            
        public VertexPositionColorTexture[] Vertices;
        public int[] Triangles;

        public float AlphaMod = 1;
        public float TileDistance = 1;


        public Entity Owner;
        public Texture2D Texture;

        public int NumWidthSegments;
        public int NumHeightSegments;
        public int NumPrimitives;
        public int NumVertices;
        

        public float ShiftU;
        public float ShiftV;
        public bool Enabled;
        public float Time;
        
        //stuff used for arcs
        public float Radius;
        public float ArcAngle; //the arc angle
        public float ArcAngleIncrement;
        public float HalfArcAngle;
        
        //stuff used for lines
        public float Width = 0;
        public float Height = 0;

        public float StartCapWidth = 0;
        public float StartCapHeight = 0;
        public float EndCapWidth = 0;
        public float EndCapHeight = 0;

        public Vector2[] ChainPoints;
        public int NumChainPoints;
        
        public MeshEffectTransitionType TransitionType;
        public float TransitionProgress;
        public float TransitionInSpeed;
        public float TransitionOutSpeed;

        public MeshEffect(MeshEffectType type)
        {
            this.Type = type;
        }
    }
}
