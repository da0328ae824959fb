/*
 * Maps an XML element's name and file attributes onto public string fields.
 */
namespace Ixsara.Engines.WDCEmbEngine
{
	public class colorway
	{
		[System.Xml.Serialization.XmlAttribute()]
		public string name;
		/// <summary>
		/// A missing attribute leaves its field null after deserialization.
		/// </summary>
		[System.Xml.Serialization.XmlAttribute()]
		public string file;
	}
}
