/*
 * Carries one print job's data: single values, named lists of row values for looped rows, and the
 * target template, printer and barcode.
 */
using System;
using System.Collections.Generic;

namespace KKMLib.Printer
{
    public class TemplateValues
    {
        public Dictionary<string, List<Dictionary<string, string>>> RowsValues;
        public Dictionary<string, string> SingleValues { get; set; }
        public string TemplateName;
        public string PrinterName;
        public string Barcode;
        /// <summary>
        /// Throws KeyNotFoundException when SingleValues has no ORDER_ID.
        /// </summary>
        public string OrderId => SingleValues["ORDER_ID"];

        public readonly DateTime Created = DateTime.Now;
    }
}
