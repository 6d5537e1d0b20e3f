using System.Xml.Serialization;

namespace KKMLib
{
	/// <summary>
	/// Pairs an XmlTemplate with a content string.
	/// </summary>
	public class XmlBlankCheckType
	{
		public XmlTemplate Template { get; set; }

		public string Content { get; set; }
	}
}
