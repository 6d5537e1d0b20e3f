/*
 * Binds an XML root element A and its url and sign child elements.
 */
using System.Xml.Serialization;

namespace KKMCommon.Messages
{
    [XmlRoot(ElementName = "A")]
    public class ChequeResponse
    {
        [XmlElement("url")]
        public string url;
        [XmlElement("sign")]
        public string sign;
    }
}
