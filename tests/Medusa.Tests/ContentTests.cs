using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Medusa.Tests
{
	public class ContentTests
	{
		static Game game;

		/// <summary>
		/// The content beside the test binary, loaded with a device that needs no display.
		/// </summary>
		static ContentManager Content()
		{
			if (game == null)
			{
				Environment.SetEnvironmentVariable("SDL_VIDEODRIVER", "offscreen");
				game = new Game();
				new GraphicsDeviceManager(game);
				((IGraphicsDeviceManager)game.Services.GetService(typeof(IGraphicsDeviceManager))).CreateDevice();
				game.Content.RootDirectory = "Content";
			}
			return game.Content;
		}

		[Fact]
		public void EveryFontHasEveryCharacterOfTheCodesStringLiterals()
		{
			string src = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "src");
			var literal = new Regex(@"//[^\n]*|/\*.*?\*/|@""(?:[^""]|"""")*""|""(?:\\.|[^""\\\n])*""", RegexOptions.Singleline);
			char[] used = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
				.SelectMany(f => literal.Matches(File.ReadAllText(f)).Select(m => m.Value))
				.Where(s => s[0] == '"' || s[0] == '@')
				.SelectMany(s => s).Where(c => c > 126).Distinct().ToArray();
			Assert.Contains('下', used);

			foreach (var field in typeof(ScreenManager.FontSet).GetFields())
			{
				SpriteFont font = Content().Load<SpriteFont>("Fonts\\" + field.Name);
				Assert.Empty(used.Except(font.Characters));
			}
		}

		[Fact]
		public void GibsAtlasHasANormalRegionOnItsPageForEveryDebrisRegion()
		{
			TextureDictionary gibs = Content().Load<TextureDictionary>("GibsDict");

			Assert.Contains("debris_med01", gibs.TextureCollection.Keys);
			foreach (var region in gibs.TextureCollection)
			{
				if (!region.Key.EndsWith("_norm"))
					Assert.Contains(region.Key + "_norm", gibs.TextureCollection.Keys);
				Assert.True(gibs.Texture.Bounds.Contains(region.Value.Location), region.Key);
			}
		}
	}
}
