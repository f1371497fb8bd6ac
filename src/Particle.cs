/*
 * Holds one particle's state as public fields. The constructor allocates its fixed-size scratch
 * arrays once.
 */
using System;
using Microsoft.Xna.Framework;

namespace Medusa
{
    public class Particle
    {
        public const int MAX_FIXTURES_TO_TEST = 20;

        public ParticleType Type;
        public Vector2 Position;
        public Vector2 Velocity;
        public bool Alive;
        public float[] Distances;
        public int[] Neighbors;
        public int NeighborCount;
        public int CellI;
        public int CellJ;
        public int Index;
        public float P;
        public float PNear;
        public bool Flammable;
        public bool Ignited;
        public float IgniteAt;
        public float NextIgniteHurt;
        public Medusa.Physics.Dynamics.Fixture[] FixturesToTest;
        public int NumFixturesToTest;
        public Vector2 OldPosition;
        public Vector2[] CollisionVertices;
        public Vector2[] CollisionNormals;
        public float DieAt;
        public Entity LastHitEntity;
        public Entity PinToEntity;
        public Vector2 PinLocalPoint;
        public float NextPinAt;
        public Light Light;
        public Color Color;
        public float Time;
        public Entity Owner;

        public Particle(Vector2 position, Vector2 velocity, bool alive)
        {
            Position = position;
            Velocity = velocity;
            Alive = alive;
            var maxPolygonVertices = Medusa.Physics.Settings.MaxPolygonVertices;

            // Both arrays are created with 100 entries each.
            Distances = new float[100];
            Neighbors = new int[100];
            FixturesToTest = new Medusa.Physics.Dynamics.Fixture[MAX_FIXTURES_TO_TEST];
            // Sized to the physics settings' largest polygon vertex count, so any polygon's
            // vertices and normals fit in them.
            CollisionVertices = new Vector2[maxPolygonVertices];
            CollisionNormals = new Vector2[maxPolygonVertices];
        }
    }
}
