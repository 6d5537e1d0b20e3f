/*
 * Two print messages: a text check with an optional QR string, and a service check task carrying
 * the order code, user, time, table, products and label XML.
 */
namespace KKMCommon.Messages
{
    public class PrintTextCheckMessage
    {
        public string Text { get; set; }
        public string Qr { get; set; }
    }
    public class ServiceCheckPrintTask
    {
        public string OrderCode { get; set; }
        public string User { get; set; }
        /// <summary>
        /// The time is kept as a string, not as a DateTime.
        /// </summary>
        public string Time { get; set; }
        public string Table { get; set; }
        public OrderItem[] Products { get; set; }
        public string LabelXml { get; set; }
    }
}
