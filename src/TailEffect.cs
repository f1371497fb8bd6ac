/*
 * Serializable data naming a bone, a tail class and a sine offset.
 */
using System;
using Microsoft.Xna.Framework.Content;

namespace Medusa
{
    [Serializable]
    public class TailEffect
    {
        public string BoneName;
        public string TailClass;
        public float SinOffset;
    }
}
