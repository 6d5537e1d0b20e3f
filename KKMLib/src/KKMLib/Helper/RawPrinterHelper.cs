/*
 * Sends a raw byte buffer to a named Windows printer through the winspool spooler API, with the
 * RAW data type so the spooler passes the bytes on unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace KKMLib.Helper
{
    /// <summary>
    /// Отправка байтов напрямую на принтер Windows (winspool)
    /// </summary>
    public static class RawPrinterHelper
    {
        /// <summary>
        /// The sequential Unicode layout matches DOC_INFO_1, which StartDocPrinter expects at level
        /// 1, so the field order must stay as it is.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOCINFO
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFO pDocInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Returns true only if the printer opened, a document and a page were started, and
        /// WritePrinter accepted exactly count bytes. Each step that was started is ended in
        /// reverse order even when a later step fails, and the handle is closed whenever it was
        /// opened. pBytes must point to at least count bytes of unmanaged memory that the caller
        /// owns.
        /// </summary>
        public static bool SendBytesToPrinter(string printerName, IntPtr pBytes, int count)
        {
            if (!OpenPrinter(printerName, out var hPrinter, IntPtr.Zero))
            {
                return false;
            }
            var success = false;
            if (StartDocPrinter(hPrinter, 1, new DOCINFO { pDocName = "KKM drawer", pDataType = "RAW" }))
            {
                if (StartPagePrinter(hPrinter))
                {
                    success = WritePrinter(hPrinter, pBytes, count, out var written) && written == count;
                    EndPagePrinter(hPrinter);
                }
                EndDocPrinter(hPrinter);
            }
            ClosePrinter(hPrinter);
            return success;
        }
    }
}
