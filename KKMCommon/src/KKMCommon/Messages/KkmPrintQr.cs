/*
 * QR content for a printed check, held as a text string and a data string.
 */
namespace KKMCommon.Messages
{
    public class KkmPrintQr
    {
        public string Text { get; set; }
        public string Data { get; set; }
    }
}
