/*
 * Serializable width and height pair for a resolution setting.
 */
using System;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace Medusa
{
    [Serializable]
    public class ResolutionOption
    {
        public int Width;
        public int Height;
    }
}
