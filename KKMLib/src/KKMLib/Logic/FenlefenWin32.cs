/*
 * Logs the XML at debug level, encodes it as UTF-8 and passes the bytes to
 * FenlefenWin32Interop.PrintFromXML, returning true unless that call throws.
 */
using NLog;
using KKMCommon.Models;


namespace KKMLib.Logic
{
    public static class FenlefenWin32
    {
        public static bool PrintFromXml(string xml)
        {
            LoggerModel.Create(LogLevel.Debug, "FenlefenWin32Lib - печать через библиотеку: " + xml, "");

            byte[] data = System.Text.Encoding.UTF8.GetBytes(xml);

            FenlefenWin32Interop.PrintFromXML(data);

            return true;
        }
    }
}
