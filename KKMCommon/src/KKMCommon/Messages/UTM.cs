/*
 * Data shapes for UTM exchange: a packet that pairs Meta with UtmData, and XML-bound classes for a
 * list of document URLs and a certificate. Meta.make stamps each packet with a new GUID id, the
 * fixed publisher "KKM" and the current Unix time in whole seconds. The XML classes rely on
 * XmlSerializer attributes, so their element and attribute names must match the incoming XML
 * exactly.
 */
using System;
using System.Xml.Serialization;

namespace KKMCommon.Messages
{
    public class UtmData
    {
        public int document_id { get; set; }
        public string fsrar_id { get; set; }
        public string request_id { get; set; }
        public string path { get; set; }
        public string document { get; set; }
        public bool is_check { get; set; }
        public string check { get; set; }
    }

    public class Meta
    {
        public string track_id { get; set; }
        public string id { get; set; }
        public long publish_time { get; set; }
        public int publish_microseconds { get; set; }
        public string publisher { get; set; }

        /// <summary>
        /// track_id stays null when no trackId is passed; publish_microseconds is never set here
        /// and stays 0.
        /// </summary>
        public static Meta make(string trackId = null)
        {
            // Seconds since the Unix epoch in UTC; the cast drops the fraction, so 12.9 s becomes
            // 12.
            long publish_time = (long)(System.DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
            return new Meta
            {
                track_id = trackId,
                id = System.Guid.NewGuid().ToString(),
                publisher = "KKM",
                publish_time = publish_time
            };
        }

    }

    public class UtmPacket
    {
        public Meta meta;
        public UtmData data;
    }

    [XmlRoot(ElementName = "A")]
    public class UtmDocumentsList
    {
        /// <summary>
        /// Each repeated url element becomes one array entry, with no wrapper element around them.
        /// </summary>
        [XmlElement("url")]
        public UtmDocumentUrl[] list;
    }
    public class UtmDocumentUrl
    {
        /// <summary>
        /// The element's inner text fills url, and its replyId attribute fills replyId.
        /// </summary>
        [XmlText]
        public string url { get; set; }
        [XmlAttribute("replyId")]
        public string replyId { get; set; }
    }

    [XmlRoot(ElementName = "CERTIFICATE")]
    public class UtmDiagnosis
    {
        /// <summary>
        /// Reads the CN child of the CERTIFICATE root into fsrarId.
        /// </summary>
        [XmlElement("CN")]
        public string fsrarId { get; set; }
    }
}
