/*
 * Request to print a service check on a named printer with its item lines.
 */
namespace KKMCommon.Messages
{
    public class PrintServiceCheckRequest
    {
        public string PrinterName { get; set; }
        public ServiceCheckItem[] Items { get; set; }
    }
}
