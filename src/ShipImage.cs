using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
	/// <summary>
	/// One picture of an enemy ship on the star map, placed by Offset and Rotation. The textures
	/// are loaded again from Image after a saved campaign is read.
	/// </summary>
	[Serializable]
	public class ShipImage
	{
		public string Image;
		[XmlIgnore]
		public Texture2D Texture;
		[XmlIgnore]
		public Texture2D NormalTexture;
		public Vector2 Offset;
		public float Rotation;
	}
}
