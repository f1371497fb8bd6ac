using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TexturePolygonLib;

namespace Medusa
{
	/// <summary>
	/// A textured rectangle or polygon of level geometry: walls, floors, backdrops and horizons.
	/// </summary>
	[Serializable]
	public class Brush : Entity
	{
		public string TextureName;
		public Vector2[] PolygonPoints;
		public string BrushColor;
		public bool Solid;
		public bool Shadow;
		public bool Opaque;
		public bool FlippedHorizontal;
		public bool CharacterCollideOnly;

		[XmlIgnore]
		public Texture2D Texture;
		[XmlIgnore]
		public Texture2D TextureNormalMap;
		[XmlIgnore]
		public int displayWidth;
		[XmlIgnore]
		public int displayHeight;
		[XmlIgnore]
		public int BrushNum;
		[XmlIgnore]
		public float BrushLayerDepth;
		[XmlIgnore]
		public TexturePolygon TexturePolygon;

		public Brush()
		{
			this.Type = EntityType.BRUSH;
		}

		/// <summary>
		/// Builds the textured polygon drawn for a brush with polygon points (simulation units,
		/// around the brush position). The texture repeats at its own pixel size.
		/// </summary>
		public void SetTexturePolygon()
		{
			Vector2 textureSize = Vector2.One;
			if (Texture != null)
				textureSize = ConvertUnits.ToSimUnits(new Vector2(Texture.Width, Texture.Height));
			TexturePolygon = new TexturePolygon(PolygonPoints, Vector2.Zero, textureSize, Color.White);
		}
	}
}
