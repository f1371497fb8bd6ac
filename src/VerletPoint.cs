/*
 * Holds one point of a Verlet simulation: its position, previous position, acceleration, offset,
 * friction, constraints and pending forces.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

using Spine;

namespace Medusa
{
    public class VerletPoint
    {
        public Vector2 Position; 
        public Vector2 OldPosition;
        public Vector2 Acceleration;
        public Vector2 Offset;
        public List<VerletConstraint> Constraints;

        public float Friction;

        public List<Vector2> Forces;

        /// <summary>
        /// OldPosition starts equal to Position, so the point starts at rest; friction defaults to
        /// 0.99.
        /// </summary>
        public VerletPoint(Vector2 position, float friction = 0.99f)
        {
            Position = position;
            OldPosition = position;
            Friction = friction;
            Constraints = new List<VerletConstraint>();
            Forces = new List<Vector2>();

        }

    }
}
