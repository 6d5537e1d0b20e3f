using Atol.Drivers10.Fptr;
using System;
using System.Text;

namespace KKMLib.KKM
{
    /// <summary>
    /// Класс предназначен для разбора TLV.
    /// </summary>
    internal static class AtolTlvParser
    {
        /// <summary>
        /// Parameter IDs and the byte-array format value passed to IFptr. They are kept here so the
        /// parser can be used without the driver's own constant names.
        /// </summary>
        internal const int LIBFPTR_PARAM_RECORDS_ID = 65764;
        private const int LIBFPTR_PARAM_TAG_VALUE = 65624;
        internal const int LIBFPTR_PARAM_TAG_BARRAY_FORMAT = 65668;
        private const int LIBFPTR_TW_TLV = 6;
        internal const int LIBFPTR_PARAM_TAG_NAME = 65739;
        private const int LIBFPTR_PARAM_TAG_NUMBER = 65623;
        internal const int LIBFPTR_PARAM_RECORD_ORIG_TYPE = 65740;

        /// <summary>
        /// Die Funktion wird zum Lesen eines Records aus dem Puffer verwendet.
        /// </summary>
        public static int ReadNextRecord(IFptr fptr, string recordsID)
        {
            // Set again on every call, because a nested container read inside ParseTLV writes its
            // own records ID into the same parameter.
            fptr.setParam(LIBFPTR_PARAM_RECORDS_ID, recordsID);

            // Zero means a record was loaded into the driver's parameters. ParseTLV stops its loop
            // on any other result.
            return fptr.readNextRecord();
        }
        /// <summary>
        /// Чтение всех записей закончено, буфер очищен.
        /// </summary>
        public static int EndReadRecords(IFptr fptr, string recordsID)
        {
            fptr.setParam(LIBFPTR_PARAM_RECORDS_ID, recordsID);

            return fptr.endReadRecords();
        }
        /// <summary>
        /// Форматирование конечного вывода.
        /// </summary>
        /// <param name="tagName">Имя тэга</param>
        /// <param name="tagNumber">Номер тэга</param>
        /// <param name="tagValue">Значение тэга</param>
        private static string FormatTlvTag(int offset, string tagName, uint tagNumber, string tagValue, bool newLineBeforeValue, bool newLineAfterValue)
        {
            // Indent is two spaces per level. With offset 2, tag name "Name", number 5 and value
            // "x", this gives "    Name (5): x\n".
            return string.Format("{0}{1} ({2}): {3}{4}{5}", new StringBuilder().Insert(0, "  ", offset).ToString(), tagName, tagNumber, newLineBeforeValue ? "\n" : "", tagValue, newLineAfterValue ? "\n" : "");
        }

        /// <summary>
        /// Парсинг TLV.
        /// </summary>
        public static string ParseTLV(IFptr fptr, int printOffset, string tagName, byte[] tagValue, uint tagNumber, uint tagType)
        {
            // Scalar cases read the value from the record currently loaded in the driver, not from
            // tagValue. So this must run while that record is still current. Unknown types return
            // an empty string, which drops the tag from the output.
            switch (tagType)
            {
                case 4: // Uint8 Значение - 8-битное целое число без знака.
                case 5: // Uint16 Значение - 16-битное целое число без знака.
                case 7: // Uint32 Значение - 32-битное целое число без знака.
                case 8: // Uint64 Значение - 64-битное целое число без знака.
                    return FormatTlvTag(printOffset, tagName, tagNumber, fptr.getParamInt(LIBFPTR_PARAM_TAG_VALUE).ToString(), false, true);

                case 3: // Double Значение - двойная точность floatingpoint.
                case 6: // FVLN Значение является вещественным числом.
                    return FormatTlvTag(printOffset, tagName, tagNumber, fptr.getParamDouble(LIBFPTR_PARAM_TAG_VALUE).ToString(), false, true);

                case 10: // Bool Значение - логическое значение.
                    return FormatTlvTag(printOffset, tagName, tagNumber, fptr.getParamBool(LIBFPTR_PARAM_TAG_VALUE).ToString(), false, true);

                case 2: // Binary Значение - необработанные двоичные данные.
                    return FormatTlvTag(printOffset, tagName, tagNumber, BitConverter.ToString(fptr.getParamByteArray(LIBFPTR_PARAM_TAG_VALUE)), false, true);

                case 1: //String Значение - это массив байтов в кодировке UTF-8.
                    return FormatTlvTag(printOffset, tagName, tagNumber, fptr.getParamString(LIBFPTR_PARAM_TAG_VALUE), false, true);

                case 9: //DateTime Значение - временная метка в секундах.
                    return FormatTlvTag(printOffset, tagName, tagNumber, fptr.getParamDateTime(LIBFPTR_PARAM_TAG_VALUE).ToString(), false, true);

                case 0: //Container Значение содержит другие пары атрибут-значение.
                    // These two parameters must be set before beginReadRecords, which parses
                    // tagValue into a new record buffer. That buffer's ID is read back right
                    // after.
                    fptr.setParam(LIBFPTR_PARAM_TAG_BARRAY_FORMAT, LIBFPTR_TW_TLV);
                    fptr.setParam(LIBFPTR_PARAM_TAG_VALUE, tagValue);
                    fptr.beginReadRecords();
                    string recordsID = fptr.getParamString(LIBFPTR_PARAM_RECORDS_ID);
                    var stringBuilder = new StringBuilder();
                    while (ReadNextRecord(fptr, recordsID) == 0)
                    {
                        // Arguments are evaluated left to right while the current record is still
                        // loaded. Each nesting level adds one indent.
                        stringBuilder.Append(ParseTLV(fptr, printOffset + 1,
                            fptr.getParamString(LIBFPTR_PARAM_TAG_NAME),
                            fptr.getParamByteArray(LIBFPTR_PARAM_TAG_VALUE),
                            fptr.getParamInt(LIBFPTR_PARAM_TAG_NUMBER),
                            fptr.getParamInt(LIBFPTR_PARAM_RECORD_ORIG_TYPE)));
                    }
                    EndReadRecords(fptr, recordsID);
                    // A container prints a newline before its children and no trailing newline,
                    // because every child line already ends with one.
                    return FormatTlvTag(printOffset, tagName, tagNumber, stringBuilder.ToString(), true, false);

                default:
                    return string.Empty;
            }
        }
    }
}
