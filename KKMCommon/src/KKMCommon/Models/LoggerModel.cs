/*
 * Static helper that writes text at a given level through one NLog logger created for this class.
 */
using NLog;

namespace KKMCommon.Models
{
    public class LoggerModel
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public static void Create(LogLevel a_level, string a_text, string a_additional = "")
        {
            // The event carries an empty logger name, with the text as its message.
            LogEventInfo log = new LogEventInfo(a_level, "", a_text);
            Logger.Log(log);
        }
    }
}
