// Stand-in for the ATOL 10 fiscal register driver (Atol.Drivers10.Fptr), written from the calls the
// agent makes: no device is attached here. It keeps the little state the agent reads back (open
// receipt and its sum, shift, document and receipt numbers, serial numbers, firmware 5.16, FFD 1.2)
// and writes each printed line and fiscal operation through KKMStubs.StubOutput.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using KKMStubs;

namespace Atol.Drivers10.Fptr
{
    public static class Constants
    {
        public const int LIBFPTR_PARAM_TEXT = 66001;
        public const int LIBFPTR_PARAM_ALIGNMENT = 66002;
        public const int LIBFPTR_PARAM_FONT = 66003;
        public const int LIBFPTR_PARAM_BARCODE = 66004;
        public const int LIBFPTR_PARAM_BARCODE_TYPE = 66005;
        public const int LIBFPTR_PARAM_SCALE = 66006;
        public const int LIBFPTR_PARAM_COMMODITY_NAME = 66007;
        public const int LIBFPTR_PARAM_PRICE = 66008;
        public const int LIBFPTR_PARAM_QUANTITY = 66009;
        public const int LIBFPTR_PARAM_TAX_TYPE = 66010;
        public const int LIBFPTR_PARAM_PAYMENT_TYPE = 66011;
        public const int LIBFPTR_PARAM_PAYMENT_SUM = 66012;
        public const int LIBFPTR_PARAM_SUM = 66013;
        public const int LIBFPTR_PARAM_RECEIPT_TYPE = 66014;
        public const int LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY = 66015;
        public const int LIBFPTR_PARAM_RECEIPT_SUM = 66016;
        public const int LIBFPTR_PARAM_RECEIPT_NUMBER = 66017;
        public const int LIBFPTR_PARAM_DOCUMENT_NUMBER = 66018;
        public const int LIBFPTR_PARAM_SHIFT_NUMBER = 66019;
        public const int LIBFPTR_PARAM_SERIAL_NUMBER = 66020;
        public const int LIBFPTR_PARAM_DATE_TIME = 66021;
        public const int LIBFPTR_PARAM_DATA_TYPE = 66022;
        public const int LIBFPTR_PARAM_REPORT_TYPE = 66023;
        public const int LIBFPTR_PARAM_CUT_TYPE = 66024;
        public const int LIBFPTR_PARAM_PICTURE_NUMBER = 66025;
        public const int LIBFPTR_PARAM_FN_DATA_TYPE = 65622;
        public const int LIBFPTR_PARAM_TAG_NUMBER = 65623;
        public const int LIBFPTR_PARAM_TAG_VALUE = 65624;

        public const int LIBFPTR_ALIGNMENT_LEFT = 0;
        public const int LIBFPTR_ALIGNMENT_CENTER = 1;
        public const int LIBFPTR_ALIGNMENT_RIGHT = 2;
        public const int LIBFPTR_BT_QR = 11;
        public const int LIBFPTR_RT_SELL = 1;
        public const int LIBFPTR_RT_SELL_RETURN = 2;
        public const int LIBFPTR_PT_CASH = 0;
        public const int LIBFPTR_PT_ELECTRONICALLY = 1;
    }

    public interface IFptr
    {
        int setSingleSetting(string name, string value);
        int applySingleSettings();
        int open();
        int close();
        bool isOpened();
        void destroy();
        string version();
        int errorCode();
        string errorDescription();
        void setParam(int param, int value);
        void setParam(int param, uint value);
        void setParam(int param, bool value);
        void setParam(int param, double value);
        void setParam(int param, string value);
        void setParam(int param, byte[] value);
        uint getParamInt(int param);
        bool getParamBool(int param);
        double getParamDouble(int param);
        string getParamString(int param);
        byte[] getParamByteArray(int param);
        DateTime getParamDateTime(int param);
        int queryData();
        int fnQueryData();
        int operatorLogin();
        int openReceipt();
        int cancelReceipt();
        int closeReceipt();
        int checkDocumentClosed();
        int registration();
        int payment();
        int receiptTotal();
        int receiptTax();
        int report();
        int printText();
        int printBarcode();
        int cut();
        int openDrawer();
        int beginNonfiscalDocument();
        int endNonfiscalDocument();
        int cashIncome();
        int cashOutcome();
        int clearPictures();
        int uploadPictureMemory();
        int writeDeviceSetting();
        int utilFormTlv();
        int beginReadRecords();
        int readNextRecord();
        int endReadRecords();
        int beginMarkingCodeValidation();
        int getMarkingCodeValidationStatus();
        int acceptMarkingCode();
        int cancelMarkingCodeValidation();
        int clearMarkingCodeValidationResult();
    }

    public class Fptr : IFptr
    {
        private const string Device = "ATOL";
        private const int ParamRecordsId = 65764, ParamTagName = 65739, ParamRecordType = 65740, ParamMarkingCode = 65760;
        private const int ParamMarkReady = 65850, ParamMarkResult = 65886, ParamDocumentClosed = 65644;
        private const int ParamPicturePath = 65585, ParamFirmwareKind = 65609, ParamUnitVersion = 65604, ParamLineLength = 65601;

        // Состояние, общее для всех экземпляров: одна касса на машине
        private static int _ShiftNumber = 1;
        /// <summary>
        /// In this stub the shift, document and receipt counters are static, shared by every Fptr
        /// instance and reset when the process restarts, unlike the real driver, which reads them
        /// from the fiscal register.
        /// </summary>
        private static bool _ShiftOpen = true;
        private static int _DocumentNumber;
        private static int _ReceiptNumber;
        private static readonly Dictionary<int, List<Record>> _Documents = new Dictionary<int, List<Record>>();

        private readonly Dictionary<int, object> _Params = new Dictionary<int, object>();
        private readonly Dictionary<int, object> _Out = new Dictionary<int, object>();
        private bool _Opened;
        private int _ErrorCode;
        private string _ErrorDescription = "Ошибок нет";
        private string _Cashier;
        private int _ReceiptType;
        private decimal _ReceiptSum;
        private decimal _Paid;
        private decimal? _Total;
        private readonly List<string> _ReceiptLines = new List<string>();
        private string _MarkingCode;
        private Queue<Record> _Records;

        private class Record
        {
            public int Tag;
            public string Name;
            public int Type;
            public object Value;
        }

        private readonly Dictionary<string, string> _Settings = new Dictionary<string, string>();

        public int setSingleSetting(string name, string value)
        {
            _Settings[name] = value;
            return 0;
        }

        /// <summary>
        /// This stub applies nothing here and only open reads Port, IPAddress and IPPort, while the
        /// real driver applies the settings to its connection.
        /// </summary>
        public int applySingleSettings() => 0;

        /// <summary>
        /// The real driver connects to the register over the configured channel; this stub only
        /// tries a TCP connection for Port 2 and otherwise opens with no device at all.
        /// </summary>
        public int open()
        {
            // Port 2 - TCP/IP: касса доступна, только если по адресу IPAddress:IPPort принимают соединение
            if (_Settings.TryGetValue("Port", out var port) && port == "2")
            {
                try
                {
                    using var client = new System.Net.Sockets.TcpClient();
                    if (!client.ConnectAsync(_Settings["IPAddress"], int.Parse(_Settings["IPPort"])).Wait(1000)) return Error(4, "Нет связи");
                }
                catch (Exception)
                {
                    return Error(4, "Нет связи");
                }
            }
            _Opened = true;
            _ErrorCode = 0;
            return 0;
        }
        public int close() { _Opened = false; return Ok(); }
        public bool isOpened() => _Opened;
        public void destroy() => _Opened = false;
        /// <summary>
        /// This stub returns a fixed version string, whereas the real driver reports its own
        /// installed version.
        /// </summary>
        public string version() => "10.10.0.0";
        public int errorCode() => _ErrorCode;
        public string errorDescription() => _ErrorDescription;

        public void setParam(int param, int value) => _Params[param] = value;
        public void setParam(int param, uint value) => _Params[param] = (int)value;
        public void setParam(int param, bool value) => _Params[param] = value;
        public void setParam(int param, double value) => _Params[param] = value;
        public void setParam(int param, string value) => _Params[param] = value;
        public void setParam(int param, byte[] value) => _Params[param] = value;

        public uint getParamInt(int param) => Convert.ToUInt32(Get(param) ?? 0, CultureInfo.InvariantCulture);
        public bool getParamBool(int param) => Convert.ToBoolean(Get(param) ?? false, CultureInfo.InvariantCulture);
        public double getParamDouble(int param) => Convert.ToDouble(Get(param) ?? 0, CultureInfo.InvariantCulture);
        public string getParamString(int param) => Get(param) is byte[] bytes ? Encoding.UTF8.GetString(bytes) : Convert.ToString(Get(param) ?? "", CultureInfo.InvariantCulture);
        public byte[] getParamByteArray(int param) => Get(param) as byte[] ?? Encoding.UTF8.GetBytes(getParamString(param));
        public DateTime getParamDateTime(int param) => Get(param) is DateTime date ? date : DateTime.MinValue;

        private object Get(int param) => _Out.TryGetValue(param, out var value) ? value : null;

        private T In<T>(int param, T def = default) => _Params.TryGetValue(param, out var value) ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : def;

        private int Ok()
        {
            _ErrorCode = 0;
            _ErrorDescription = "Ошибок нет";
            _Params.Clear();
            return 0;
        }

        // Невыполненная команда оставляет входные параметры для повтора
        private int Error(int code, string description)
        {
            _ErrorCode = code;
            _ErrorDescription = description;
            return -1;
        }

        private bool NotOpened(out int result)
        {
            result = _Opened ? 0 : Error(2, "Соединение не установлено");
            return !_Opened;
        }

        public int queryData()
        {
            if (NotOpened(out var result)) return result;
            _Out.Clear();
            switch (In<int>(Constants.LIBFPTR_PARAM_DATA_TYPE))
            {
                case 0:
                    _Out[Constants.LIBFPTR_PARAM_RECEIPT_TYPE] = _ReceiptType;
                    _Out[Constants.LIBFPTR_PARAM_SHIFT_NUMBER] = _ShiftNumber;
                    break;
                case 2:
                    _Out[ParamUnitVersion] = In<int>(ParamFirmwareKind) == 0 ? "5.16.1" : "5.16.0";
                    break;
                case 15:
                    _Out[Constants.LIBFPTR_PARAM_RECEIPT_SUM] = (double)_ReceiptSum;
                    _Out[Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER] = _DocumentNumber;
                    break;
                case 16:
                    // In this stub, serial numbers, firmware version and line length are fixed
                    // values, while the real driver reads them from the device.
                    _Out[Constants.LIBFPTR_PARAM_SERIAL_NUMBER] = "00106700000001";
                    break;
                case 47:
                    _Out[ParamLineLength] = 48;
                    break;
                case 52:
                    _Out[65895] = "9999078900000001";
                    break;
            }
            return Ok();
        }

        public int fnQueryData()
        {
            if (NotOpened(out var result)) return result;
            _Out.Clear();
            switch (In<int>(Constants.LIBFPTR_PARAM_FN_DATA_TYPE))
            {
                case 2:
                    _Out[Constants.LIBFPTR_PARAM_SERIAL_NUMBER] = "9999078900000001";
                    break;
                case 4:
                    _Out[Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER] = _DocumentNumber;
                    _Out[65626] = FiscalSign(_DocumentNumber);
                    _Out[Constants.LIBFPTR_PARAM_DATE_TIME] = _Documents.TryGetValue(_DocumentNumber, out var doc) ? (DateTime)doc.First(x => x.Tag == 1012).Value : DateTime.Now;
                    break;
                case 6:
                    _Out[Constants.LIBFPTR_PARAM_RECEIPT_NUMBER] = _ReceiptNumber;
                    _Out[Constants.LIBFPTR_PARAM_SHIFT_NUMBER] = _ShiftNumber;
                    break;
                case 9:
                    _Out[1037] = "0000000001012345";
                    _Out[1209] = 120;
                    break;
            }
            return Ok();
        }

        /// <summary>
        /// This stub computes the fiscal sign from the document number alone, while a real register
        /// gets it from its fiscal drive.
        /// </summary>
        private static string FiscalSign(int documentNumber) => ((uint)(documentNumber * 2654435761u) % 4000000000u).ToString();

        public int operatorLogin()
        {
            if (NotOpened(out var result)) return result;
            _Cashier = In<string>(1021);
            return Ok();
        }

        public int openReceipt()
        {
            if (NotOpened(out var result)) return result;
            if (_ReceiptType != 0) return Error(82, "Чек уже открыт");
            _ReceiptType = In<int>(Constants.LIBFPTR_PARAM_RECEIPT_TYPE);
            _ReceiptSum = 0;
            _Paid = 0;
            _Total = null;
            _ReceiptLines.Clear();
            var title = _ReceiptType switch { 1 => "ЧЕК ПРИХОД", 2 => "ЧЕК ВОЗВРАТ ПРИХОДА", 7 => "ЧЕК КОРРЕКЦИИ ПРИХОДА", 9 => "ЧЕК КОРРЕКЦИИ ВОЗВРАТА ПРИХОДА", _ => "ЧЕК " + _ReceiptType };
            _ReceiptLines.Add(title + (_Cashier != null ? $", кассир: {_Cashier}" : ""));
            if (_Params.TryGetValue(1008, out var recipient)) _ReceiptLines.Add($"ПОКУПАТЕЛЬ: {recipient}" + (In<bool>(Constants.LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY) ? " (электронно)" : ""));
            if (_Params.TryGetValue(1187, out var site)) _ReceiptLines.Add($"САЙТ: {site}");
            if (_Params.TryGetValue(1174, out var basis)) _ReceiptLines.Add($"ОСНОВАНИЕ КОРРЕКЦИИ: {ReadTlv((byte[])basis)}");
            return Ok();
        }

        public int registration()
        {
            if (NotOpened(out var result)) return result;
            if (_ReceiptType == 0) return Error(12, "Неверный режим");
            var price = (decimal)In<double>(Constants.LIBFPTR_PARAM_PRICE);
            var quantity = (decimal)In<double>(Constants.LIBFPTR_PARAM_QUANTITY);
            var sum = Math.Round(price * quantity, 2, MidpointRounding.AwayFromZero);
            _ReceiptSum += sum;
            var line = $"ПОЗИЦИЯ: {In<string>(Constants.LIBFPTR_PARAM_COMMODITY_NAME)} | {F(price)} x {quantity.ToString(CultureInfo.InvariantCulture)} = {F(sum)} | НДС {In<int>(Constants.LIBFPTR_PARAM_TAX_TYPE)} | предмет {In<int>(1212)} | способ {In<int>(1214)}";
            if (_MarkingCode != null) line += $" | КМ {_MarkingCode.Replace((char)0x1D, ' ')}";
            _MarkingCode = null;
            _ReceiptLines.Add(line);
            return Ok();
        }

        public int receiptTotal()
        {
            _Total = (decimal)In<double>(Constants.LIBFPTR_PARAM_SUM);
            _ReceiptLines.Add($"ИТОГ С ОКРУГЛЕНИЕМ: {F(_Total.Value)}");
            return Ok();
        }

        public int receiptTax()
        {
            _ReceiptLines.Add($"НАЛОГ НА ЧЕК: {In<int>(Constants.LIBFPTR_PARAM_TAX_TYPE)}");
            return Ok();
        }

        public int payment()
        {
            if (_ReceiptType == 0)
            {
                // вне чека: формирование TLV реквизита оплаты (тег 1082)
                return Ok();
            }
            var sum = (decimal)In<double>(Constants.LIBFPTR_PARAM_PAYMENT_SUM);
            var kind = In<int>(Constants.LIBFPTR_PARAM_PAYMENT_TYPE) switch { 0 => "НАЛИЧНЫМИ", 1 => "ЭЛЕКТРОННЫМИ", 2 => "ПРЕДОПЛАТА", var t => "ТИП " + t };
            _Paid += sum;
            _ReceiptLines.Add($"ОПЛАТА {kind}: {F(sum)}");
            return Ok();
        }

        public int cancelReceipt()
        {
            if (_ReceiptType == 0) return Error(61, "Чек не открыт");
            _ReceiptType = 0;
            StubOutput.Write(Device, "ЧЕК АННУЛИРОВАН");
            return Ok();
        }

        public int closeReceipt()
        {
            if (NotOpened(out var result)) return result;
            if (_ReceiptType == 0) return Error(61, "Чек не открыт");
            var total = _Total ?? _ReceiptSum;
            if (_ReceiptType != 7 && _ReceiptType != 9 && _Paid < total) return Error(40, "Неверная сумма оплаты");
            if (!_ShiftOpen)
            {
                _ShiftNumber++;
                _ShiftOpen = true;
                _ReceiptNumber = 0;
            }
            _DocumentNumber++;
            _ReceiptNumber++;
            var now = DateTime.Now;
            foreach (var line in _ReceiptLines) StubOutput.Write(Device, line);
            StubOutput.Write(Device, $"ИТОГ: {F(total)}");
            if (_Paid > total) StubOutput.Write(Device, $"СДАЧА: {F(_Paid - total)}");
            StubOutput.Write(Device, $"ФД: {_DocumentNumber} ФП: {FiscalSign(_DocumentNumber)} СМЕНА: {_ShiftNumber} ЧЕК: {_ReceiptNumber}");
            AddDocument(_ReceiptLines[0], now, total);
            _ReceiptType = 0;
            _Out[ParamDocumentClosed] = true;
            return Ok();
        }

        private void AddDocument(string name, DateTime time, decimal sum)
        {
            _Documents[_DocumentNumber] = new List<Record>
            {
                new Record { Tag = 1000, Name = "Наименование документа", Type = 1, Value = name },
                new Record { Tag = 1040, Name = "Номер ФД", Type = 7, Value = _DocumentNumber },
                new Record { Tag = 1012, Name = "Дата, время", Type = 9, Value = time },
                new Record { Tag = 1038, Name = "Номер смены", Type = 7, Value = _ShiftNumber },
                new Record { Tag = 1020, Name = "Сумма расчета", Type = 6, Value = (double)sum },
                new Record { Tag = 1077, Name = "ФП", Type = 1, Value = FiscalSign(_DocumentNumber) },
            };
        }

        public int checkDocumentClosed() => _Opened ? Ok() : Error(2, "Соединение не установлено");

        public int report()
        {
            if (NotOpened(out var result)) return result;
            switch (In<int>(Constants.LIBFPTR_PARAM_REPORT_TYPE))
            {
                case 0:
                    if (!_ShiftOpen) return Error(73, "Смена не открыта - операция невозможна");
                    _DocumentNumber++;
                    StubOutput.Write(Device, $"ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ №{_ShiftNumber}" + (In<bool>(65749) ? " (электронно)" : "") + $", чеков за смену: {_ReceiptNumber}, ФД: {_DocumentNumber}");
                    AddDocument($"ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ №{_ShiftNumber}", DateTime.Now, 0);
                    _ShiftOpen = false;
                    return Ok();
                case 1:
                    StubOutput.Write(Device, $"X-ОТЧЕТ, смена №{_ShiftNumber}, чеков за смену: {_ReceiptNumber}" + (_Cashier != null ? $", кассир: {_Cashier}" : ""));
                    return Ok();
                case 7:
                    var number = In<int>(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER);
                    if (!_Documents.TryGetValue(number, out var document)) return Error(124, "Документ не найден");
                    StubOutput.Write(Device, $"КОПИЯ ДОКУМЕНТА ФД {number}: {document[0].Value}");
                    return Ok();
                default:
                    return Error(12, "Неверный режим");
            }
        }

        public int printText()
        {
            var align = In<int>(Constants.LIBFPTR_PARAM_ALIGNMENT) switch { 1 => "центр", 2 => "право", _ => "лево" };
            var text = In<string>(Constants.LIBFPTR_PARAM_TEXT, "");
            var large = In<int>(Constants.LIBFPTR_PARAM_FONT) == 2 ? ", крупно" : "";
            if (_ReceiptType != 0)
                _ReceiptLines.Add($"ТЕКСТ ({align}{large}): {text}");
            else
                StubOutput.Write(Device, $"ТЕКСТ ({align}{large}): {text}");
            return Ok();
        }

        public int printBarcode()
        {
            var line = $"QR: {In<string>(Constants.LIBFPTR_PARAM_BARCODE)}";
            if (_ReceiptType != 0) _ReceiptLines.Add(line); else StubOutput.Write(Device, line);
            return Ok();
        }

        /// <summary>
        /// In this stub, cut, openDrawer and the non-fiscal document calls only write a line; no
        /// paper is cut and no drawer is opened.
        /// </summary>
        public int cut() { StubOutput.Write(Device, "ОТРЕЗ"); return Ok(); }
        public int openDrawer() { StubOutput.Write(Device, "ДЕНЕЖНЫЙ ЯЩИК ОТКРЫТ"); return Ok(); }
        public int beginNonfiscalDocument() { StubOutput.Write(Device, "НЕФИСКАЛЬНЫЙ ДОКУМЕНТ"); return Ok(); }
        public int endNonfiscalDocument() { StubOutput.Write(Device, "КОНЕЦ НЕФИСКАЛЬНОГО ДОКУМЕНТА"); return Ok(); }

        public int cashIncome()
        {
            var sum = (decimal)In<double>(Constants.LIBFPTR_PARAM_SUM);
            _DocumentNumber++;
            StubOutput.Write(Device, $"ВНЕСЕНИЕ: {F(sum)}, ФД: {_DocumentNumber}");
            AddDocument("ВНЕСЕНИЕ", DateTime.Now, sum);
            return Ok();
        }

        public int cashOutcome()
        {
            var sum = (decimal)In<double>(Constants.LIBFPTR_PARAM_SUM);
            _DocumentNumber++;
            StubOutput.Write(Device, $"ВЫПЛАТА: {F(sum)}, ФД: {_DocumentNumber}");
            AddDocument("ВЫПЛАТА", DateTime.Now, sum);
            return Ok();
        }

        /// <summary>
        /// In this stub, clearPictures and writeDeviceSetting succeed without changing anything,
        /// unlike the real driver, which writes to the device.
        /// </summary>
        public int clearPictures() => Ok();

        public int uploadPictureMemory()
        {
            var path = In<string>(ParamPicturePath);
            if (!File.Exists(path)) return Error(137, "Файл картинки не найден");
            StubOutput.Write(Device, $"КЛИШЕ ЗАГРУЖЕНО: {Path.GetFileName(path)}");
            _Out[Constants.LIBFPTR_PARAM_PICTURE_NUMBER] = 1;
            return Ok();
        }

        public int writeDeviceSetting() => Ok();

        public int utilFormTlv()
        {
            var stream = new MemoryStream();
            foreach (var pair in _Params.Where(x => x.Key < 65536).OrderBy(x => x.Key))
            {
                var value = pair.Value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(pair.Value, CultureInfo.InvariantCulture));
                stream.Write(BitConverter.GetBytes((ushort)pair.Key), 0, 2);
                stream.Write(BitConverter.GetBytes((ushort)value.Length), 0, 2);
                stream.Write(value, 0, value.Length);
            }
            _Out[Constants.LIBFPTR_PARAM_TAG_VALUE] = stream.ToArray();
            return Ok();
        }

        private static string ReadTlv(byte[] tlv)
        {
            var parts = new List<string>();
            for (var i = 0; i + 4 <= tlv.Length; i += 4 + BitConverter.ToUInt16(tlv, i + 2))
                parts.Add($"{BitConverter.ToUInt16(tlv, i)}={Encoding.UTF8.GetString(tlv, i + 4, BitConverter.ToUInt16(tlv, i + 2))}");
            return string.Join("; ", parts);
        }

        public int beginReadRecords()
        {
            if (!_Documents.TryGetValue(In<int>(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER), out var document)) return Error(124, "Документ не найден");
            _Records = new Queue<Record>(document);
            _Out[ParamRecordsId] = "records-" + In<int>(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER);
            return Ok();
        }

        public int readNextRecord()
        {
            if (_Records == null || _Records.Count == 0) return Error(169, "Нет больше записей");
            var record = _Records.Dequeue();
            _Out[ParamTagName] = record.Name;
            _Out[Constants.LIBFPTR_PARAM_TAG_NUMBER] = record.Tag;
            _Out[ParamRecordType] = record.Type;
            _Out[Constants.LIBFPTR_PARAM_TAG_VALUE] = record.Value;
            return Ok();
        }

        public int endReadRecords()
        {
            _Records = null;
            return Ok();
        }

        public int beginMarkingCodeValidation()
        {
            _MarkingCode = In<string>(ParamMarkingCode);
            _Out.Remove(ParamMarkResult);
            return Ok();
        }

        public int getMarkingCodeValidationStatus()
        {
            // In this stub, a local regular expression on the code decides the status, with no
            // request to the fiscal drive or the marking service such as the real driver makes.
            if (_MarkingCode == null) return Error(12, "Неверный режим");
            // 15 - код проверен ФН и ОИСМ: код маркировки в формате GS1 (01 + GTIN + 21 + серийный номер) латиницей
            var valid = Regex.IsMatch(_MarkingCode.Replace(((char)0x1D).ToString(), ""), "^01[0-9]{14}21[\\x21-\\x7E]+$");
            _Out[ParamMarkReady] = true;
            _Out[ParamMarkResult] = valid ? 15 : 0;
            return 0;
        }

        public int acceptMarkingCode()
        {
            if (_MarkingCode == null) return Error(12, "Неверный режим");
            return Ok();
        }

        public int cancelMarkingCodeValidation()
        {
            _MarkingCode = null;
            return Ok();
        }

        public int clearMarkingCodeValidationResult() => Ok();

        private static string F(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
