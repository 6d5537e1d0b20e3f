/*
 * Holds a printer name and string key-value template data.
 */
using System.Collections.Generic;

namespace KKMLib.Printer
{
	public class CancelOrderData
	{
		public string PrinterName;

		public Dictionary<string, string> TemplateData;
	}
}
