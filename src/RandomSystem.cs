/*
 * Serializable record naming a system, a list of options to choose one from, and a chance value.
 */
using System.Collections.Generic;

namespace Medusa
{
    [System.Serializable]
    public class RandomSystem
    {
        public string System;
        public List<string> OneOf;
        public float Chance;
    }
}
