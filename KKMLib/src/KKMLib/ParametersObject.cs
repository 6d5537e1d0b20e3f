/*
 * Mutable settings read through AppSettings.GlobalParameters. In the code shown, AgentId becomes
 * the log uuid, IsService steers how logs are sent, PrintLogo turns on pictures and barcodes on
 * blanks, and InpassTerminalId is set by AppSettings.SetInpassTerminalId.
 */
namespace KKMLib
{
	// используется через GlobalParameters.
	public class ParametersObject
	{
		public string AgentId { get; set; }
		public string ReportPassword { get; set; }
		public bool UpgradeRequired { get; set; }
		public int BaudRate { get; set; }
		public int ManualTaxTypeNumber { get; set; }
		public bool CashDrawerControl { get; set; }
		public int PaymentDeviceType { get; set; }
		public bool HttpExternal { get; set; }
		public bool IsQueue { get; set; }
		public bool IsHttp { get; set; }
		public bool IsService { get; set; }
		public int VersionManualUpdate { get; set; }
		public bool KkmDisabled { get; set; }
		// EKKMConnectionType
		public int KkmConnectionType { get; set; }
		public string KkmIpPort { get; set; }
		public string InpassTerminalId { get; set; }

		public string PrinterName { get; set; }
		public int KkmDriver { get; set; }
		public int ComPortNumber { get; set; }
		public string ComPortCashDrawer { get; set; }
		public bool PrintLogo { get; set; }
		public bool IsEGAIS { get; set; }
		public string UtmUrl { get; set; }
		public string DefaultPrinterLabelName { get; set; }
		public string MarkPort { get; set; }
		public string MarkLocalPort { get; set; }

		public string PmsrId { get; set; }
	}
}
