// Replacement for the Spine runtime (namespace Spine): own minimal code written from the game's calls.
// Reads a libgdx-style .atlas text file (pages and named regions) and loads each page texture, plus its
// optional "_norm", "_emissive" and "_refract" maps, through the TextureLoader the game hands in.
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Graphics;

namespace Spine
{
	public interface TextureLoader
	{
		/// <summary>Returns the texture at the path, or null when there is no such file.</summary>
		Texture2D Load(string path);
	}

	public class XnaTextureLoader : TextureLoader
	{
		GraphicsDevice device;

		public XnaTextureLoader(GraphicsDevice device)
		{
			this.device = device;
		}

		public Texture2D Load(string path)
		{
			if (!File.Exists(path))
				return null;
			using (var stream = File.OpenRead(path))
			{
				// Premultiplied, to match the renderer's AlphaBlend state.
				return Texture2D.FromStream(device, stream, DefaultColorProcessors.PremultiplyAlpha);
			}
		}
	}

	/// <summary>One page image of an atlas with its optional companion maps.</summary>
	internal class AtlasPage
	{
		public Texture2D Texture, Normal, Emissive, Refraction;
	}

	/// <summary>A named rectangle on a page. Width and Height are the packed image in its unrotated orientation.</summary>
	internal class AtlasRegion
	{
		public string Name;
		public AtlasPage Page;
		public bool Rotate;
		public int X, Y, Width, Height, OriginalWidth, OriginalHeight, OffsetX, OffsetY;
	}

	public class Atlas
	{
		public bool HasNormalMap, HasEmissiveMap, HasRefractionMap;
		List<AtlasPage> pages = new List<AtlasPage>();
		List<AtlasRegion> regions = new List<AtlasRegion>();

		public Atlas(string path, TextureLoader loader)
		{
			string dir = Path.GetDirectoryName(path);
			AtlasPage page = null;
			AtlasRegion region = null;
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				if (line.Length == 0)
				{
					// A blank line ends the current page; the next line names a new one.
					page = null;
					region = null;
					continue;
				}
				int colon = line.IndexOf(':');
				if (page == null)
				{
					page = LoadPage(Path.Combine(dir, line), loader);
					pages.Add(page);
				}
				else if (colon < 0)
				{
					region = new AtlasRegion { Name = line, Page = page };
					regions.Add(region);
				}
				else
				{
					string key = line.Substring(0, colon).Trim();
					string[] v = line.Substring(colon + 1).Split(',');
					// Page header lines (size, format, filter, repeat) are not needed: the texture knows its size.
					if (region == null)
						continue;
					switch (key)
					{
					case "rotate": region.Rotate = v[0].Trim() == "true"; break;
					case "xy": region.X = int.Parse(v[0]); region.Y = int.Parse(v[1]); break;
					case "size": region.Width = int.Parse(v[0]); region.Height = int.Parse(v[1]); break;
					case "orig": region.OriginalWidth = int.Parse(v[0]); region.OriginalHeight = int.Parse(v[1]); break;
					case "offset": region.OffsetX = int.Parse(v[0]); region.OffsetY = int.Parse(v[1]); break;
					}
				}
			}
			foreach (var r in regions)
			{
				if (r.OriginalWidth == 0)
				{
					r.OriginalWidth = r.Width;
					r.OriginalHeight = r.Height;
				}
			}
			HasNormalMap = pages.Count > 0 && pages.TrueForAll(p => p.Normal != null);
			HasEmissiveMap = pages.Count > 0 && pages.TrueForAll(p => p.Emissive != null);
			HasRefractionMap = pages.Count > 0 && pages.TrueForAll(p => p.Refraction != null);
		}

		static AtlasPage LoadPage(string file, TextureLoader loader)
		{
			string stem = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file));
			string ext = Path.GetExtension(file);
			var page = new AtlasPage();
			page.Texture = loader.Load(file);
			if (page.Texture == null)
				throw new FileNotFoundException("Atlas page not found: " + file);
			page.Normal = loader.Load(stem + "_norm" + ext);
			page.Emissive = loader.Load(stem + "_emissive" + ext);
			page.Refraction = loader.Load(stem + "_refract" + ext);
			return page;
		}

		internal AtlasRegion FindRegion(string name)
		{
			return regions.Find(r => r.Name == name);
		}
	}
}
