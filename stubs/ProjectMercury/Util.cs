// Replacement for the Mercury particle library (namespace ProjectMercury): own minimal code written from the game's calls.
// Helpers the game uses everywhere: cached XmlSerializers, XML file reading, vector rotation, transforms, directories.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace ProjectMercury
{
	public static class Util
	{
		private static readonly ConcurrentDictionary<Type, XmlSerializer> serializers = new ConcurrentDictionary<Type, XmlSerializer>();

		/// <summary>
		/// One serializer per type, made on first use (making one is slow).
		/// </summary>
		public static XmlSerializer GetXmlSerializer<T>()
		{
			return serializers.GetOrAdd(typeof(T), t => new XmlSerializer(t));
		}

		/// <summary>
		/// Reads an XML file (path relative to the working directory, either slash) into a T,
		/// with the given serializer or the cached one.
		/// </summary>
		public static T DeserializeObject<T>(string path, XmlSerializer serializer = null)
		{
			using (FileStream file = File.OpenRead(LocalPath(path)))
				return (T)(serializer ?? GetXmlSerializer<T>()).Deserialize(file);
		}

		public static DirectoryInfo GetDirectoryInfo(string path)
		{
			return new DirectoryInfo(LocalPath(path));
		}

		/// <summary>
		/// The vector turned by angle radians (counter-clockwise with y up).
		/// </summary>
		public static Vector2 RotateZ(Vector2 vector, float angle)
		{
			float cos = (float)Math.Cos(angle);
			float sin = (float)Math.Sin(angle);
			return new Vector2(vector.X * cos - vector.Y * sin, vector.X * sin + vector.Y * cos);
		}

		/// <summary>
		/// Rotation about Z by rotation radians, then translation to position.
		/// </summary>
		public static void CreateTransformationMatrix(ref Vector2 position, float rotation, out Matrix transform)
		{
			transform = Matrix.CreateRotationZ(rotation) * Matrix.CreateTranslation(position.X, position.Y, 0f);
		}

		private static string LocalPath(string path)
		{
			return path.Replace('\\', Path.DirectorySeparatorChar);
		}
	}
}
