using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// A light scheme: ambient and background colours and the directional lights of a level.
	/// </summary>
	[Serializable]
	public class ClassLighting
	{
		public string Name;
		public Vector4 AmbientColor;
		public Vector4 BackgroundColor;
		public List<Light> DirectionalLights = new List<Light>();
	}
}
