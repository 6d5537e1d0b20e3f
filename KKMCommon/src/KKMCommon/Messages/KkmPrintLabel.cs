/*
 * Wraps a single Xml string property for a label print message.
 */
namespace KKMCommon.Messages
{
    public class KkmPrintLabel
    {
        public string Xml { get; set; }
    }
}
