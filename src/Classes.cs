using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ProjectMercury;
using TexturePackingRuntime;

namespace Medusa
{
	/// <summary>
	/// The class registry: every loaded class keyed by its class file name.
	/// </summary>
	public class Classes
	{
		public static Dictionary<string, GameObjectClass> GameObjectClasses = new Dictionary<string, GameObjectClass>();
		public static Dictionary<string, CharacterClass> CharacterClasses = new Dictionary<string, CharacterClass>();
		public static Dictionary<string, ArtifactClass> ArtifactClasses = new Dictionary<string, ArtifactClass>();
		public static Dictionary<string, ShipClass> ShipClasses = new Dictionary<string, ShipClass>();
		public static Dictionary<string, ShipOption> ShipOptions = new Dictionary<string, ShipOption>();

		/// <summary>
		/// Registers Content\Classes\&lt;classfile&gt;.xml under its key ("Items\none") unless it
		/// is registered already or has no file; callers check the registry after. Both loaders
		/// may run on the preload thread and the game's thread at once.
		/// </summary>
		public void TryLoadGameObjectClassFile(string classfile)
		{
			lock (GameObjectClasses)
			{
				if (classfile == null || GameObjectClasses.ContainsKey(classfile) || !File.Exists(ClassPath("Classes", classfile)))
					return;

				GameObjectClass gameObjectClass = Util.DeserializeObject<GameObjectClass>(ClassPath("Classes", classfile));
				gameObjectClass.Classfile = classfile;
				// The class's pictures in UIDict go by its key: "Hud\<key>" and "Map\<key>".
				TextureDictionary ui = ScreenManager.instance.UIDict;
				TextureBounds picture;
				if (ui != null && ui.TextureCollection.TryGetValue("Hud\\" + classfile, out picture))
					gameObjectClass.HudTexture = picture;
				if (ui != null && ui.TextureCollection.TryGetValue("Map\\" + classfile, out picture))
					gameObjectClass.MinimapTexture = picture;
				GameObjectClasses[classfile] = gameObjectClass;
			}
		}

		/// <summary>
		/// Registers Content\Characters\&lt;classname&gt;.xml under its key ("Players\Gunhead"),
		/// the same way.
		/// </summary>
		public void LoadCharacterFile(string classname)
		{
			lock (CharacterClasses)
			{
				if (CharacterClasses.ContainsKey(classname) || !File.Exists(ClassPath("Characters", classname)))
					return;

				CharacterClass characterClass = Util.DeserializeObject<CharacterClass>(ClassPath("Characters", classname));
				characterClass.Classfile = classname;
				CharacterClasses[classname] = characterClass;
			}
		}

		private static string ClassPath(string folder, string key)
		{
			return Path.Combine("Content", folder, key.Replace('\\', Path.DirectorySeparatorChar) + ".xml");
		}

		/// <summary>
		/// Trims a text and turns each run of whitespace (line breaks, tabs) into a single space.
		/// </summary>
		public static string CleanString(string text)
		{
			if (text == null)
				return null;

			var builder = new StringBuilder(text.Length);
			bool space = false;
			foreach (char c in text.Trim())
			{
				if (char.IsWhiteSpace(c))
				{
					space = true;
					continue;
				}
				if (space)
				{
					builder.Append(' ');
					space = false;
				}
				builder.Append(c);
			}
			return builder.ToString();
		}
	}
}
