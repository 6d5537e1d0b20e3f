/*
 * Prints a free-form informational check. Each InfoCheckItem becomes one row of title, value and
 * header flag under the "Rows" key, and the rows are merged with the info-check template. The job
 * is queued for the configured printer, so printing runs later, and a printing failure is only
 * logged and never reaches the caller.
 */
using System.Collections.Generic;
using System.Linq;
using KKMCommon.Messages;
using KKMCommon.Models;
using KKMLib.Logic;
using NLog;

namespace KKMLib.Printer
{
    public class InfoCheckPrinter
    {
        private readonly BlankPrinter _BlankPrinter;

        public InfoCheckPrinter(BlankPrinter printer)
        {
            _BlankPrinter = printer;
        }

        /// <summary>
        /// Печать произвольного чека
        /// </summary>
        /// <param name="infoCheck"></param>
        public void Print(InfoCheckItem[] infoCheck)
        {
            // Rows are built here with ToList before the job is queued, so the queued job works on
            // finished dictionaries. An empty array gives an empty row list, and a null array
            // throws here.
            var templateValues = new TemplateValues
            {
                SingleValues = new Dictionary<string, string> { },
                RowsValues = new Dictionary<string, List<Dictionary<string, string>>>
                {
                    { "Rows", infoCheck.Select(RowTemplateValues).ToList() }
                },
            };
            var templateString = TemplateHelper.GetInfoCheck();
            var template = BlankConfig.GetFromString(templateString);
            TaskQueue.AddTask(AppSettings.GlobalParameters.PrinterName, () =>
            {
                try
                {
                    _BlankPrinter.Print(
                        templateValues,
                        template,
                        AppSettings.GlobalParameters.PrinterName,
                        "z-report");
                }
                catch (System.Exception error)
                {
                    LoggerModel.Create(LogLevel.Error, $"Инфо чек - ошибка печати на принтере: {error}");
                }
                // The queued delegate returns true whether printing succeeded or failed.
                return true;

            });
        }

        /// <summary>
        /// Header is "1" for header rows and null, not "0", for all other rows.
        /// </summary>
        private Dictionary<string, string> RowTemplateValues(InfoCheckItem row)
        {
            return new Dictionary<string, string>
            {
                { "Title",  row.Title },
                { "Value",  row.Value },
                { "Header", row.Header ? "1" : null },
            };
        }
    }
}
