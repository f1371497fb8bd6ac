using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
	/// <summary>
	/// A textured rectangle or polygon of level geometry: walls, floors, backdrops and horizons.
	/// </summary>
	[Serializable]
	public class Brush : Entity
	{
		public string TextureName;
		public List<Vector2> PolygonPoints;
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

		public Brush()
		{
			this.Type = EntityType.BRUSH;
		}

		/// <summary>
		/// Builds the textured polygon drawn for a brush with polygon points.
		/// </summary>
		public void SetTexturePolygon()
		{
			throw new NotImplementedException();
		}
	}
}
