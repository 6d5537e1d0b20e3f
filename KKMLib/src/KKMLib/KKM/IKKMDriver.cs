/*
 * Defines the operations every fiscal register driver must provide. These cover connecting and
 * closing, opening, filling, totalling and closing receipts, marking codes, reports, non-fiscal
 * text printing, correction receipts, and cash deposits and withdrawals.
 */
using KKMCommon.Messages;

namespace KKMLib.KKM;
/// <summary>
/// Драйвер ККМ
/// </summary>
public interface IKKMDriver
{
	bool TryConnect();
	bool IsConnected();
	void Close();
	bool IsCheckOpen();
	void CancelCheck();
	void OpenCheck(CheckType checkType, KkmPrint kkmPrint, bool IsElectronicCheck, KkmInfo kkmInfo);
	string GetLastDocument();
	void CloseCheck(bool isOnline);
	void SetCachierName(string cashierName);
	decimal ValidateCheckSum(decimal amountCalc);
	void PrintQrCode(string data);
	void LoadClicheImage(string clicheFullPath);
	void AdditionalTags(KkmPrint kkmPrint);
	void ClearMarkingCodesForTablesFN();
	void RegiesterCheckItem(KkmInfo kkmInfo, OrderItem item, decimal price, decimal count, bool isFullPrepayment, byte[] industryInfo);
	void WriteCheckTotals(decimal cash, decimal cashless, decimal prepaymentAmount);
	void SetRoundSum(decimal totalAmount);
	void WriteMarkingCode(OrderItem item, KkmInfo kkmInfo);
	/// <summary>
	/// PermissiveMode returns a byte array, the same type as the industryInfo parameter of
	/// RegiesterCheckItem, so its result can be passed straight to that call.
	/// </summary>
	byte[] PermissiveMode(OrderItem item);
	void CutCheck();
	int GetSessionNumber();
	void PrintReport(bool closeShift, bool isElectronically);
	bool RepeatCheckByNumber(int fd);
	CheckFiscalData CollectFiscalData();
	void OpenDrawer();
	void OpenNonFiscal();
	void CloseNonFiscal();
	int GetCharLineLength();
	/// <summary>
	/// isLarge defaults to false, so callers may pass only the caption, alignment and bold flag.
	/// </summary>
	void PrintString(string caption, KKmPrintStringAlign align, bool bold, bool isLarge = false);
	void StartPrintCheckCorrection(KkmPrint kkmPrint);
	void EndCheckCorrection(decimal amount, bool isCash);
	KkmInfo DeviceInfo();
	void cashOutcome(decimal paymentAmount);
	void cashIncome(decimal paymentAmount);
}
