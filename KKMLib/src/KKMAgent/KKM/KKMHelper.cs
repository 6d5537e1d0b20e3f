/*
 * Inserts the 0x1D separator character into a code string at fixed positions chosen only by its
 * length. Codes that already hold a 0x1D are returned unchanged. Lengths 30, 31 and 37 get one
 * separator; lengths 40, 41, 76 and 83 get two. Any other length is logged as a warning and
 * returned as given.
 */
using NLog;
using System;

namespace KKMAgent.KKM
{
    class KKMHelper
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        public static String MarkCode(String a_code)
        {
            String text = a_code;

            // A code that already has a separator is taken as already split, so none is added.
            if (text.IndexOf((char)0x1d) < 0)
            {
                if (text.Length == 30) {

                    // Example: a 30-character code becomes 24 characters, 0x1D, then the last 6,
                    // for 31 in all.
                    text = text.Substring(0, 24) + (char)0x1D + text.Substring(24);
                }
                else if (text.Length == 31) {

                    text = text.Substring(0, 25) + (char)0x1D + text.Substring(25);
                }
                else if (text.Length == 37) {

                    text = text.Substring(0, 31) + (char)0x1D + text.Substring(31);
                }
                else if (text.Length == 40) {

                    // Example: a 40-character code is split as 24 + 6 + 10 characters with a
                    // separator between each part, giving 42.
                    text = text.Substring(0, 24) + (char)0x1D + text.Substring(24, 6) + (char)0x1D + text.Substring(30);
                }
                else if (text.Length == 41) {

                    text = text.Substring(0, 25) + (char)0x1D + text.Substring(25, 6) + (char)0x1D + text.Substring(31);
                }
                else if (text.Length == 76) {

                    // Splits the same way as the 40-character case, so the last part runs from
                    // index 30 to the end, 46 characters, with no third separator.
                    text = text.Substring(0, 24) + (char)0x1D + text.Substring(24, 6) + (char)0x1D + text.Substring(30);
                }
                else if (text.Length == 83) {

                    text = text.Substring(0, 31) + (char)0x1D + text.Substring(31, 6) + (char)0x1D + text.Substring(37);
                }
                else {

                    KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Warn, "Ошибка маркировки кода (нет способа для обработки кода): " + text, "");
                }
            }

            return text;
        }
    }
}
