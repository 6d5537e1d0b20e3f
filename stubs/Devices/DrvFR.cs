// Stand-in for the SHTRIH-M fiscal register driver (DrvFRLib.DrvFR COM object), written from the
// calls the agent makes: no device is attached here. It keeps the state the agent reads back (mode,
// open document, shift, document and receipt numbers, serial numbers, firmware date) and writes each
// printed line and fiscal operation through KKMStubs.StubOutput. Compiled with the project's
// DrvFRLib.TBarcodeAlignment, which BarcodeAlignment uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using KKMStubs;

namespace DrvFRLib
{
    /// <summary>
    /// Simulates a SHTRIH-M fiscal register for code that sets properties and then calls a method,
    /// reading the outcome from the int it returns and from ResultCode and ResultCodeDescription,
    /// which Result records. FNOperation opens a receipt by switching ECRMode to 8 and adds each
    /// item to the pending lines and the running sum. FNCloseCheckEx accepts the receipt only when
    /// Summ1 to Summ3 cover that sum less RoundingSumm in kopecks. It then advances the document
    /// and receipt numbers, prints the lines and resets to mode 2. PrintReportWithCleaning closes
    /// the shift, and the next accepted receipt opens a new one.
    /// </summary>
    public class DrvFR
    {
        private const string Device = "SHTRIH-M";
        /// <summary>
        /// These counters are static, so every instance shares them and they start again from shift
        /// 1 in each process, whereas the real register keeps them in its fiscal storage.
        /// </summary>
        private static int _Session = 1;
        private static bool _SessionOpen = true;
        private static int _Document;
        private static int _Receipt;
        private static readonly Dictionary<int, string> _Cashiers = new Dictionary<int, string>();
        private readonly List<string> _Lines = new List<string>();
        private decimal _Sum;
        private int _TagId;

        public int ComNumber { get; set; } = 1;
        public bool Connected { get; private set; }
        public int ECRMode { get; private set; } = 2;
        public int FNCurrentDocument { get; private set; }
        public int FNSessionState { get; private set; }
        public bool ShowTagNumber { get; set; }
        public string StringForPrinting { get; set; }
        public string CustomerEmail { get; set; }
        public int CheckType { get; set; }
        public int TableNumber { get; set; }
        public int FieldNumber { get; set; }
        public int RowNumber { get; set; }
        public int ValueOfFieldInteger { get; set; }
        public string ValueOfFieldString { get; set; }
        public string TableName { get; private set; }
        public decimal TaxValue1 { get; set; }
        public decimal TaxValue2 { get; set; }
        public decimal TaxValue3 { get; set; }
        public decimal TaxValue4 { get; set; }
        public decimal TaxValue5 { get; set; }
        public decimal TaxValue6 { get; set; }
        public int TaxType { get; set; }
        public decimal Price { get; set; }
        public double Quantity { get; set; }
        public bool Summ1Enabled { get; set; }
        public bool TaxValueEnabled { get; set; }
        public int PaymentTypeSign { get; set; }
        public int Tax1 { get; set; }
        public int PaymentItemSign { get; set; }
        public int MeasureUnit { get; set; }
        public int TagNumber { get; set; }
        public int TagID { get; set; }
        public int TagType { get; set; }
        public int TagValueInt { get; set; }
        public string TagValueBin { get; set; }
        public decimal TagValueFVLN { get; set; }
        public DateTime TagValueDateTime { get; set; }
        public string TagValueStr { get; set; }
        public int ResultCode { get; private set; }
        public string ResultCodeDescription { get; private set; } = "Ошибок нет";
        public decimal Summ1 { get; set; }
        public decimal Summ2 { get; set; }
        public decimal Summ3 { get; set; }
        public decimal Summ4 { get; set; }
        public decimal Summ5 { get; set; }
        public decimal Summ6 { get; set; }
        public decimal Summ7 { get; set; }
        public decimal Summ8 { get; set; }
        public decimal Summ9 { get; set; }
        public decimal Summ10 { get; set; }
        public decimal Summ11 { get; set; }
        public decimal Summ12 { get; set; }
        public decimal Summ13 { get; set; }
        public decimal Summ14 { get; set; }
        public decimal Summ15 { get; set; }
        public decimal Summ16 { get; set; }
        public int RoundingSumm { get; set; }
        public string BarCode { get; set; }
        public int BarcodeType { get; set; }
        public int BarcodeParameter1 { get; set; }
        public int BarcodeParameter3 { get; set; }
        public int BarcodeParameter5 { get; set; }
        public TBarcodeAlignment BarcodeAlignment { get; set; }
        public int ItemStatus { get; set; }
        public int CheckItemMode { get; set; }
        public int KMServerCheckingStatus { get; set; }
        public bool MCOSUSign { get; set; }
        public string KKTRegistrationNumber { get; private set; }
        public string SerialNumber { get; private set; }
        public int DocumentNumber { get; private set; }
        public string FiscalSignAsString { get; private set; }
        public int ReceiptNumber { get; private set; }
        public int SessionNumber { get; private set; }
        public DateTime Date { get; private set; }
        public DateTime Time { get; private set; }
        public string ECRBuild => "25190";
        public DateTime ECRSoftDate => new DateTime(2025, 12, 15);

        private int Result(int code, string description = "Ошибок нет")
        {
            ResultCode = code;
            ResultCodeDescription = description;
            return code;
        }

        /// <summary>
        /// Connected is set without opening ComNumber or finding a device, so this stub succeeds
        /// even where the real driver would report that no register answers.
        /// </summary>
        public int Connect()
        {
            Connected = true;
            return Result(0);
        }

        public int GetShortECRStatus() => Connected ? Result(0) : Result(-1, "Нет связи");

        public int FNGetStatus()
        {
            FNSessionState = _SessionOpen ? 1 : 0;
            // The serial number is fixed and the date and time come from the host clock, unlike
            // the real driver, which reads them from the attached register.
            SerialNumber = "9999078902000001";
            Date = DateTime.Today;
            Time = DateTime.Now;
            return Result(0);
        }

        public int CancelCheck()
        {
            if (ECRMode == 8) StubOutput.Write(Device, "ЧЕК АННУЛИРОВАН");
            ECRMode = 2;
            _Lines.Clear();
            _Sum = 0;
            return Result(0);
        }

        public int FNCancelDocument()
        {
            FNCurrentDocument = 0;
            return Result(0);
        }

        public int FNGetDocumentAsString()
        {
            StringForPrinting = _Document == 0 ? "" : $"ФД {_Document}, смена {_Session}, ФП {Sign(_Document)}";
            return Result(0);
        }

        public int FNSendCustomerEmail()
        {
            _Lines.Add($"ПОКУПАТЕЛЬ: {CustomerEmail}");
            return Result(0);
        }

        public int WriteTable()
        {
            if (TableNumber == 2 && FieldNumber == 2) _Cashiers[RowNumber] = ValueOfFieldString;
            return Result(0);
        }

        public int GetTableStruct()
        {
            TableName = TableNumber == 2 ? "ПАРОЛИ КАССИРОВ И АДМИНИСТРАТОРОВ" : "ТАБЛИЦА " + TableNumber;
            return Result(0);
        }

        public int GetFieldStruct() => Result(0);

        public int ReadTable()
        {
            ValueOfFieldString = TableNumber == 2 && _Cashiers.TryGetValue(RowNumber, out var name) ? name : "";
            return Result(0);
        }

        public int FNOperation()
        {
            if (ECRMode != 8)
            {
                ECRMode = 8;
                FNCurrentDocument = 1;
                _Sum = 0;
                _Lines.Insert(0, (CheckType == 2 ? "ЧЕК ВОЗВРАТ ПРИХОДА" : "ЧЕК ПРИХОД") + (_Cashiers.TryGetValue(1, out var cashier) ? $", кассир: {cashier}" : ""));
            }
            var sum = Math.Round(Price * (decimal)Quantity, 2, MidpointRounding.AwayFromZero);
            _Sum += sum;
            _Lines.Add($"ПОЗИЦИЯ: {StringForPrinting} | {F(Price)} x {Quantity.ToString(CultureInfo.InvariantCulture)} = {F(sum)} | НДС {Tax1} | предмет {PaymentItemSign} | способ {PaymentTypeSign}");
            return Result(0);
        }

        public int FNCheckItemBarcode2()
        {
            var code = (BarCode ?? "").Replace(((char)0x1D).ToString(), "");
            // 15 - код проверен: формат GS1 (01 + GTIN + 21 + серийный номер)
            KMServerCheckingStatus = System.Text.RegularExpressions.Regex.IsMatch(code, "^01[0-9]{14}21[\\x21-\\x7E]+$") ? 15 : 0;
            return Result(0);
        }

        public int FNAcceptMakringCode() => Result(0);

        public int FNSendItemBarcode()
        {
            _Lines.Add($"КМ: {(BarCode ?? "").Replace((char)0x1D, ' ')}");
            return Result(0);
        }

        public int FNBeginSTLVTag()
        {
            _TagId++;
            return _TagId;
        }

        public int FNAddTag() => Result(0);
        public int FNSendSTLVTag() => Result(0);
        public int FNSendSTLVTagOperation() => Result(0);

        public int FNSendTagOperation()
        {
            _Lines.Add($"ТЕГ {TagNumber}: {(TagValueStr ?? TagValueInt.ToString())}");
            TagValueStr = null;
            return Result(0);
        }

        public int FNCloseCheckEx()
        {
            if (ECRMode != 8) return Result(0x4A, "Чек не открыт - операция невозможна");
            var paid = Summ1 + Summ2 + Summ3;
            var total = _Sum - RoundingSumm / 100m;
            if (paid < total) return Result(0x45, "Сумма всех типов оплаты меньше итога чека");
            if (!_SessionOpen)
            {
                _SessionOpen = true;
                _Session++;
                _Receipt = 0;
            }
            _Document++;
            _Receipt++;
            foreach (var line in _Lines) StubOutput.Write(Device, line);
            StubOutput.Write(Device, $"ИТОГ: {F(total)}");
            if (Summ1 > 0) StubOutput.Write(Device, $"ОПЛАТА НАЛИЧНЫМИ: {F(Summ1)}");
            if (Summ2 > 0) StubOutput.Write(Device, $"ОПЛАТА ЭЛЕКТРОННЫМИ: {F(Summ2)}");
            if (Summ3 > 0) StubOutput.Write(Device, $"ОПЛАТА ПРЕДОПЛАТА: {F(Summ3)}");
            StubOutput.Write(Device, $"ФД: {_Document} ФП: {Sign(_Document)} СМЕНА: {_Session} ЧЕК: {_Receipt}");
            DocumentNumber = _Document;
            FiscalSignAsString = Sign(_Document);
            ECRMode = 2;
            FNCurrentDocument = 0;
            _Lines.Clear();
            _Sum = 0;
            return Result(0);
        }

        private static string Sign(int document) => ((uint)(document * 2246822519u) % 4000000000u).ToString();

        public int FNGetCurrentSessionParams()
        {
            ReceiptNumber = _Receipt;
            SessionNumber = _Session;
            return Result(0);
        }

        public int FNGetFiscalizationResult()
        {
            KKTRegistrationNumber = "0000000002012345";
            return Result(0);
        }

        public int GetLongSerialNumberAndLongRNM()
        {
            SerialNumber = "0012345678 ";
            return Result(0);
        }

        public int ContinuePrint() => Result(0);

        public int CutCheck()
        {
            StubOutput.Write(Device, "ОТРЕЗ");
            return Result(0);
        }

        public int PrintString()
        {
            StubOutput.Write(Device, $"ТЕКСТ: {StringForPrinting}");
            return Result(0);
        }

        public int PrintWideString()
        {
            StubOutput.Write(Device, $"ТЕКСТ (крупно): {StringForPrinting}");
            return Result(0);
        }

        public int LoadAndPrint2DBarcode()
        {
            StubOutput.Write(Device, $"QR ({BarcodeAlignment}): {BarCode}");
            return Result(0);
        }

        public int PrintReportWithoutCleaning()
        {
            StubOutput.Write(Device, $"X-ОТЧЕТ, смена №{_Session}, чеков за смену: {_Receipt}");
            return Result(0);
        }

        public int PrintReportWithCleaning()
        {
            if (!_SessionOpen) return Result(0x16, "Смена не открыта");
            _Document++;
            StubOutput.Write(Device, $"ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ №{_Session}, чеков за смену: {_Receipt}, ФД: {_Document}");
            _SessionOpen = false;
            return Result(0);
        }

        public int CashIncome()
        {
            StubOutput.Write(Device, $"ВНЕСЕНИЕ: {F(Summ1)}");
            return Result(0);
        }

        public int CashOutcome()
        {
            StubOutput.Write(Device, $"ВЫПЛАТА: {F(Summ1)}");
            return Result(0);
        }

        private static string F(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
