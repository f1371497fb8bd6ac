using System;
using System.Collections.Generic;
using System.Text;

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
		/// Loads an object class file unless it is already registered.
		/// </summary>
		public void TryLoadGameObjectClassFile(string classfile)
		{
			if (classfile == null || GameObjectClasses.ContainsKey(classfile))
				return;

			throw new NotImplementedException();
		}

		public void LoadCharacterFile(string classname)
		{
			throw new NotImplementedException();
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
