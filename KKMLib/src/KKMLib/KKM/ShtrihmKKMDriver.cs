/*
 * Implements IKKMDriver on top of one DrvFR driver object. Almost every operation sets properties
 * on that object and then calls one of its methods, so values left by one step are seen by the
 * next, and each set-then-call sequence must stay together. The check methods map onto device
 * steps: OpenCheck sets online mode, customer contact and check type; RegiesterCheckItem registers
 * positions and checks marking codes; WriteCheckTotals and SetRoundSum set payments; CloseCheck
 * closes and cuts. CollectFiscalData reports the amount saved by WriteCheckTotals together with
 * figures read back from the device. ExecuteCommand wraps device commands with retries and turns
 * failure codes into exceptions.
 */
using System;
using System.Collections.Generic;

using KKMAgent.KKM;

using KKMCommon.Messages;
using KKMCommon.Models;

using DrvFRLib;

using NLog;

namespace KKMLib.KKM
{
    internal class ShtrihmKKMDriver : IKKMDriver
    {

        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly string _PrefixLog = "[Driver Shtrihm]";

        /// <summary>
        /// The single driver object shared by all methods; its properties serve as both the inputs
        /// and the outputs of each command.
        /// </summary>
        private readonly DrvFRLib.DrvFR _driver;
        /// <summary>
        /// Whole-unit total from the last WriteCheckTotals, reported by CollectFiscalData.
        /// </summary>
        private decimal _checkTotal;
        /// <summary>
        /// These three numbers stay null until first read; after that the cached value is returned
        /// for the life of the instance.
        /// </summary>
        private string _KkmRegNumber = null;
        private string _KkmSerialNumber = null;
        private string _FnSerialNumber = null;
        private readonly VersionHelper _VersionHelper = new VersionHelper();

        public ShtrihmKKMDriver()
        {
            _driver = new DrvFRLib.DrvFR();
        }

        public bool TryConnect()
        {
            // A configured port number above 0 overrides the driver's port; otherwise the driver
            // keeps its current setting. Connect returning 0 means success.
            if (AppSettings.GlobalParameters.ComPortNumber > 0)
                _driver.ComNumber = AppSettings.GlobalParameters.ComPortNumber;
            LoggerModel.Create(LogLevel.Debug, string.Format("Драйвер ShtrihM - попытка подключиться к устройству: {0}", _driver.ComNumber));
            return _driver.Connect() == 0;
        }

        public bool IsConnected()
        {
            return _driver.Connected;
        }

        public void Close()
        {
        }

        public bool IsCheckOpen()
        {
            // The short status is asked first. Only if the device mode does not show an open sale
            // check is the fiscal storage asked whether a document is open.
            ExecuteCommand((x) => x.GetShortECRStatus(), "получения статуса чека");

            //Проверка состояния ККТ: Открыт чек продажи
            if (_driver.ECRMode == 8)
                return true;

            ExecuteCommand((x) => x.FNGetStatus(), "получения статуса фискального документа");

            // Открыт фискальный документ в ФН
            if (_driver.FNCurrentDocument != 0)
                return true;

            return false;
        }

        public void CancelCheck()
        {
            // Cancels both the check on the device and any document open in the fiscal storage.
            _driver.CancelCheck();
            _driver.FNCancelDocument();
        }

        public string GetLastDocument()
        {
            // Returns an empty string when the status query fails. Otherwise the last document is
            // read as text with tag numbers shown and is taken from StringForPrinting.
            if (_driver.FNGetStatus() != 0)
                return "";

            _driver.ShowTagNumber = true;

            _driver.FNGetDocumentAsString();
            return _driver.StringForPrinting;
        }

        public void OpenCheck(CheckType checkType, KkmPrint kkmPrint, bool IsElectronicCheck, KkmInfo kkmInfo)
        {
            string customerEmail = kkmPrint.Email;
            // Either an email or a phone counts as customer contact. Online mode 1, the store
            // address tag and the contact are sent only when there is contact and a store URL; in
            // every other case online mode is set to 0.
            bool customerIsContacting = !string.IsNullOrEmpty(customerEmail) || !string.IsNullOrEmpty(kkmPrint.Phone);

            if (customerIsContacting && !string.IsNullOrEmpty(kkmPrint.StoreURL))
            {
                setOnlineMode(1);

                AltRegisterTag(1187, 7, kkmPrint.StoreURL);
                // Email takes precedence; when no email is given, the phone is sent through the
                // same email property.
                _driver.CustomerEmail = string.IsNullOrEmpty(customerEmail) ? kkmPrint.Phone : customerEmail;
                _driver.FNSendCustomerEmail();
            }
            else
            {
                setOnlineMode(0);
            }

            // Only Income and Return are mapped; any other check type leaves the driver's
            // CheckType as it was.
            switch (checkType)
            {
                case CheckType.Income:
                    _driver.CheckType = (int)CheckTypeShtiH.Buy;
                    break;

                case CheckType.Return:
                    _driver.CheckType = (int)CheckTypeShtiH.ReturnBuy;
                    break;
            }
          
            // The time zone tag is written on every check, falling back to the Moscow value when
            // none is given or the value is not listed.
            RegisterTag(1011, 1, getTimeZoneEnumValue(kkmPrint.TimeZone));

        }

        /// <summary>
        /// Writes the given integer into table 1, row 1, field 46 through WriteTable; OpenCheck
        /// sets it to 1 or 0.
        /// </summary>
        public void setOnlineMode(int value)
        {
            _driver.TableNumber = 1;
            _driver.FieldNumber = 46;
            _driver.RowNumber = 1;
            _driver.ValueOfFieldInteger = value;
            _driver.WriteTable();
        }

        public void CloseCheck(bool isOnline)
        {
            // All six tax values and the tax type are zeroed so that nothing from an earlier
            // command on the shared driver object is carried into this close.
            _driver.TaxValue1 = 0;
            _driver.TaxValue2 = 0;
            _driver.TaxValue3 = 0;
            _driver.TaxValue4 = 0;
            _driver.TaxValue5 = 0;
            _driver.TaxValue6 = 0;
            _driver.TaxType = 0;
            _driver.StringForPrinting = ""; // Строка для закрытия чека        
            ExecuteCommand(x => x.FNCloseCheckEx(), "закрытия чека");
            _driver.CutCheck();

            // Blocks the calling thread for 3 seconds after the cut before returning.
            System.Threading.Thread.Sleep(3000);
        }

        public void ClearMarkingCodesForTablesFN()
        {

        }

        public void RegiesterCheckItem(KkmInfo kkmInfo, OrderItem item, decimal price, decimal count, bool isFullPrepayment = false, byte[] industryInfo = null)
        {
            _driver.StringForPrinting = item.Name;  // Текст чека
            _driver.Price = price; // Цена без скидки
            _driver.Quantity = (double)count; // Количество товара
            _driver.Summ1Enabled = false;  // Посчитать
            _driver.TaxValueEnabled = false; // Посчитать
            // Full prepayment selects the FullPrepayment sign and anything else the Full sign; the
            // same flag also picks the tax enum in getNdsTaxEnumValue.
            var paymentTypeSign = isFullPrepayment ? (int) PaymentTypeSign.FullPrepayment : (int)PaymentTypeSign.Full;
            _driver.PaymentTypeSign = paymentTypeSign;

            _driver.Tax1 = getNdsTaxEnumValue(kkmInfo, item.Nds, isFullPrepayment);

            // With the default payment object the kind is derived: excisable goods come first,
            // then goods with both a marking code and a UUID count as marked goods, and all others
            // are plain goods. Any other payment object is cast straight to its integer value.
            if (item.PaymentObject == EnPaymentObject.Default)
            {
                if (item.IsExcisable) _driver.PaymentItemSign = (int)PaymentObject.Podaksizi;
                else
                    _driver.PaymentItemSign = !string.IsNullOrEmpty(item.MarkingCode) && !string.IsNullOrEmpty(item.Uuid)
                    ? (int)PaymentObject.Tovarmarkir : (int)PaymentObject.Tovar;
            }
            else _driver.PaymentItemSign = (int)item.PaymentObject;
            

            // From format 1.2 on, a fractional count such as 1.5 is sent as weight in kilograms
            // and a whole count as no unit.
            if (kkmInfo.FfdVersion >= (uint)ShtrihFfdVersion.Ffd120)
            {
                _driver.MeasureUnit = count % 1 != 0
                    ? (int)MeasureUnit.WeightKg : (int)MeasureUnit.NotSet;
            }

            // The position is registered before the marking code and the tags below, which are
            // then sent after it.
            ExecuteCommand(x => x.FNOperation(), "регистрации позиции");

            if (!string.IsNullOrEmpty(item.MarkingCode) && !string.IsNullOrEmpty(item.Uuid))
            {
                _WriteMarkingCode(item, kkmInfo);

                ExecuteCommand(x => x.FNSendItemBarcode(), "Добавление кода маркировки к позиции");

                // Three fixed-value tags plus the item UUID are sent with every marked position.
                RegisterTag(1262, 7, "030");
                RegisterTag(1263, 7, "21.11.2023");
                RegisterTag(1264, 7, "1944");
                RegisterTag(1265, 7, item.Uuid);
            }
        }


        public void AdditionalTags(KkmPrint kkmPrint)
        {
        }        

        private int getTimeZoneEnumValue(int? timeZone)
        {
            // Null and unlisted values both give the Moscow zone.
            if (timeZone.HasValue == false) return (int)TimeZone.Moscow;

            switch (timeZone.Value)
            {
                case (int)AppSettings.FnsTimeZone.Kali: return (int)TimeZone.Kali;
                case (int)AppSettings.FnsTimeZone.Samara: return (int)TimeZone.Samara;
                case (int)AppSettings.FnsTimeZone.Ekaterinburg: return (int)TimeZone.Ekaterinburg;
                case (int)AppSettings.FnsTimeZone.Omsk: return (int)TimeZone.Omsk;
                case (int)AppSettings.FnsTimeZone.Krasnoyarsk: return (int)TimeZone.Krasnoyarsk;
                case (int)AppSettings.FnsTimeZone.Irkutsk: return (int)TimeZone.Irkutsk;
                case (int)AppSettings.FnsTimeZone.Jakutsk: return (int)TimeZone.Jakutsk;
                case (int)AppSettings.FnsTimeZone.Vladivostok: return (int)TimeZone.Vladivostok;
                case (int)AppSettings.FnsTimeZone.Srednekanlysk: return (int)TimeZone.Srednekanlysk;
                case (int)AppSettings.FnsTimeZone.Camchatka: return (int)TimeZone.Camchatka;
                case (int)AppSettings.FnsTimeZone.Kaliningradsk: return (int)TimeZone.Kaliningradsk;
            }

            return (int)TimeZone.Moscow;
        }

        public bool WriteSTLVTag(int compositeTagNumber, List<Tag> subTags, bool isOperation)
        {
            // A null or empty sub-tag list writes nothing and returns false.
            if (subTags == null || subTags.Count == 0) return false;

            _driver.TagNumber = compositeTagNumber;
            // FNBeginSTLVTag returns the identifier of the composite being built. TagID is set
            // again on each pass because a nested call replaces it with its own.
            var TagID = _driver.FNBeginSTLVTag();

            foreach (var subTag in subTags)
            {
                _driver.TagID = TagID;
                _driver.TagNumber = subTag.TagNumber;
                if (subTag.Type == TagType.STLV && subTag.SubTags.Count > 0)
                {
                    // Nested composites are written recursively as document tags, and a failure
                    // inside them aborts the whole write. An STLV sub-tag with no children falls
                    // through to the value switch instead.
                    if (WriteSTLVTag(subTag.TagNumber, subTag.SubTags, false) == false) return false;
                    continue;
                }

                _driver.TagType = (int)subTag.Type;
                // Each type uses its own value property. Integers go through Convert.ToInt32, and
                // VLN and bit masks go through their string form. FVLN and UnixTime are cast
                // directly, so Value must hold a decimal or a DateTime for those. Unlisted types
                // set no value.
                switch (subTag.Type)
                {
                    case TagType.Byte:
                    case TagType.Uint16:
                    case TagType.Uint32:
                        _driver.TagValueInt = Convert.ToInt32(subTag.Value);
                        break;
                    case TagType.VLN:
                    case TagType.BitMask:
                        _driver.TagValueBin = subTag.Value.ToString();
                        break;
                    case TagType.FVLN:
                        _driver.TagValueFVLN = (decimal)subTag.Value;
                        break;
                    case TagType.UnixTime:
                        _driver.TagValueDateTime = (DateTime)subTag.Value;
                        break;
                    case TagType.String:
                        _driver.TagValueStr = subTag.Value.ToString();
                        break;
                }
                _driver.FNAddTag();
            }

            // The top-level call decides whether the composite goes with the current operation or
            // with the document; nested calls always pass false.
            if (isOperation)
                _driver.FNSendSTLVTagOperation();
            else
                _driver.FNSendSTLVTag();

            // Success is judged by the driver's ResultCode after sending. A failure is written to
            // the console and reported as false rather than thrown.
            if (_driver.ResultCode != 0)
            {
                Console.WriteLine(string.Format("Ошибка: {0}", _driver.ResultCode));
                return false;
            }
            return true;
        }

        public  byte[] PermissiveMode(OrderItem item)
        {
            return null;
        }

        public void AddTag(int tag, int type, object value)
        {
            // AddTag puts the tag into the composite being built, whereas AltRegisterTag and
            // RegisterTag send it as a standalone operation tag.
            addTag(tag, type, value);
            _driver.FNAddTag();
        }

        public void AltRegisterTag(int tag, int type, object value)
        {
            addTag(tag, type, value);
            _driver.FNSendTagOperation();
        }

        public void RegisterTag(int tag, int type, object value)
        {
            addTag(tag, type, value);
            _driver.FNSendTagOperation();
        }

        private void addTag(int tag, int type, object value)
        {
            _driver.TagNumber = tag;
            _driver.TagType = type;

            // Only int and string values are stored; a value of any other type leaves whatever
            // value property an earlier tag set.
            if (value is int)
            {
                var val_int = (int)value;                
                _driver.TagValueInt = val_int;
            }
            if (value is string)
            {                
                var val_str = value as string;
                _driver.TagValueStr = val_str;
            }           
        }

        public void WriteCheckTotals(decimal cash, decimal cashless, decimal prepaymentAmount)
        {
            _driver.Summ1 = cash; // Сумма оплаты (итог) чека наличными 
            _driver.Summ2 = cashless; // Сумма оплаты (итог) чека электронными
            _driver.Summ3 = prepaymentAmount;
            _driver.Summ4 = 0;
            _driver.Summ5 = 0;
            _driver.Summ6 = 0;
            _driver.Summ7 = 0;
            _driver.Summ8 = 0;
            _driver.Summ8 = 0;
            _driver.Summ9 = 0;
            _driver.Summ10 = 0;
            _driver.Summ11 = 0;
            _driver.Summ12 = 0;
            _driver.Summ13 = 0;
            _driver.Summ14 = 0;
            _driver.Summ15 = 0;
            _driver.Summ16 = 0;
            // The amount saved for CollectFiscalData is cash plus cashless rounded down, leaving
            // prepayment out: 99.60 + 0.50 gives 100.
            _checkTotal = Math.Floor(cash + cashless);
        }

        /// <summary>
        /// Sends the fractional part as hundredths: 123.45 gives 100 × 0.45 = 45, and whole amounts
        /// give 0.
        /// </summary>
        public void SetRoundSum(decimal totalAmount)
        {
            // РазмерОкругления  
            _driver.RoundingSumm = (int)(100m * (totalAmount - Math.Floor(totalAmount)));
        }

        private void ExecuteCommand(Func<DrvFR, int> fn, string cmdName)
        {
            // A negative result gets one retry after 3 seconds and returns if that retry succeeds;
            // otherwise the original result goes on to the checks below. A "printing previous
            // document" result resumes printing and retries once, and the new result replaces the
            // old one.
            int result = fn(_driver);
            if (result < 0)
            {
                LoggerModel.Create(LogLevel.Debug, string.Format("Драйвер ShtrihM - ошибка при выполнении команды, код ошибки: {0}, описание: {1}", result, _driver.ResultCodeDescription));
                System.Threading.Thread.Sleep(3000);
                if (fn(_driver) == 0) return;
            }
            if (result == (int)ErroShtihM.PrintingPreviousDocument)
            {
                _driver.ContinuePrint();
                System.Threading.Thread.Sleep(3000);
                result = fn(_driver);
            }

            // A return larger than the sales total gets its own exception. Any other non-zero
            // result is raised as KkmDriverException with the driver's current ResultCode and
            // description, which may come from the retry.
            if (result == (int)ErroShtihM.ReturnInvaludSum) throw new ReturnInvaludSumException();
            if (result != 0) throw new KkmDriverException(_driver.ResultCode, "Ошибка " + cmdName + ": " + _driver.ResultCodeDescription);
        }

        public void SetCachierName(string cashierName)
        {
            // A null or empty name leaves the cashier table untouched.
            if (string.IsNullOrEmpty(cashierName)) return;

            var tableNumber = GetNumberOfTableByName("ПАРОЛИ КАССИРОВ И АДМИНИСТРАТОРОВ");
            _driver.TableNumber = tableNumber;
            _driver.FieldNumber = 2; // Кассир
            // Rows 1 and 30 both receive the name. Each row's field structure and current value
            // are read before the write.
            byte[] cashiersNum = new byte[] { 1, 30 };

            foreach (byte numCashier in cashiersNum)
            {
                _driver.RowNumber = numCashier;
                _driver.GetFieldStruct();
                _driver.ReadTable();
                _driver.ValueOfFieldString = cashierName;
                _driver.WriteTable();
            }
        }

        /// <summary>
        /// Scans tables 1 to 14, comparing names case-insensitively under the current culture, and
        /// returns 0 when none match.
        /// </summary>
        private int GetNumberOfTableByName(string TableName)
        {
            var count = 15;
            for (var i = 1; i < count; i++)
            {
                _driver.TableNumber = i;
                _driver.GetTableStruct();
                if (_driver.TableName.Equals(TableName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return i;
                }
            }
            return 0;
        }

        public decimal ValidateCheckSum(decimal amountCalc)
        {
            return amountCalc;
        }

        public void PrintQrCode(string data)
        {
            _driver.BarCode = data; // Информация, кодируемая штрихкодом
            _driver.BarcodeType = 3; // Тип штрихкода (QRCode)
            _driver.BarcodeParameter1 = 0; // Версия символа QR кода (авто: 0)
            _driver.BarcodeParameter3 = 8; // Масштаб штрихкода
            _driver.BarcodeParameter5 = 0; // Контроль кода
            _driver.BarcodeAlignment = TBarcodeAlignment.baCenter; // Выравнивание штрихкода                           
            _driver.LoadAndPrint2DBarcode();  // Печать QR кода
        }

        public void LoadClicheImage(string clicheFullPath)
        {
        }

        public void WriteMarkingCode(OrderItem item, KkmInfo kkmInfo)
        {
        }

        public void _WriteMarkingCode(OrderItem item, KkmInfo kkmInfo)
        {
            // The code is passed through KKMHelper.MarkCode before checking. The public
            // WriteMarkingCode is empty, so this is the path RegiesterCheckItem takes for marked
            // goods.
            var mark = KKMHelper.MarkCode(item.MarkingCode);

            WriteMarkingCodeNewFfd(item, mark);
        }

        private void WriteMarkingCodeNewFfd(OrderItem item, string mark)
        {
            LoggerModel.Create(LogLevel.Debug, string.Format("Драйвер ShtrihM - (ФФД 1.2) старт проверки маркированного кода: {0}, товар: {1}, количество: {2}, цена: {3}", mark, item.Name, item.Count, item.Price));

            _driver.BarCode = mark;  // Маркировочный код

            _driver.ItemStatus = 1;  // Статус товара (принят)            
            _driver.CheckItemMode = 0;  // Режим проверки КП (Оффлайн и Онлайн)
            // The status is reset to 0 before the check, so the value read afterwards comes from
            // this check.
            _driver.KMServerCheckingStatus = 0;
            // The unit follows the item's own Count: 0.75 gives kilograms and 2 gives no unit.
            if (item.Count % 1 != 0)
            {
                _driver.MeasureUnit = (int)ShtihMMeasureUnit.WeightKg;
            }
            else
            {
                _driver.MeasureUnit = (int)ShtihMMeasureUnit.NotSet;
            }
            ExecuteCommand(x => x.FNCheckItemBarcode2(), "проверка маркированного товара");

            var KMServerCheckingStatus = _driver.KMServerCheckingStatus;

            // A status other than accepted is only logged; the code is still accepted into the
            // check below.
            if (KMServerCheckingStatus != (int)ShtihMKMServerCheckingStatus.ItemAccepted)
            {
                LoggerModel.Create(LogLevel.Error, string.Format("Драйвер ShtrihM - (ФФД 1.2) ошибка при проверке маркированного товара, статус: {0}", KMServerCheckingStatus));
            }
            else
            {
                LoggerModel.Create(LogLevel.Debug, string.Format("Драйвер ShtrihM - (ФФД 1.2) успешная проверка маркированного товара, статус: {0}", KMServerCheckingStatus));
            }

            _driver.MCOSUSign = true;
            ExecuteCommand(x => x.FNAcceptMakringCode(), "установка тега у маркированного товара в чеке");
        }

        public void CutCheck()
        {
            _driver.CutCheck();
        }

        public int GetSessionNumber()
        {
            return 0;
        }

        public void PrintReport(bool closeShift, bool isElectronically)
        {
            // true closes the shift with a Z-report; false prints an X-report without closing the
            // shift.
            if (closeShift)
                SloseShift();
            else
                ExecuteCommand((x) => x.PrintReportWithoutCleaning(), "снятия X-отчёта");
        }

        private void SloseShift()
        {
            // If the fiscal storage reports the shift as closed, only a warning is logged and no
            // report is printed.
            ExecuteCommand(x => x.FNGetStatus(), "получения статуса смены");

            // Состояние смены: 0 – закрыта
            if (_driver.FNSessionState == 0)
            {
                LoggerModel.Create(LogLevel.Warn, "Драйвер ShtrihM - смена не открыта");
                return;
            }

            try
            {
                ExecuteCommand(x => x.PrintReportWithCleaning(), "снятия Z-отчёта");
            }
            catch (KkmDriverException e)
            {
                // On result code 51 the cashier name "КАССИР 1" is written and the Z-report is
                // retried once. A failure of that retry propagates, as do all other codes.
                if (e.ErrorCode == 51)
                {
                    SetCachierName("КАССИР 1");
                    ExecuteCommand(x => x.PrintReportWithCleaning(), "снятия Z-отчёта");
                }
                else
                    throw;
            }
        }

        public bool RepeatCheckByNumber(int fd)
        {
            throw new NotImplementedException();
        }

        private string GetKkmRegNumber()
        {
            if (_KkmRegNumber == null)
            {
                _driver.FNGetFiscalizationResult();
                _KkmRegNumber = _driver.KKTRegistrationNumber;
            }

            return _KkmRegNumber;
        }
        private string GetKkmSerialNumber()
        {
            if (_KkmSerialNumber == null)
            {
                _driver.GetLongSerialNumberAndLongRNM();
                // The device serial is trimmed. The fiscal storage serial below is read from the
                // same SerialNumber property after FNGetStatus and is not trimmed.
                _KkmSerialNumber = _driver.SerialNumber.Trim();
            }

            return _KkmSerialNumber;
        }
        private string GetFnSerialNumber()
        {
            if (_FnSerialNumber == null)
            {
                _driver.FNGetStatus();
                _FnSerialNumber = _driver.SerialNumber;
            }

            return _FnSerialNumber;
        }

        public CheckFiscalData CollectFiscalData()
        {
            // Document number and fiscal sign are taken from the driver first, before the session
            // and status queries below run.
            CheckFiscalData fiscalData = new CheckFiscalData
            {
                Amount = _checkTotal,
                FD = _driver.DocumentNumber,
                FP = _driver.FiscalSignAsString
            };
            // Получить параметры текущей смены
            _driver.FNGetCurrentSessionParams();
            fiscalData.CheckNo = _driver.ReceiptNumber;
            fiscalData.SessionNo = _driver.SessionNumber;

            // Получить время, и дату
            _driver.FNGetStatus();
            // Hours, minutes and seconds from Time are added to Date to form the document time.
            fiscalData.DateTime = _driver.Date.AddHours(_driver.Time.Hour).AddMinutes(_driver.Time.Minute).AddSeconds(_driver.Time.Second);

            fiscalData.ZN = GetKkmSerialNumber();
            fiscalData.FN = GetFnSerialNumber();
            fiscalData.RnKkm = GetKkmRegNumber();
            return fiscalData;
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

        public int GetCharLineLength()
        {
            // Fixed width of 50 characters, which KKMTextPrinter uses for all its layouts.
            return 50;
        }

        public void PrintString(string caption, KKmPrintStringAlign align, bool bold, bool isLarge = false)
        {
            _driver.StringForPrinting = caption;

            // Either bold or large selects the wide-string print.
            if (bold | isLarge)
            {
                _driver.PrintWideString();
            }
            else
            {
                _driver.PrintString();
            }
        }

        public void StartPrintCheckCorrection(KkmPrint kkmPrint)
        {
            throw new NotImplementedException();
        }

        public void EndCheckCorrection(decimal amount, bool isCash)
        {
            throw new NotImplementedException();
        }

        public KkmInfo DeviceInfo()
        {
            // Only the build and the software date are filled; ShtihMSoftwareDate is the value
            // getNdsTaxEnumValue compares.
            return new KkmInfo
            {
                ShtihMSoftwareVersion = _driver.ECRBuild,
                ShtihMSoftwareDate = _driver.ECRSoftDate,
            };
        }

        public void cashOutcome(decimal paymentAmount)
        {
            // Summ1 carries the amount for both the cash deposit and the cash withdrawal commands.
            _driver.Summ1 = paymentAmount;
            _driver.CashOutcome();
        }

        public void cashIncome(decimal paymentAmount)
        {
            _driver.Summ1 = paymentAmount;
            _driver.CashIncome();
        }

        private int getNdsTaxEnumValue(KkmInfo kkmInfo, int? nds, bool isFullPrepayment)
        {
            // Before the minimum software date a rate of 22 is sent as 20; from that date on, 20
            // is sent as 22. Full prepayment then selects the Tax value and anything else the
            // TaxPreliminary value, except 0, which always maps to Nds0p100. Null and unlisted
            // rates give NdsNo. Example: rate 20 on newer software becomes 22 and, without full
            // prepayment, TaxPreliminary.Nds22p100.
            if (_VersionHelper.CheckVersionDate(kkmInfo, new DateTime(2025, 12, 1)) == false)
            {
                nds = nds == 22 ? 20 : nds;
            }
            else
            {
                nds = nds == 20 ? 22 : nds;
            }

            if (nds.HasValue == true)
            {
                switch (nds.Value)
                {
                    case 5: return isFullPrepayment ? (int)Tax.Nds5p100 : (int)TaxPreliminary.Nds5p100;
                    case 7: return isFullPrepayment ? (int)Tax.Nds7p100 : (int)TaxPreliminary.Nds7p100;
                    case 10: return isFullPrepayment ? (int)Tax.Nds10p100 : (int)TaxPreliminary.Nds10p100;
                    case 20: return isFullPrepayment ? (int)Tax.Nds20p100 : (int)TaxPreliminary.Nds20p100;
                    case 22: return isFullPrepayment ? (int)Tax.Nds22p100 : (int)TaxPreliminary.Nds22p100;
                    case 0: return (int)Tax.Nds0p100;
                }
            }

            return (int)Tax.NdsNo; // нет НДС по умолчанию
        }
    }
}
