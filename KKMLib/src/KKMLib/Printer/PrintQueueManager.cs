/*
 * Resolves a printer name to a PrintQueue and lists its print jobs, through one lazily created
 * shared instance. GetJobsForPrinter calls GetQueue, which first checks a cache. On a miss it
 * opens the queue on a remote print server for names like \\server\printer, or on the local print
 * server otherwise, and caches it under the name as given.
 */
using System;
using System.Collections.Generic;
using System.Printing;

namespace KKMLib.Printer
{
    /// <summary>
    /// Провайдер для получения экземпляра PrintQueue по имени принтера
    /// </summary>
    public sealed class PrintQueueManager
    {
        #region Static members

        private static PrintQueueManager _Instance;

        public static PrintQueueManager Instance
        {
            // Created on first read; later reads return the same instance and so share one cache.
            get { return _Instance ?? (_Instance = new PrintQueueManager()); }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Keyed by the exact string passed in, so differently written names for one printer get
        /// separate entries; entries are never removed.
        /// </summary>
        private readonly Dictionary<string, PrintQueue> _QueuesCache;

        #endregion

        #region Constructors

        private PrintQueueManager()
        {
            _QueuesCache = new Dictionary<string, PrintQueue>();
        }

        #endregion

        #region Public members

        /// <summary>
        /// Получить все задачи для принтера
        /// </summary>
        /// <param name="printerName">Наименование принтера</param>
        /// <returns>Список</returns>
        public PrintJobInfoCollection GetJobsForPrinter(string printerName)
        {
            return GetQueue(printerName).GetPrintJobInfoCollection();
        }

        #endregion
        #region Private members

        private PrintQueue GetQueue(string printerPath)
        {
            if (_QueuesCache.ContainsKey(printerPath))
                return _QueuesCache[printerPath];
            
            PrintServer printServer;
            string path;

            if (printerPath.StartsWith(@"\\"))
            {
                // For \\srv\Laser the search from index 2 finds the backslash at 5, giving server
                // \\srv and queue Laser; with no further backslash IndexOf returns -1 and
                // Substring throws.
                int index = printerPath.IndexOf('\\', 2);
                string serverPath = printerPath.Substring(0, index);
                path = printerPath.Substring(index + 1);
                printServer = new PrintServer(serverPath);
            }
            else
            {
                printServer = new LocalPrintServer();
                path = printerPath;
            }

            PrintQueue printQueue = printServer.GetPrintQueue(path);

            if (printQueue == null)
                throw new Exception("Printer not found: " + printerPath);

            _QueuesCache[printerPath] = printQueue;
            return printQueue;
        }

        #endregion
    }
}
