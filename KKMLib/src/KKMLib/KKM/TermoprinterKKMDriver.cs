/*
 * An IKKMDriver with no device behind it. Connection always succeeds, no check is ever reported
 * open, and every print, fiscal or cash operation does nothing. Queries return empty strings, zero
 * or -1, so text sent through KKMTextPrinter produces no output here.
 */
using System;

using KKMCommon.Messages;

namespace KKMLib.KKM
{
    internal class TermoprinterKKMDriver : IKKMDriver
    {
        public TermoprinterKKMDriver()
        {
        }

        public bool TryConnect()
        {
            return true;
        }

        public bool IsConnected()
        {
            return true;
        }

        public void Close()
        {
        }

        public bool IsCheckOpen()
        {
            return false;
        }

        public void CancelCheck()
        {
        }

        public string GetLastDocument()
        {
            return "";
        }

        public void OpenCheck(CheckType checkType, KkmPrint kkmPrint, bool IsElectronicCheck, KkmInfo kkmInfo)
        {
        }

        public void CloseCheck(bool isOnline)
        {
        }

        public void SetCachierName(string cashierName)
        {
        }

        public decimal ValidateCheckSum(decimal amountCalc)
        {
            return amountCalc;
        }

        public void PrintQrCode(string data)
        {
        }

        public void LoadClicheImage(string clicheFullPath)
        {
        }

        public void AdditionalTags(KkmPrint kkmPrint)
        {
        }

        public void ClearMarkingCodesForTablesFN()
        {

        }

        /// <summary>
        /// Positions are accepted and discarded, so a sale can go through the same calls as on a
        /// fiscal device without anything being recorded.
        /// </summary>
        public void RegiesterCheckItem(KkmInfo kkmInfo, OrderItem item, decimal price, decimal count, bool isFullPrepayment = false, byte[] industryInfo = null)
        {
        }

        public byte[] PermissiveMode(OrderItem item)
        {
            return null;
        }

        public void WriteCheckTotals(decimal cash, decimal cashless, decimal prepaymentAmount)
        {
        }

        public void SetRoundSum(decimal totalAmount)
        {
        }

        public void WriteMarkingCode(OrderItem item, KkmInfo kkmInfo)
        {
        }

        public void CutCheck()
        {
        }

        public int GetSessionNumber()
        {
            return 0;
        }

        public void PrintReport(bool closeShift, bool isElectronically)
        {
        }

        public bool RepeatCheckByNumber(int fd)
        {
            throw new NotImplementedException();
        }

        public CheckFiscalData CollectFiscalData()
        {
            // Fiscal data comes back with -1 for the numbers, empty strings for the identifiers
            // and the current local time, so callers receive an object rather than null.
            return new CheckFiscalData()
            {
                RnKkm = "",
                FN = "",
                FD = -1,
                FP = "",
                ZN = "",
                CheckNo = -1,
                SessionNo = -1,
                Amount = -1,
                DateTime = DateTime.Now
            };
        }

        public void OpenDrawer()
        {
        }

        public void OpenNonFiscal()
        {
        }

        public void CloseNonFiscal()
        {
        }

        /// <summary>
        /// KKMTextPrinter treats 0 as "not yet read" and never caches it, so each layout call asks
        /// this method again.
        /// </summary>
        public int GetCharLineLength()
        {
            return 0;
        }

        public void PrintString(string caption, KKmPrintStringAlign align, bool bold, bool isLarge = false)
        {
        }

        public void StartPrintCheckCorrection(KkmPrint kkmPrint)
        {
        }

        public void EndCheckCorrection(decimal amount, bool isCash)
        {
        }

        public void cashOutcome(decimal paymentAmount)
        {


        }

        public void cashIncome(decimal paymentAmount)
        {
        }

        public KkmInfo DeviceInfo()
        {
            // Firmware and configuration versions are empty and FfdVersion is 0; the other fields
            // keep their defaults.
            return new KkmInfo
            {
                FirmwareVersion = "",
                ConfigurationVersion = "",
                FfdVersion = 0,
                AtolVersion = ""
            };
        }
    }
}
