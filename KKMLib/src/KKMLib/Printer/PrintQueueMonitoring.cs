/*
 * Tracks print jobs on printer queues from one shared instance whose timer fires every 5 seconds.
 * Each tick copies the tracked list under a lock and checks each job against the printer's current
 * jobs from PrintQueueManager, matched by the file's folder name. A job gone from the queue counts
 * as printed. One in error is cancelled, and one older than 10 minutes is cancelled and committed.
 * These outcomes and any exception remove the job from the list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Timers;
using KKMCommon.Models;
using NLog;
using Timer = System.Timers.Timer;

namespace KKMLib.Printer
{
    /// <summary>
    /// Мониторинг задач печати в очередях принтеров
    /// </summary>
    public class PrintQueueMonitoring
    {
        #region Static members

        private static PrintQueueMonitoring _Instance;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static PrintQueueMonitoring Instance
        {
            get { return _Instance ?? (_Instance = new PrintQueueMonitoring()); }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Read and changed only under a lock on the list itself, since timer ticks run on
        /// thread-pool threads.
        /// </summary>
        private LinkedList<MonitoringJob> _Jobs;

        #endregion

        #region Constructors

        private PrintQueueMonitoring()
        {
            _Jobs = new LinkedList<MonitoringJob>();

            var timer = new Timer { Interval = 5000, Enabled = true };
            timer.Elapsed += CheckTasks;
            timer.Start();
        }

        #endregion

        #region Public members

        public void AddTask(string fileName, string printerName)
        {
        }
        
        #endregion

        #region Private members

        public static string GetPrinterJobName(string path)
        {
            // For C:\spool\Receipt42\doc.pdf this yields Receipt42; for a root path
            // GetDirectoryName returns null and the result is blank.
            return Path.GetFileName(Path.GetDirectoryName(path)) ?? "blank";
        }

        /// <summary>
        /// Проверяет наличие задачи в списке задач на печать.
        /// В течении 10 секунд
        /// </summary>
        private void CheckJobInQueue(string fileName, string printerName)
        {   
            // Polls up to 10 times one second apart, returning on the first match, logging the job
            // names seen otherwise, and finally throwing.
            for (int i = 0; i < 10; i++)
            {
                var jobs = PrintQueueManager.Instance.GetJobsForPrinter(printerName);
                if (jobs.Any(o => o.Name == GetPrinterJobName(fileName)))
                    return;

                foreach (var job in jobs)
                {
                    LoggerModel.Create(LogLevel.Debug, "Задача " + job.Name + " для принтера " + printerName);
                }

                Thread.Sleep(1000);
            }

            throw new Exception(string.Format("Document {0} is not in printer {1}'s queue", fileName, printerName));
        }

        private void CheckTasks(object sender, ElapsedEventArgs e)
        {
            MonitoringJob[] jobs;
            lock (_Jobs)
            {
                // The copy lets DeleteJob remove entries from the list while this loop runs.
                jobs = _Jobs.ToArray();
            }

            foreach (var job in jobs)
                CheckJobStatus(job);
        }

        private void CheckJobStatus(MonitoringJob job)
        {
            try
            {
                var removedJobInfo = PrintQueueManager.Instance.GetJobsForPrinter(job.PrinterName).FirstOrDefault(o => o.Name == job.DocumentName);

                // No queue entry with that folder name means the job has left the queue and is
                // treated as printed.
                if (removedJobInfo == null)
                {
                    LoggerModel.Create(LogLevel.Debug, string.Format("Документ {0} напечатан на принтере {1}, статус: {2}", job.FileName, job.PrinterName, job.StartPrintTime));
                    DeleteJob(job);
                }
                else
                {
                    if (removedJobInfo.IsInError)
                    {
                        removedJobInfo.Cancel();

                        DeleteJob(job, new Exception("Error job on printer " + job.PrinterName));
                    }
                    else if (job.Age > TimeSpan.FromMinutes(10))
                    {
                        // Age is measured from StartPrintTime with DateTime.Now.
                        removedJobInfo.Cancel();
                        removedJobInfo.Commit();

                        DeleteJob(job, new Exception("Job timeout on printer " + job.PrinterName));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as an unknown printer, stops monitoring that job instead of
                // retrying on the next tick.
                DeleteJob(job, ex);
            }
        }

        /// <summary>
        /// Removing a job that is no longer in the list does nothing; only a non-null ex is logged
        /// as an error.
        /// </summary>
        private void DeleteJob(MonitoringJob job, Exception ex = null)
        {
            if (ex != null)
                LoggerModel.Create(LogLevel.Error, $"Мониторинг печати - задача {job.FileName} на принтере {job.PrinterName} снята с ошибкой: {ex.Message}");
            lock (_Jobs)
            {
                _Jobs.Remove(job);
            }
        }

        #endregion

        #region Classes

        private class MonitoringJob
        {
            public string FileName { get; set; }
            public string PrinterName { get; set; }
            public DateTime StartPrintTime { get; set; }
            public string DocumentName { get { return GetPrinterJobName(FileName); } }
            public TimeSpan Age { get { return DateTime.Now - StartPrintTime; } }
        }

        #endregion
    }
}
