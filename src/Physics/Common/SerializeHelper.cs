/*
 * Converts objects to and from XML text using the serializer returned by
 * ProjectMercury.Util.GetXmlSerializer, and copies an object by writing it to XML and reading it
 * back.
 */
using System.Text;
using ProjectMercury;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

namespace Medusa.Physics.Common
{
	public static class SerializeHelper
	{
		/// <summary>
		/// Null or empty input returns default(T), which is null for reference types, without
		/// calling the serializer.
		/// </summary>
		public static T DeserializeXML<T>(string xmlData)
			where T : new()
		{
			if (string.IsNullOrEmpty(xmlData))
				return default(T);

			TextReader tr = new StringReader(xmlData);
			T DocItms = new T();

			XmlSerializer xmlizer =ProjectMercury.Util.GetXmlSerializer<T>();
			DocItms = (T)xmlizer.Deserialize(tr);

			if(DocItms != null)
				return (T)DocItms;
			else
				return default(T);
		}

		public static string SeralizeObjectToXML<T>(T xmlObject)
		{
			StringBuilder sbuilder = new StringBuilder();

			XmlSerializer xlmser = ProjectMercury.Util.GetXmlSerializer<T>();

			XmlWriterSettings settings = new XmlWriterSettings();

			XmlWriter xwriter = XmlWriter.Create(sbuilder, settings);
			xlmser.Serialize(xwriter, xmlObject);

			return sbuilder.ToString();
		}

		/// <summary>
		/// The copy holds only what the XmlSerializer writes, so unserialized members take their
		/// freshly constructed values.
		/// </summary>
		public static T CloneObject<T>(T objClone)
			where T : new()
		{
			string buff = SeralizeObjectToXML<T>(objClone);
			return DeserializeXML<T>(buff);

		}
	}



}
