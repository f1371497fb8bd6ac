/*
 * Pairs an origin point with a list of enemy options.
 */
using System.Collections.Generic;
using Medusa;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

namespace Medusa
{
    public class Wave
    {
        public List<EnemyOption> Enemies;
        public Vector2 Origin;

        public Wave()
        { 
        }

        /// <summary>
        /// Stores the given list itself, not a copy, so later changes to it show up here.
        /// </summary>
        public Wave(Vector2 origin, List<EnemyOption> enemies)
        {
            Origin = origin;
            Enemies = enemies;
        }
    }
}
