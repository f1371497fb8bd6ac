/*
 * Serializable point that pairs a time with a value; the parameterless constructor leaves both at
 * zero.
 */
using System;
using Microsoft.Xna.Framework;

namespace Medusa
{
    [Serializable]
    public class GraphData
    {
        public float Time;

        public float Value;

        public GraphData() { }

        public GraphData(float time, float value)
        {
            Time = time;
            Value = value;
        }
    }
}
