/*
 * Drives an Atol fiscal register through the Atol.Drivers10 IFptr library to implement IKKMDriver:
 * connecting, building and closing receipts, marking-code checks, correction receipts, reports,
 * cash operations and device queries. Every method shares the single _Atol instance, which keeps
 * pending parameters: a method stages values with setParam and then runs a command that consumes
 * them, so the order of the staging calls and the command matters. Most commands go through
 * ExecuteCommand. It turns a negative return into a typed exception by the driver's error code
 * and, for connection errors, reconnects through TryConnect and repeats the command once unless
 * noRepeat is set. Device identifiers are cached in fields after their first query, while document
 * numbers and sums are queried fresh on each call.
 */
using Atol.Drivers10.Fptr;
using KKMAgent.KKM;
using KKMCommon.Messages;
using KKMCommon.Models;
using KKMLib.KKM;
using KKMLib.Logic;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace KKMLib.KKM
{
    /// <summary>
    /// Each public method maps one IKKMDriver operation onto calls to the single IFptr instance. No
    /// method here re-creates that instance, so all calls after Close act on a destroyed driver
    /// object.
    /// </summary>
    class AtolKKMDriver : IKKMDriver
    {
        #region КОНСТАНТЫ/ПОЛЯ/Конструктор
        /// <summary>
        /// Драйвер Атол
        /// </summary>
        IFptr _Atol;
 
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private static readonly string _PrefixLog = "[Driver Atol]";

        /// <summary>
        /// Font numbers written to LIBFPTR_PARAM_FONT by PrintString; FONT_LARGE is chosen only
        /// when isLarge is true.
        /// </summary>
        private const int FONT_NORMAL = 1;
        private const int FONT_LARGE = 2;
        /// <summary>
        /// Caches for the registration number, the device serial and the FN serial. Each stays null
        /// until its Get method first queries the device, and the value is then reused for the life
        /// of this instance.
        /// </summary>
        private string _RnKKm;
        private string _KkmSerialNumber;
        private string _FnSerialNumber;
        /// <summary>
        /// Its CheckVersion answer for the KkmInfo passed in decides, in OpenCheck and
        /// getNdsTaxEnumValue, which tags are sent and how VAT rates are mapped.
        /// </summary>
        private readonly VersionHelper _VersionHelper = new VersionHelper();

        public AtolKKMDriver()
        {
            // The driver object is created once here; all other methods stage parameters on it and
            // run commands, and Close is the only place that releases it.
            _Atol = new Fptr();
        }

        #endregion

        #region Типизированные методы библиотеки

        public bool TryConnect()
        {
            // Settings are only staged by setSingleSetting and take effect when
            // applySingleSettings runs below, so every setting must be made before that call.
            _Atol.setSingleSetting("Model", 500.ToString());

            // A connection type other than USB or Ethernet stages no Port setting, so whatever
            // port the driver already holds is used.
            switch (AppSettings.GlobalParameters.KkmConnectionType)
            {
                case KKMDevice.CONNECTION_USB:
                    LoggerModel.Create(LogLevel.Debug, "Драйвер Atol - подключение к устройству через USB");

                    _Atol.setSingleSetting("Port", 1.ToString());
                    break;
                case KKMDevice.CONNECTION_ETHERNET:
                    _Atol.setSingleSetting("Port", 2.ToString());

                    // KkmIpPort must hold host and port separated by a colon, e.g. "host:5555"
                    // splits into "host" and "5555". Without a colon parts[1] throws
                    // IndexOutOfRangeException; with extra colons only the first two pieces are
                    // used.
                    string[] parts = AppSettings.GlobalParameters.KkmIpPort.Split(':');

                    LoggerModel.Create(LogLevel.Debug, $"Драйвер Atol - подключение к устройству через TCP/IP: {parts[0]}, {parts[1]}");

                    _Atol.setSingleSetting("IPAddress", parts[0]);
                    _Atol.setSingleSetting("IPPort", parts[1]);
                    break;
            }

            _Atol.setSingleSetting("OfdChannel", 2.ToString());

            // Both calls pass noRepeat=true, so a connection error here throws
            // DeviceIsNotConnected. Without it, TryHandleConnectionError would call TryConnect
            // again from inside TryConnect.
            ExecuteCommand(a => a.applySingleSettings(), nameof(IFptr.applySingleSettings),true);
            ExecuteCommand(a => a.open(), nameof(IFptr.open),true);

            // The driver's own open flag is returned. Failed commands above have already thrown,
            // so this only distinguishes an open port after apparently successful commands.
            return IsConnected();
        }

        public bool IsConnected() => _Atol.isOpened();

        /// <summary>
        /// destroy runs even when the device was never opened, because only close depends on
        /// isOpened.
        /// </summary>
        public void Close() {
            if (_Atol.isOpened()) _Atol.close();
            _Atol.destroy();
        }

        public bool IsCheckOpen()
        {
            // Data type 0 is the same status query GetSessionNumber uses; any receipt type other
            // than 0 is taken to mean a receipt is open.
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, 0);
            _Atol.queryData();
            return _Atol.getParamInt(Constants.LIBFPTR_PARAM_RECEIPT_TYPE) != 0;
        }

        public void CancelCheck()
        {
            // If cancelReceipt ends with error 177, which ExecuteCommand turns into
            // CloseReceiptInterruptedException, a receipt is opened and cancelled once more. Any
            // exception from that second pair propagates to the caller.
            try
            {
                ExecuteCommand(a => a.cancelReceipt(), "cancel check");
            }
            catch (CloseReceiptInterruptedException)
            {
                ExecuteCommand(a => a.openReceipt(), "open check for cancel");
                ExecuteCommand(a => a.cancelReceipt(), "cancel check for cancel");
            }
        }


        /// <summary>
        /// Получить последний чек из памяти ФН.
        ///1. формируем запрос;
        ///2. получаем TLV ответ из ФН;
        ///3. парсим TLV ответ.
        /// </summary>
        /// <returns>Чек в виде строки</returns>
        public string GetLastDocument()
        {
            // Формируем запрос
            _Atol.open();
            // GetFNDocNum returns the last fiscal document number from a data type 15 query, and
            // that number selects whose TLV records are read.
            var fdNumber = GetFNDocNum();
            // The byte-array format parameter and the document number are both staged before
            // beginReadRecords, which consumes them.
            _Atol.setParam(AtolTlvParser.LIBFPTR_PARAM_TAG_BARRAY_FORMAT, 1);
            _Atol.setParam(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER, fdNumber);
            _Atol.beginReadRecords();

            // recordsId identifies this read session; it must be passed to every ReadNextRecord
            // call and to EndReadRecords.
            var recordsId = _Atol.getParamString(AtolTlvParser.LIBFPTR_PARAM_RECORDS_ID);
            var result = new StringBuilder();
            // ReadNextRecord returning 0 means a record is loaded, and any other value ends the
            // loop. Each record's name, raw value, tag number and original type go to ParseTLV
            // with 0 as its second argument, and the text is appended in read order. A document
            // with no records yields an empty string.
            while (AtolTlvParser.ReadNextRecord(_Atol, recordsId) == 0)
            {
                result.Append(AtolTlvParser.ParseTLV(_Atol, 0,
                     _Atol.getParamString(AtolTlvParser.LIBFPTR_PARAM_TAG_NAME),
                     _Atol.getParamByteArray(Constants.LIBFPTR_PARAM_TAG_VALUE),
                     _Atol.getParamInt(Constants.LIBFPTR_PARAM_TAG_NUMBER),
                     _Atol.getParamInt(AtolTlvParser.LIBFPTR_PARAM_RECORD_ORIG_TYPE)));
            }
            // EndReadRecords and close run only when the loop ends normally; an exception thrown
            // by the parser skips both.
            AtolTlvParser.EndReadRecords(_Atol, recordsId);

            _Atol.close();

            return result.ToString();
        }
        /// <summary>
        /// Открыть чек
        /// </summary>
        /// <param name="checkType">Тип чека</param>
        /// <param name="kkmPrint">Данные для печати</param>
        public void OpenCheck(CheckType checkType, KkmPrint kkmPrint, bool IsElectronicCheck, KkmInfo kkmInfo)
        {
            var email = kkmPrint.Email;

            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, 52);
            _Atol.queryData();

            string fnSerial = _Atol.getParamString(65895);

            // !!! ВНИМАНИЕ !!! Подробно тут объяснено: https://forum-kassa.atol.ru/index.php/topic,3155.0.html
            bool receiptElectronically = (!string.IsNullOrEmpty(email) || !string.IsNullOrEmpty(kkmPrint.Phone)) && IsElectronicCheck;
            // Electronic delivery is requested only when IsElectronicCheck is true and at least
            // one of Email or Phone is non-empty. For example, IsElectronicCheck true with only a
            // phone gives true, and true with neither contact gives false.
            _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY, receiptElectronically);

            // Tag 1125 is sent only when CheckVersion passes for the bounds "5.15.102" and
            // "5.16.0" and the receipt is electronic. The lambda returns 0, so ExecuteCommand
            // never sees a failure code for this step.
            if (_VersionHelper.CheckVersion(kkmInfo, "5.15.102", "5.16.0") && receiptElectronically)
            {
                // !!! ВНИМАНИЕ !!! Метод "Признак расчета в интернет" успешно выполится при наличии дополнения ПОм ФФД-1.2
                // устанавливается тэг 1125
                LoggerModel.Create(LogLevel.Debug, $"Драйвер Atol - выполнения команды: 1125");

                ExecuteCommand(a =>
                {
                    a.setParam(1125, 1);
                    return 0;
                }, "установка тега 1125 - признак расчета в интернете");
            }

            // устанавливается тэг 1187
            if (_VersionHelper.CheckVersion(kkmInfo, "5.15.102", "5.16.0") && !string.IsNullOrEmpty(kkmPrint.StoreURL))
            {
                LoggerModel.Create(LogLevel.Debug, $"Драйвер Atol - выполнения команды: 1187");

                // Uses the same version gate as tag 1125; a null or empty StoreURL skips the tag.
                ExecuteCommand(a =>
                {
                    a.setParam(1187, kkmPrint.StoreURL);
                    return 0;
                }, "установка тега 1187 - адрес сайта");
            }
            
            // Email wins over Phone, so with both set only the email becomes the recipient.
            string receiptRecipient = !string.IsNullOrEmpty(email) ? email : kkmPrint.Phone;

            if (!string.IsNullOrEmpty(receiptRecipient))
            {
                // When the version check passes, either contact is written to tag 1008. Otherwise
                // only an email is written, so a receipt with just a phone sends no recipient on
                // those versions.
                if (_VersionHelper.CheckVersion(kkmInfo, "5.15.102", "5.16.0"))
                    _Atol.setParam(1008, receiptRecipient);
                else
                    if (!string.IsNullOrEmpty(email))
                        _Atol.setParam(1008, email);
            }


            // Income maps to a sale receipt, and every other CheckType value maps to a sale
            // return.
            var operationType = checkType == CheckType.Income
                ? Constants.LIBFPTR_RT_SELL
                : Constants.LIBFPTR_RT_SELL_RETURN;

            _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, operationType);
            // openReceipt consumes all the parameters staged above, including the electronic flag,
            // the tags and the recipient, so they must be set before this call.
            ExecuteCommand(a => a.openReceipt(), "open check");
        }
        /// <summary>
        /// Закрыть чек
        /// </summary>
        public void CloseCheck(bool isOnline)
        {
            // Only CloseReceiptInterruptedException, which comes from error 177, is handled here;
            // every other failure from closeReceipt propagates.
            try
            {
                ExecuteCommand(a => a.closeReceipt(), "close check");
            }
            catch (CloseReceiptInterruptedException)
            {
                var tryCount = 0;
                // checkDocumentClosed is run again on each pass. With five failing checks and a
                // 10-second sleep after each, the loop waits at most about 50 seconds and then
                // goes on to the flag check.
                while (_Atol.checkDocumentClosed() < 0 && tryCount < 5)
                {
                    LoggerModel.Create(LogLevel.Warn, "Драйвер Atol - не удалось закрыть чек: " + _Atol.errorDescription());
                    tryCount++;
                    System.Threading.Thread.Sleep(10*1000);
                }

                // The boolean read from 65644 after the last checkDocumentClosed decides the
                // outcome. False cancels the receipt and throws; true returns normally, the same
                // as a successful close.
                if (!_Atol.getParamBool(65644))
                {
                    _Atol.cancelReceipt();
                    LoggerModel.Create(LogLevel.Warn, "Драйвер Atol - чек не закрыт, исходя из параметра закрытия документа");
                    throw new Exception("Документ не закрылся");
                }
            }
        }
        /// <summary>
        /// Установить имя кассира
        /// </summary>
        /// <param name="cashierName">Имя кассира</param>
        public void SetCachierName(string cashierName)
        {
            // A null or empty name returns before any driver call, so no operator login happens.
            if (string.IsNullOrEmpty(cashierName)) return;

            // Tag 1021 gets the name and 1203 an empty string; operatorLogin consumes both.
            _Atol.setParam(1021, cashierName);
            _Atol.setParam(1203, "");

            // operatorLogin is called directly rather than through ExecuteCommand, so its failures
            // go through HandleCashierError's own rules.
            if (_Atol.operatorLogin() >= 0)
            {
                LoggerModel.Create(LogLevel.Debug, $"Драйвер Atol - кассир установлен: {cashierName}");
            }
            else
            {
                // A failed login does not always throw. HandleCashierError retries connection
                // errors, throws for its listed codes and only logs a warning for the rest.
                HandleCashierError(cashierName);
            }
        }
        /// <summary>
        /// Записать округление суммы чека
        /// </summary>
        /// <param name="totalAmount">Округленная сумма</param>
        public void SetRoundSum(decimal totalAmount)
        {
            // Math.Floor rounds toward negative infinity, e.g. 123.45 becomes 123 and -1.5 becomes
            // -2.
            var roundedSum = Math.Floor(totalAmount);

            // A total that is already whole, such as 123.00, sends nothing; otherwise the floored
            // value is sent as the receipt total.
            if (totalAmount != roundedSum)
            {
                _Atol.setParam(Atol.Drivers10.Fptr.Constants.LIBFPTR_PARAM_SUM, (double)(float)roundedSum);
                _Atol.receiptTotal();
            }
        }

        public decimal ValidateCheckSum(decimal amountCalc)
        {
            // Data type 15 is the same query GetFNDocNum uses; here the receipt sum is read from
            // its result.
            _Atol.setParam(Atol.Drivers10.Fptr.Constants.LIBFPTR_PARAM_DATA_TYPE, 15);
            ExecuteCommand(a => a.queryData(), "queryData (ValidateCheckSum)");

            var result = (decimal)_Atol.getParamDouble(Atol.Drivers10.Fptr.Constants.LIBFPTR_PARAM_RECEIPT_SUM);

            // A difference above one unit in either direction throws, and a difference of exactly
            // one passes. For example, a calculated 100.00 against a device 101.00 returns 101.00,
            // while 101.50 throws.
            if (Math.Abs(amountCalc - result) > decimal.One)
            {
                LoggerModel.Create(LogLevel.Debug, $"Драйвер Atol - расчетная сумма чека: {amountCalc}, отличается от расчета полученного из драйвера {result}");

                throw new Exception("Неверная сумма чека, повтор печати");
            }

            // The device's sum is returned, not amountCalc.
            return result;
        }


        /// <summary>
        /// Печать штриход кода, используется для плательщика НДС
        /// </summary>
        /// <param name="data">Данные для печати штрих кода</param>
        public void PrintQrCode(string data)
        {
            // The QR code is printed centred at scale 5. printBarcode is called directly, so a
            // failed print raises no exception here.
            _Atol.setParam(Constants.LIBFPTR_PARAM_BARCODE, data);
            _Atol.setParam(Constants.LIBFPTR_PARAM_BARCODE_TYPE, Constants.LIBFPTR_BT_QR);
            _Atol.setParam(Constants.LIBFPTR_PARAM_ALIGNMENT, Constants.LIBFPTR_ALIGNMENT_CENTER);
            _Atol.setParam(Constants.LIBFPTR_PARAM_SCALE, 5);
            _Atol.printBarcode();
        }

        public void ClearMarkingCodesForTablesFN()
        {
            // noRepeat=true means a connection error throws DeviceIsNotConnected instead of
            // reconnecting and clearing again.
            ExecuteCommand(a => a.clearMarkingCodeValidationResult(), "clear marking codes for tables FN", true);
        }

        /// <summary>
        /// Зарегистрировать товар в чеке.
        /// В ФФД 1.2 данная функция регистрирует только обычные товары, предметы расчета - 1, 2, 11, 12, 14, 15, 16.
        /// Маркированные товары и акцизные товары таким способом регистрировать нельзя, будет ошибка 401.
        /// </summary>
        /// <param name="kkmInfo">Информация о ККТ</param>
        /// <param name="item">Товарная строка</param>
        /// <param name="price">Цена за единицу товара</param>
        /// <param name="itemCount">Количество товара</param>
        /// <param name="industryInfo">Отраслевой реквизит в формате TLV. Обязателен для товарной группы МИ. Необязателен в остальных случаях</param>
        public void RegiesterCheckItem(KkmInfo kkmInfo, OrderItem item, decimal price, decimal itemCount, bool isFullPrepayment = false, byte[] industryInfo = null)
        {
            // Name, price and quantity are staged as the first registration parameters; the
            // decimal values are converted to double for the driver.
            _Atol.setParam(Constants.LIBFPTR_PARAM_COMMODITY_NAME, item.Name);
            _Atol.setParam(Constants.LIBFPTR_PARAM_PRICE, (double)price);
            _Atol.setParam(Constants.LIBFPTR_PARAM_QUANTITY, (double)itemCount);
            // For FfdVersion 120 and above, tag 2108 follows the same whole-versus-fractional rule
            // as 65851 in BeginMarkinCodeValidation. For example, itemCount 2 sets 0 and itemCount
            // 0.5 sets 11.
            if (kkmInfo.FfdVersion >= 120)
            {
                if (itemCount % 1 == 0)
                {
                    _Atol.setParam(2108, 0);
                }
                else
                    _Atol.setParam(2108, 11);
            }
            // The tax type comes from getNdsTaxEnumValue, so it depends on both the firmware
            // version check and isFullPrepayment.
            _Atol.setParam(Constants.LIBFPTR_PARAM_TAX_TYPE, getNdsTaxEnumValue(kkmInfo, item.Nds, isFullPrepayment));
            // Tag 1214 gets 1 when isFullPrepayment is true and 4 otherwise.
            var paymentMethodType = isFullPrepayment ? 1 : 4;
            _Atol.setParam(1214, paymentMethodType);

            // With PaymentObject left at Default, tag 1212 is 2 for excisable items and 1 for
            // others. Any other enum value is sent as its numeric value.
            if (item.PaymentObject == EnPaymentObject.Default)
            {
                if (item.IsExcisable) 
                {
                    _Atol.setParam(1212, 2);
                } else
                {
                    _Atol.setParam(1212, 1);
                }
            }
            else
            {
                _Atol.setParam(1212, (uint) item.PaymentObject);
            }

            // Наложить отраслевой реквизит
            // https://online.atol.ru/files/Fisklaid_fz54_fz-29_mod.pdf стр 40
            // https://forum-kassa.atol.ru/index.php/topic,3256.0.html пример работы с тегом
            if (industryInfo != null && industryInfo.Length != 0)
            {
                // Tag 1260 is attached only when industryInfo has bytes; both null and empty
                // arrays are skipped.
                ExecuteCommand(a =>
                {
                    a.setParam(1260, industryInfo);
                    return 0;
                }, "setParam");
            }

            // noRepeat=true means that after a connection error the item is not registered again
            // after reconnecting. DeviceIsNotConnected is thrown instead, so this retry path
            // cannot send a line twice.
            ExecuteCommand(a => a.registration(), "register item", true);
        }
        /// <summary>
        /// Записать пришедшую сумму
        /// </summary>
        /// <param name="cashAmount">Сумма наличной оплаты</param>
        /// <param name="cachlessAmount">Сумма оплаты картой</param>
        /// <param name="prepaymentAmount">Сумма необходимая для расчета кэшбэком</param>
        public void WriteCheckTotals(decimal cashAmount, decimal cachlessAmount, decimal prepaymentAmount)
        {
            // Each positive amount becomes its own payment command, in the order cash, electronic,
            // prepayment, and zero or negative amounts are skipped. For example, (50, 0, 10)
            // issues two payments totalling 60.
            if (cashAmount > decimal.Zero)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, Constants.LIBFPTR_PT_CASH);
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, (double)cashAmount);
                ExecuteCommand(a => a.payment(), "payment cash");
            }

            if (cachlessAmount > decimal.Zero)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, Constants.LIBFPTR_PT_ELECTRONICALLY);
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, (double)cachlessAmount);
                ExecuteCommand(a => a.payment(), "payment cashless");
            }

            // A failure in one payment throws through ExecuteCommand, and any later payments in
            // this method are then not sent.
            if (prepaymentAmount > decimal.Zero)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_TYPE, 2);
                _Atol.setParam(Constants.LIBFPTR_PARAM_PAYMENT_SUM, (double)prepaymentAmount);
                ExecuteCommand(a => a.payment(), "payment prepaid");
            }
        }
        /// <summary>
        /// Загрузить логотип
        /// </summary>
        /// <param name="clicheFullPath">Полный путь к логотипу</param>
        public void LoadClicheImage(string clicheFullPath)
        {
            // The sequence is clear, upload, then two writeDeviceSetting calls. Each step throws
            // through ExecuteCommand, so a failed upload leaves picture memory cleared and the
            // settings unchanged.
            ExecuteCommand(a => a.clearPictures(), nameof(IFptr.clearPictures));

            // The file path and 65685 are staged just before uploadPictureMemory, which consumes
            // them.
            _Atol.setParam(65585, clicheFullPath);
            _Atol.setParam(65685, 100d);
            ExecuteCommand(a => a.uploadPictureMemory(), nameof(IFptr.uploadPictureMemory));
            // pictureNumber is read after the upload and embedded in setting 189's value, e.g.
            // picture 3 gives "¶3,center¶".
            var pictureNumber = _Atol.getParamInt(Constants.LIBFPTR_PARAM_PICTURE_NUMBER);

            _Atol.setParam(65650, 189);
            _Atol.setParam(65651, $"¶{pictureNumber},center¶");
            ExecuteCommand(a => a.writeDeviceSetting(), nameof(IFptr.writeDeviceSetting));

            // Setting 190 is then written with an empty string. Each writeDeviceSetting uses the
            // 65650/65651 pair staged just before it.
            _Atol.setParam(65650, 190);
            _Atol.setParam(65651, "");
            ExecuteCommand(a => a.writeDeviceSetting(), nameof(IFptr.writeDeviceSetting));
        }

        #endregion

        #region ВСПОМОГАТЕЛЬНЫЕ ФУНКЦИИ

        /// <summary>
        /// Обработка ошибки подключения для KKM_TYPE_ATOL.
        /// Переподключается и повторяет команду, если canRetry=true.
        /// </summary>
        /// <param name="errorCode">Код ошибки</param>
        /// <param name="retryCmd">Команда для повтора после переподключения</param>
        /// <param name="canRetry">Можно ли повторить после переподключения</param>
        /// <returns>true если ошибка обработана (ревот выполнен), false если ошибка не относится к подключению</returns>
        /// <exception cref="DeviceIsNotConnected">Выбрасывается если переподключение или повтор не удались</exception>
        private bool TryHandleConnectionError(ref int errorCode, Func<IFptr, int> retryCmd, bool canRetry)
        {
            // Only codes 1 through 4 count as connection errors. Any other code returns false, and
            // the caller then maps it itself.
            if (errorCode != 1 &&
                errorCode != 2 &&
                errorCode != 3 &&
                errorCode != 4)
                return false;

            // With canRetry set, the connection is rebuilt through TryConnect and the failed
            // command is run once more, and a non-negative result counts as success. If TryConnect
            // itself fails, its own noRepeat commands throw DeviceIsNotConnected.
            if (canRetry)
            {
                LoggerModel.Create(LogLevel.Debug, $"Драйвер Atol - ошибка подключения, попытка повтора");
                TryConnect();
                if (retryCmd(_Atol) >= 0) return true;
                errorCode = _Atol.errorCode();
            }

            // Reached when a retry is not allowed or the repeated command fails. Because it throws
            // instead of returning false, a connection error never reaches the code mapping in
            // ExecuteCommand.
            throw new DeviceIsNotConnected();
        }

        /// <summary>
        /// The two-argument form leaves noRepeat false, which allows one reconnect and retry on
        /// connection errors.
        /// </summary>
        private void ExecuteCommand(Func<IFptr, int> cmd, string cmdName)
        {
            ExecuteCommand(cmd, cmdName, false);
        }

        private void ExecuteCommand(Func<IFptr, int> cmd, string cmdName, bool noRepeat)
        {
            // cmd is the full action to run. For setParam lambdas that return 0 the error path
            // below is never entered.
            var result = cmd(_Atol);

            if (result < 0)
            {
                // Error mapping uses the driver's errorCode, not the negative value cmd returned.
                var errorCode = _Atol.errorCode();

                // A true result means the command succeeded after reconnecting, so the method
                // returns without throwing.
                if (TryHandleConnectionError(ref errorCode, cmd, !noRepeat))
                    return;

                // Each remaining known code maps to an exception type that callers catch. For
                // example, 177 becomes CloseReceiptInterruptedException for CloseCheck and
                // CancelCheck, 73 becomes SessionNotOpenException for PrintReport, and 401 becomes
                // MarkingCodeValidationInProcessException for WriteMarkingCodeNewFfd.
                if (errorCode == 68)
                    throw new ToLongSessionException();

                if (errorCode == 44)
                    throw new Exception("Драйвер Atol - В ККМ закончилась бумага. Замените бумагу для продолжения печати");

                if (errorCode == 12)
                    throw new InvalidModeException(cmdName);

                // Codes 67, 69 and 82 share AnotherCheckOpenException, which carries the code so
                // callers can tell them apart.
                if (errorCode == 67 ||
                    errorCode == 69 ||
                    errorCode == 82)
                    throw new AnotherCheckOpenException(errorCode);

                if (errorCode == 80)
                    throw new ReturnInvaludSumException();

                if (errorCode == 27)
                    throw new InvalidCommandLengthException();

                if (errorCode == 177)
                    throw new CloseReceiptInterruptedException();

                if (errorCode == 73)
                    throw new SessionNotOpenException();

                if (errorCode == 401)
                    throw new MarkingCodeValidationInProcessException();

                // Any unmapped code ends here. The message holds the return value, the error code,
                // the driver's description and cmdName.
                throw new Exception($"Драйвер Atol - ошибка {result} {errorCode}: {_Atol.errorDescription()} ({cmdName})");
            }
        }

        private void HandleCashierError(string cashierName)
        {
            // Code and description are captured before any retry. The log lines below are reached
            // only when no retry has thrown, so they report the original failure.
            var errorCode = _Atol.errorCode();
            var errorDesc = _Atol.errorDescription();

            // Connection errors are retried once with operatorLogin; a failed retry throws
            // DeviceIsNotConnected from inside TryHandleConnectionError.
            if (TryHandleConnectionError(ref errorCode, a => a.operatorLogin(), true))
            {
                LoggerModel.Create(LogLevel.Debug, $"Драйвер Atol - кассир установлен после повтора: {cashierName}");
                return;
            }

            // These eleven codes are grouped as hardware errors and make login failure fatal by
            // raising DeviceIsNotConnected. Any other code is logged as a warning and the method
            // returns normally.
            bool isHardwareError = errorCode == 44 ||
                                   errorCode == 45 ||
                                   errorCode == 46 ||
                                   errorCode == 47 ||
                                   errorCode == 114 ||
                                   errorCode == 150 ||
                                   errorCode == 132 ||
                                   errorCode == 165 ||
                                   errorCode == 179 ||
                                   errorCode == 180 ||
                                   errorCode == 181;

            if (isHardwareError)
            {
                LoggerModel.Create(LogLevel.Error, $"Драйвер Atol - аппаратная ошибка при установке кассира: код {errorCode}, {errorDesc}");
                throw new DeviceIsNotConnected();
            }

            LoggerModel.Create(LogLevel.Warn,
                $"Драйвер Atol - ошибка установки кассира: код {errorCode}, {errorDesc}, кассир: '{cashierName}'. Продолжаем без кассира");
        }

        public void AdditionalTags(KkmPrint kkmPrint)
        {
            // указание часового пояса тегом 1011
            ExecuteCommand(a =>
            {
                // Tag 1011 gets the value from getTimeZoneEnumValue, so a null or unmapped
                // TimeZone sends 0. The lambda returns 0, so this ExecuteCommand cannot fail on a
                // return code.
                a.setParam(1011, getTimeZoneEnumValue(kkmPrint.TimeZone));
                return 0;
            }, "установка тега 1011 - часовой пояс");
        }

        /// <summary>
        /// Собрать значения TLV для списка старых платежей
        /// </summary>
        /// <param name="payments">Данные для оплат старыми платежами</param>
        /// <returns>Байтовый массив из платежей</returns>
        public byte[] CollectOldPayments(OldPayment[] payments)
        {
            // One TLV is built per payment and kept in input order. An empty array returns an
            // empty byte array, and a null array throws NullReferenceException in the foreach.
            List<byte[]> payments1081 = new List<byte[]>();
            foreach (OldPayment payment in payments)
            {
                // тег 1082
                ExecuteCommand(a => a.utilFormTlv(), "utilFormTlv");
                // The payment's Sum, converted to double, and its Type, Id and Info are staged as
                // separate parameters. These lambdas return 0, so none of them fails through
                // ExecuteCommand.
                ExecuteCommand(a =>
                {
                    a.setParam(65565, (double)payment.Sum);
                    return 0;
                }, "setParams|1082");
                ExecuteCommand(a =>
                {
                    a.setParam(65938, payment.Type);
                    return 0;
                }, "setParams|1236");
                ExecuteCommand(a =>
                {
                    a.setParam(65939, payment.Id);
                    return 0;
                }, "setParams|1237");
                ExecuteCommand(a =>
                {
                    a.setParam(65940, payment.Info);
                    return 0;
                }, "setParams|1238");
                // payment() goes through ExecuteCommand, so a failure throws and aborts the whole
                // collection with no partial result returned.
                ExecuteCommand(a => a.payment(), "setParams|payment");

                ExecuteCommand(a => a.utilFormTlv(), "utilFormTlv");
                // tlv1235 holds the bytes produced by the preceding utilFormTlv. They become the
                // value of a second TLV built just below.
                byte[] tlv1235 = _Atol.getParamByteArray(Constants.LIBFPTR_PARAM_TAG_VALUE);

                ExecuteCommand(a => a.utilFormTlv(), "utilFormTlv");
                ExecuteCommand(a =>
                {
                    a.setParam(65564, 10);
                    return 0;
                }, "setParams|1235");
                ExecuteCommand(a =>
                {
                    a.setParam(65624, tlv1235);
                    return 0;
                }, "setParam");
                ExecuteCommand(a => a.utilFormTlv(), "utilFormTlv");

                // The outer TLV for this payment is read after the final utilFormTlv and appended
                // to the list.
                byte[] bytes = _Atol.getParamByteArray(Constants.LIBFPTR_PARAM_TAG_VALUE);
                payments1081.Add(bytes);
            }

            // объединение всех значения тега 1081 в один и его возвращение
            return CombineTLVs(payments1081);
        }

        #region Сбор массива байт, из переданных в кассу общепринятых TLV

        /// <summary>
        /// Собрать массива байтов, из имеющихся TLV
        /// </summary>
        /// <param name="tlvs">Входящие TLV</param>
        /// <returns>Массив байтов</returns>
        private byte[] CombineTLVs(List<byte[]> tlvs)
        {
            // Concatenates the arrays in list order with no separator, e.g. [A,B] and [C] give
            // [A,B,C]; an empty list gives an empty array.
            using (MemoryStream combinedStream = new MemoryStream())
            {
                foreach (byte[] tlv in tlvs)
                {
                    combinedStream.Write(tlv, 0, tlv.Length);
                }

                return combinedStream.ToArray();
            }
        }

        #endregion

        /// <summary>
        /// Передача данных для включения режима проверки чека разрешительного режима (ФФД 1.2)
        /// </summary>
        /// <param name="item">Строка чека</param>
        /// <returns>tv данные для разрешительного режима</returns>
        public byte[] PermissiveMode(OrderItem item)
        {
            // Stays null when the item has no Uuid, so callers get null rather than an empty
            // array.
            byte[] data = null;

            var value1265 = item.Uuid;

            // Three fixed values and the item's Uuid are staged between two utilFormTlv calls, and
            // the TLV read afterwards is the return value.
            if (!string.IsNullOrEmpty(value1265))
            {
                ExecuteCommand(a => a.utilFormTlv(), "utilFormTlv");

                ExecuteCommand(a =>
                {
                    a.setParam(1262, "030");
                    return 0;
                }, "setParam");

                ExecuteCommand(a =>
                {
                    a.setParam(1263, "21.11.2023");
                    return 0;
                }, "setParam");

                ExecuteCommand(a =>
                {
                    a.setParam(1264, "1944");
                    return 0;
                }, "setParam");

                ExecuteCommand(a =>
                {
                    a.setParam(1265, value1265);
                    return 0;
                }, "setParam");

                ExecuteCommand(a => a.utilFormTlv(), "utilFormTlv");

                // tlv данные для идентификации чека
                data = _Atol.getParamByteArray(Constants.LIBFPTR_PARAM_TAG_VALUE);
            }
            else
            {
                // Only a debug message is written in this case; the item is not rejected here.
                LoggerModel.Create(LogLevel.Debug, $"Драйвер Atol - (ФФД 1.2) отсутствует UUID кода маркированного товара: {item.MarkingCode}");
            }

            return data;
        }


        /// <summary>
        /// Записть кода маркированного товара
        /// </summary>
        /// <param name="item">Объект товарной строки</param>
        /// <param name="kkmInfo">Информация о ккм</param>
        public void WriteMarkingCode(OrderItem item, KkmInfo kkmInfo)
        {
            // The scanned code is passed through KKMHelper.MarkCode before either path uses it.
            var mark = KKMHelper.MarkCode(item.MarkingCode);

            // Versions of 120 and above take the validation flow; lower versions only stage the
            // code as bytes.
            if (kkmInfo.FfdVersion >= 120)
            {
                // Режим 2 (Полная проверка КМ) предназначен для проверки всех поставляемых на рынок маркированных товаров, которые требуют обязательной передачи кода маркировки или кода идентификации в чеке ККТ.
                // Режим 1 (Частичная проверка КМ) предназначен для проверки выборочного ассортимента маркированных товаров. Режим рекомендуется только для товаров, которые не требуют обязательной передачи кода маркировки или кода идентификации в чеке ККТ. В данном режиме при проверке доступна информация только о VID товара.
                WriteMarkingCodeNewFfd(item, mark);
            }
            else
            {
                WriteMarkingCodeOldFfd(mark);
            }
        }

        /// <summary>
        /// Записать код маркированного товара для нового ФФД (версия 1.2).
        /// Для различных кодов маркировки необходимо указывать разные наборы параметров. Подробную информацию можно прочитать в руководствах по форматам кодов маркировки, опубликованных соответствующими ГС1.
        /// https://towt.ru/sozdanie-prilozhenij-dlya-proizvodstva-i-import-a-sereznoj-alkogolnoj-produkcii/
        /// http://fgis.gost1.ru/fgiseais/enp-ws/Info.jsp
        /// https://support.atol.ru/support/solutions/articles/43000578901
        /// </summary>
        /// <param name="item">Товар</param>
        /// <param name="mark">Код маркировки</param>
        private void WriteMarkingCodeNewFfd(OrderItem item, string mark)
        {
            // Status 2 is sent with every validation request and staged again after acceptance.
            uint markCodeValidationStatus = 2;

            LoggerModel.Create(LogLevel.Debug, $"Драйвер Atol - (ФФД 1.2) запуск проверки кода маркированного товара: {mark}, наименование товара: {item.Name}, количество товара: {(double)item.Count}, цена товара: {(double)item.Price}");
            // If a previous validation is still running (error 401), it is cancelled and
            // validation started once more; a second 401 propagates.
            try
            {
                BeginMarkinCodeValidation(item, mark, markCodeValidationStatus);
            }
            catch (MarkingCodeValidationInProcessException)
            {
                // Возможно старая проверка не завершена, принудительно завершаем её, начинаем новую
                ExecuteCommand(a => a.cancelMarkingCodeValidation(), nameof(IFptr.cancelMarkingCodeValidation));
                BeginMarkinCodeValidation(item, mark, markCodeValidationStatus);
            }



            // Polling runs up to 100 status queries 100 ms apart, about 10 seconds in total, and
            // stops as soon as the flag read from 65850 is true.
            bool hasResponce = false;
            // Ожидать ответ максимум 10 сек
            for (int i = 0; i < 100; i++)
            {
                ExecuteCommand(a => a.getMarkingCodeValidationStatus(), nameof(IFptr.getMarkingCodeValidationStatus));
                hasResponce = _Atol.getParamBool(65850);
                if (hasResponce)
                    break;
                Thread.Sleep(100);
            }

            // With no answer inside the polling window the method throws before acceptMarkingCode,
            // so the code is neither accepted nor staged.
            if (!hasResponce)
                throw new Exception("Драйвер Atol - (ФФД 1.2) превышен таймаут ожидания данных из Честного знака по маркированному товару");

            // 15 is the only result the code treats as a pass. It is logged at Debug; any other
            // value is logged at Error and leads to the layout retry below.
            uint markCodeValidationResult = _Atol.getParamInt(65886);

            if (markCodeValidationResult != 15)
            {
                LoggerModel.Create(LogLevel.Error, $"Драйвер Atol - (ФФД 1.2) завершена проверка маркированного товара через Честный знак, код товара: {mark}, результат проверки: {markCodeValidationResult}");
            }
            else
            {
                LoggerModel.Create(LogLevel.Debug, $"Драйвер Atol - (ФФД 1.2) завершена проверка маркированного товара через Честный знак, код товара: {mark}, результат проверки: {markCodeValidationResult}");
            }

            if (markCodeValidationResult != 15)
            {
                // Ошибка, предположительно связанная с раскладкой приходит только при вводе в русской раскладке
                // Пытаемся заменить русские буквы на латинские и повторить проверку
                if (HttpServer.ContainsBothCyrillicAndLatin(mark, HttpServer.EnumLanguage.Latin))
                {
                    // The first two branches only log the converted code; mark and the result are
                    // left unchanged.
                    LoggerModel.Create(LogLevel.Error, $"Драйвер Atol - (ФФД 1.2) SCANNER_BUG нет возможности заменить символы в маркированном коде, т.к. найдены символы кириллицы, результат после конвертирования: {HttpServer.ReplaceCyrillicWithLatin(mark, HttpServer.CyrillicToLatinMap)}");
                }
                else if (!HttpServer.ContainsBothCyrillicAndLatin(mark, HttpServer.EnumLanguage.Cyrillic))
                {
                    LoggerModel.Create(LogLevel.Error, $"Драйвер Atol - (ФФД 1.2) SCANNER_BUG нет возможности заменить символы в маркированном коде, т.к. не найдено ни одного русского символа, результат после конвертирования: {HttpServer.ReplaceCyrillicWithLatin(mark, HttpServer.CyrillicToLatinMap)}");
                }
                else
                {
                    // Only when neither HttpServer check stops it is the mark rewritten through
                    // CyrillicToLatinMap. It is then validated again with the same
                    // cancel-and-restart handling and 10-second polling.
                    string replacedMark = HttpServer.ReplaceCyrillicWithLatin(mark, HttpServer.CyrillicToLatinMap);
                    LoggerModel.Create(LogLevel.Debug, $"Драйвер Atol - (ФФД 1.2) SCANNER_BUG попытка заменить код товара из-за проблем выбора раскладки клавиатуры, результат конвертирования: {replacedMark}");
                    try
                    {
                        BeginMarkinCodeValidation(item, replacedMark, markCodeValidationStatus);
                    }
                    catch (MarkingCodeValidationInProcessException)
                    {
                        // Возможно старая проверка не завершена, принудительно завершаем её, начинаем новую
                        ExecuteCommand(a => a.cancelMarkingCodeValidation(), nameof(IFptr.cancelMarkingCodeValidation));
                        BeginMarkinCodeValidation(item, replacedMark, markCodeValidationStatus);
                    }

                    for (int i = 0; i < 100; i++)
                    {
                        ExecuteCommand(a => a.getMarkingCodeValidationStatus(), nameof(IFptr.getMarkingCodeValidationStatus));
                        hasResponce = _Atol.getParamBool(65850);
                        if (hasResponce)
                            break;
                        Thread.Sleep(100);
                    }

                    if (!hasResponce)
                        throw new Exception("Драйвер Atol - (ФФД 1.2) SCANNER_BUG превышен таймаут ожидания данных из Честного знака по маркированному товару");

                    // The retry's result replaces the original, and the replaced mark becomes the
                    // one staged, whether or not the new result is 15.
                    markCodeValidationResult = _Atol.getParamInt(65886);

                    mark = replacedMark;


                    LoggerModel.Create(LogLevel.Debug, $"Драйвер Atol - (ФФД 1.2) SCANNER_BUG завершение проверки кода маркировки, результат: {markCodeValidationResult}");
                }

            }

            // Подтвердить код
            // Вызывается только после успешной проверки кода.
            //Если код успешно прошел проверку, но не вызвать данный метод, то товар зарегистрирован без
            //кода.
            //Данный метод может вернуть ошибку 401 – «Идет проверка кода маркировки». Несмотря на код ошибки,
            //действие выполнится успешно.
            ExecuteCommand(a => a.acceptMarkingCode(), nameof(IFptr.acceptMarkingCode));

            // After acceptance the mark, status and result are staged again on _Atol, so the next
            // command that reads them gets the final values, including a replaced mark.
            _Atol.setParam(65760, mark);
            _Atol.setParam(65852, 0);
            _Atol.setParam(65846, markCodeValidationStatus);
            _Atol.setParam(65886, markCodeValidationResult);
        }

        /// <summary>
        /// Записать код маркированного товара для старого ФФД (версия 1.1)
        /// </summary>
        /// <param name="mark">Код маркированного товра</param>
        private void WriteMarkingCodeOldFfd(string mark)
        {
            // Keeps only the low byte of each UTF-16 code unit, e.g. "AB" encodes to 41 00 42 00
            // and becomes 41 42. Characters above U+00FF lose their high byte, and the result
            // length equals the string's char count.
            byte[] unicodeBytes = Encoding.Unicode.GetBytes(mark);
            byte[] ansiBytes = new byte[unicodeBytes.Length / 2];
            for (int i = 0; i < unicodeBytes.Length / 2; i++)
                ansiBytes[i] = unicodeBytes[i * 2];
            LoggerModel.Create(LogLevel.Debug, $"Драйвер Atol - (ФФД <= 1.1) маркированный товар, код товара: {mark}, длинна кода: {ansiBytes.Length}");
            // The code is staged as raw bytes, and no validation or acceptance command runs on
            // this path.
            _Atol.setParam(65760, ansiBytes);
            _Atol.setParam(65826, 0);
        }

        /// <summary>
        /// Начать проверку маркированного товара через Честный знак (ФФД 1.2)
        /// </summary>
        /// <param name="item">Товар</param>
        /// <param name="mark">Команда маркировки товара</param>
        /// <param name="status">Состояние проверки</param>
        private void BeginMarkinCodeValidation(OrderItem item, string mark, uint status)
        {
            // Stages the code, status, quantity and unit for beginMarkingCodeValidation.
            // item.Count decides both the quantity and the whole-versus-fractional unit, e.g. 1
            // gives 0 and 0.25 gives 11.
            _Atol.setParam(65826, 256);
            _Atol.setParam(65760, mark);  // код маркированного товара
            _Atol.setParam(65846, status); // код проверки
            _Atol.setParam(Constants.LIBFPTR_PARAM_QUANTITY, (double)item.Count); // 1023
            // Можно указать атрибут количества предмета расчета
            //• 0 – штука (единица);
            //• 11 – граммы.
            if (item.Count % 1 == 0)
            {
                _Atol.setParam(65851, 0);
            }
            else
                _Atol.setParam(65851, 11);
            _Atol.setParam(65845, true);
            _Atol.setParam(65852, 0);
           
            // Error 401 surfaces as MarkingCodeValidationInProcessException, which
            // WriteMarkingCodeNewFfd catches to cancel and restart.
            ExecuteCommand(a => a.beginMarkingCodeValidation(), nameof(IFptr.beginMarkingCodeValidation));


        }
        /// <summary>
        /// Отрезать чек
        /// </summary>
        public void CutCheck()
        {
            // cut() is called directly rather than through ExecuteCommand, so its result is not
            // checked and a failed cut raises no exception.
            _Atol.setParam(Constants.LIBFPTR_PARAM_CUT_TYPE, 0);
            _Atol.cut();
        }
        /// <summary>
        /// Получить номер текущей смены
        /// </summary>
        /// <returns>Номер смены</returns>
        public int GetSessionNumber()
        {
            // This is the same data type 0 query IsCheckOpen uses; the shift number is read from
            // it and cast from uint to int.
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, 0);
            _Atol.queryData();
            return (int)_Atol.getParamInt(Constants.LIBFPTR_PARAM_SHIFT_NUMBER);
        }
        /// <summary>
        /// Распечатать отчет о закрытии смены
        /// </summary>
        /// <param name="closeSession">Закрыть ли смену</param>
        /// <param name="isElectronically">true - электронный формат, false - бумажный</param>
        public void PrintReport(bool closeSession, bool isElectronically)
        {
            // Report type 0 is used when closeSession is true and 1 otherwise; 65749 carries
            // isElectronically into the report command.
            _Atol.setParam(65749, isElectronically);
            _Atol.setParam(Constants.LIBFPTR_PARAM_REPORT_TYPE, closeSession ? 0 : 1);
            // checkDocumentClosed runs only after report succeeds, and errors from either command
            // go through the ExecuteCommand mapping.
            try
            {
                ExecuteCommand(a => a.report(), nameof(IFptr.report));

                ExecuteCommand(a => a.checkDocumentClosed(), "checkDocumentClosed");
            }
            catch (SessionNotOpenException)
            {
                // Only SessionNotOpenException (error 73) is swallowed: the user is notified
                // through QueueNotifyHandler and the method returns, while other exceptions
                // propagate.
                AppSettings.QueueNotifyHandler("Смена закрыта, снятие отчёта невозможно");
                LoggerModel.Create(LogLevel.Debug, "Драйвер Atol - смена уже закрыта (нет открытой смены)");
                return;
            }
        }
        /// <summary>
        /// Печать чека по номеру ФД
        /// </summary>
        /// <param name="fd">Номер печатаемого документа</param>
        public bool RepeatCheckByNumber(int fd)
        {
            // Report type 7 is run with fd as the document number.
            _Atol.setParam(Constants.LIBFPTR_PARAM_REPORT_TYPE, 7);
            _Atol.setParam(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER, fd);

            // Every exception, including DeviceIsNotConnected from a failed reconnect, is logged
            // and turned into a false result.
            try
            {
                ExecuteCommand(a => a.report(), nameof(IFptr.report));
            }
            catch (Exception e)
            {
                LoggerModel.Create(LogLevel.Error, $"Драйвер Atol - ошибка печати чека: {e.Message}");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Взять регистрационный номер ККТ из ФН
        /// </summary>
        /// <returns>Регистрационный номер ККТ</returns>
        private string GetRnKkm()
        {
            // Queried once through fnQueryData and cached. An empty string from the device is
            // cached too; only null triggers a new query.
            if (_RnKKm == null)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, 9);
                _Atol.fnQueryData();
                _RnKKm = _Atol.getParamString(1037);
            }

            return _RnKKm;
        }
        /// <summary>
        /// Взять заводской номер ККТ
        /// </summary>
        /// <returns>Заводской номер ККТ</returns>
        private string GetKkmSerialNumber()
        {
            // Same caching as GetRnKkm, but the value comes from a data type 16 queryData rather
            // than an FN query.
            if (_KkmSerialNumber == null)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, 16);
                _Atol.queryData();
                _KkmSerialNumber = _Atol.getParamString(Constants.LIBFPTR_PARAM_SERIAL_NUMBER);
            }

            return _KkmSerialNumber;
        }
        /// <summary>
        /// Взять последний номер ФД из ФН
        /// </summary>
        /// <returns>Последний номер фискального документа</returns>
        private string GetFNDocNum()
        {
            // Not cached, because the last document number changes with each document. It is
            // returned as a string, which GetLastDocument passes to setParam.
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, 15);
            _Atol.queryData();
            return _Atol.getParamInt(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER).ToString();
        }
        /// <summary>
        /// Взять заводской номер ФН
        /// </summary>
        /// <returns>Заводской номер ФН</returns>
        private string GetFnSerialNumber()
        {
            // Same caching as GetRnKkm, using FN data type 2.
            if (_FnSerialNumber == null)
            {
                _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, 2);
                _Atol.fnQueryData();
                _FnSerialNumber = _Atol.getParamString(Constants.LIBFPTR_PARAM_SERIAL_NUMBER);
            }

            return _FnSerialNumber;
        }


        /// <summary>
        /// Обёртка для readNextRecord, использующая ПЕРЕДАННЫЙ fptr.
        ///
        /// Логика такова, что пока возвращается 0 - то считываются записи,
        /// при 1 - записи закончились, эту функцию вызывать не нужно, нужно вызвать EndReadRecords, для завершения всех действий.
        /// Когда будет 1, в var set будет храниться готовая строка
        ///
        /// </summary>
        /// <param name="fptr">driver</param>
        /// <param name="recordsID">var from getRecords (beginReadRecords)</param>
        /// <returns>0 - если чтение записей еще не завершено (далее должен закрыться блок while - в котором вызывается) и 1 если вызов readNextRecord закончен, в данном случае var set уже будет создан и из него возможен вывод на печать, далее обработку этой команды нужно полностью закрыть возвратом EndReadRecords </returns>
        private int readNextRecord(IFptr fptr, string recordsID)
        {
            // Stages the records id and reads the next record. Any exception is logged and
            // reported as -1, which a loop testing for 0 treats as the end.
            try
            {
                fptr.setParam(65764, recordsID); // TAG_RECORDS_ID

                return fptr.readNextRecord();
            }
            catch (Exception ex)
            {
                LoggerModel.Create(LogLevel.Error, $"test> Драйвер Atol - критическая ошибка, невозможно считать следующую строку: {ex}");
                return -1;
            }
        }

        /// <summary>
        /// Получить фискальные данные
        /// </summary>
        /// <returns>Фискальные данные</returns>
        public CheckFiscalData CollectFiscalData()
        {
            // The identifiers come from the cached getters, so only the first call on an instance
            // queries the device for them.
            var result = new CheckFiscalData
            {
                RnKkm = GetRnKkm(),
                ZN = GetKkmSerialNumber(),
                FN = GetFnSerialNumber()
            };
            // FN data type 4 supplies FD, FP and DateTime, and then type 6 supplies the receipt
            // and shift numbers. Each group of reads must follow its own query.
            _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, 4);
            _Atol.fnQueryData();

            result.FD = (int)_Atol.getParamInt(Constants.LIBFPTR_PARAM_DOCUMENT_NUMBER);
            result.FP = _Atol.getParamString(65626);
            result.DateTime = _Atol.getParamDateTime(Constants.LIBFPTR_PARAM_DATE_TIME);

            _Atol.setParam(Constants.LIBFPTR_PARAM_FN_DATA_TYPE, 6);
            _Atol.fnQueryData();

            result.CheckNo = (int)_Atol.getParamInt(Constants.LIBFPTR_PARAM_RECEIPT_NUMBER);
            result.SessionNo = (int)_Atol.getParamInt(Constants.LIBFPTR_PARAM_SHIFT_NUMBER);

            return result;
        }
        /// <summary>
        /// Открыть денежный сундук
        /// </summary>
        public void OpenDrawer() => ExecuteCommand(a => a.openDrawer(), "open drawer");
        /// <summary>
        /// Открыть нефискальный чек
        /// </summary>
        public void OpenNonFiscal()
        {
            // 65572 is set to false before beginNonfiscalDocument, the same value
            // StartPrintCheckCorrection stages before opening its receipt.
            _Atol.setParam(65572, false);
            ExecuteCommand(a => a.beginNonfiscalDocument(), "begin doc");
        }
        /// <summary>
        /// Закрыть нефискальный чек
        /// </summary>
        public void CloseNonFiscal()
        {
            ExecuteCommand(a => a.endNonfiscalDocument(), "end doc");
        }
        /// <summary>
        /// Получить количество знаков в строке чека
        /// </summary>
        /// <returns>Количество знаков в строке</returns>
        public int GetCharLineLength()
        {
            // Data type 47 is queried for font 1, and the line width is read from 65601.
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, 47);
            _Atol.setParam(Constants.LIBFPTR_PARAM_FONT, 1);
            _Atol.queryData();

            var result = (int)_Atol.getParamInt(65601);

            // A zero answer falls back to 36 characters; any other value, e.g. 48, is kept as is.
            if (result == 0)
                result = 36;

            return result;
        }
        /// <summary>
        /// Печатать строку
        /// </summary>
        /// <param name="caption">Строка для печати</param>
        /// <param name="align">Выравнивание</param>
        /// <param name="bold">Жирный</param>
        /// <param name="isLarge">Большой</param>
        public void PrintString(string caption, KKmPrintStringAlign align, bool bold, bool isLarge = false)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_TEXT, caption);

            // Any alignment other than Center or Right prints left-aligned.
            switch (align)
            {
                case KKmPrintStringAlign.Center:
                    _Atol.setParam(Constants.LIBFPTR_PARAM_ALIGNMENT, Constants.LIBFPTR_ALIGNMENT_CENTER);
                    break;
                case KKmPrintStringAlign.Right:
                    _Atol.setParam(Constants.LIBFPTR_PARAM_ALIGNMENT, Constants.LIBFPTR_ALIGNMENT_RIGHT);
                    break;
                default:
                    _Atol.setParam(Constants.LIBFPTR_PARAM_ALIGNMENT, Constants.LIBFPTR_ALIGNMENT_LEFT);
                    break;
            }

            // isLarge drives the font number and the flags 65540 and 65541 together, so all three
            // switch at once.
            _Atol.setParam(Constants.LIBFPTR_PARAM_FONT, isLarge ? FONT_LARGE : FONT_NORMAL);
            _Atol.setParam(65540, isLarge);
            _Atol.setParam(65541, isLarge);
            _Atol.setParam(65537, 1);
            ExecuteCommand(a => a.printText(), "print text");
        }

        /// <summary>
        /// Начать печать чека коррекции
        /// </summary>
        /// <param name="kkmPrint">Данные для печати</param>
        public void StartPrintCheckCorrection(KkmPrint kkmPrint)
        {
            // CorrectionDate must be set; .Value on an empty nullable throws
            // InvalidOperationException before any driver call.
            var correctionDateTime = kkmPrint.CorrectionDate.Value;
            var cashierName = kkmPrint.CashierName;

            //Не открывать чек, а печатать его
            _Atol.setParam(65572, false);
            // A cashier is logged in only when a name is given, and SetCachierName may throw
            // DeviceIsNotConnected.
            if (!string.IsNullOrEmpty(cashierName))
                SetCachierName(cashierName);

            //Установка УТ
            _Atol.setParam(1177, "самостоятельная операция"); //чек коррекции - самостоятельная операция //1177
            // Tag 1178 is whole seconds since the Unix epoch, truncated to int, e.g. one day after
            // the epoch gives 86400. The DateTime is used as given, with no time zone conversion.
            _Atol.setParam(1178, (int)((correctionDateTime) - new DateTime(1970, 1, 1)).TotalSeconds); // 1178 - дата указания коррекции 
            // A null CorrectionDocNumber falls back to "1".
            _Atol.setParam(1179, kkmPrint.CorrectionDocNumber ?? "1"); // документ основания для коррекции // 1179

            // utilFormTlv packs the staged 1177, 1178 and 1179 into the TLV read as attribut,
            // which is then attached as tag 1174.
            ExecuteCommand(a => a.utilFormTlv(), "utilFormTlv");

            byte[] attribut = _Atol.getParamByteArray(Constants.LIBFPTR_PARAM_TAG_VALUE); 

            // IsReturn selects receipt type 9; otherwise the type is 7.
            if (kkmPrint.IsReturn)//Тип коррекции
                _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, 9);
            else
                _Atol.setParam(Constants.LIBFPTR_PARAM_RECEIPT_TYPE, 7);

            _Atol.setParam(1173, 0); // самостоятельно//1173
            _Atol.setParam(1174, attribut); //1174

            //Открываем чек
            ExecuteCommand(a => a.openReceipt(), nameof(IFptr.openReceipt));
        }

        /// <summary>
        /// Закончить печатать чек коррекции
        /// </summary>
        /// /// <param name="isCash">Сумма оплаты как наличная</param>
        public void EndCheckCorrection(decimal amount, bool isCash)
        {
            // Tax type 6 is the same value getNdsTaxEnumValue returns for an unrecognised rate.
            // receiptTax runs before closeReceipt, and both throw through ExecuteCommand.
            _Atol.setParam(Constants.LIBFPTR_PARAM_TAX_TYPE, 6);
            _Atol.setParam(65570, 0);
            //Закрываем чек
            ExecuteCommand(a => a.receiptTax(), nameof(IFptr.receiptTax));
            ExecuteCommand(a => a.closeReceipt(), nameof(IFptr.closeReceipt));
        }

        public KkmInfo DeviceInfo()
        {
            // The two data type 2 queries differ only in 65609 (0, then 1) and read the same
            // output 65604, giving the firmware version and then the configuration version. Each
            // read must follow its own queryData.
            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, 2);
            _Atol.setParam(65609, 0);
            _Atol.queryData();

            var firmwareVersion = _Atol.getParamString(65604);

            _Atol.setParam(Constants.LIBFPTR_PARAM_DATA_TYPE, 2);
            _Atol.setParam(65609, 1);
            _Atol.queryData();

            var configurationVersion = _Atol.getParamString(65604);

            // The FN query for the FFD version stages 65622 = 9 and reads tag 1209. Elsewhere,
            // FfdVersion of 120 or more selects the FFD 1.2 paths.
            _Atol.setParam(65622, 9); 
            
            _Atol.fnQueryData();

            uint ffdVersion = _Atol.getParamInt(1209); // 1209 тег, который можно посмотреть только через fnQueryData

            LoggerModel.Create(LogLevel.Debug,
                $"Драйвер Atol - версия прошивки: {firmwareVersion}, версия ФФД: {ffdVersion}, версия конфигурации: {configurationVersion}");

            return new KkmInfo
            {
                FirmwareVersion = firmwareVersion,
                ConfigurationVersion = configurationVersion,
                FfdVersion = ffdVersion, // 1209
                AtolVersion = _Atol.version(),
            };
        }
        public void cashOutcome(decimal paymentAmount)
        {
            // The amount goes through LIBFPTR_PARAM_SUM as a double. cashOutcome and cashIncome
            // are called directly, so their results are not checked.
            _Atol.setParam(Constants.LIBFPTR_PARAM_SUM, (double)paymentAmount);
            _Atol.cashOutcome();
        }
        public void cashIncome(decimal paymentAmount)
        {
            _Atol.setParam(Constants.LIBFPTR_PARAM_SUM, (double)paymentAmount);
            _Atol.cashIncome();
        }

        #endregion

        #region Вспомогательные функции

        private int getTimeZoneEnumValue(int? timeZone)
        {
            // Zones 2 through 12 map to one less, e.g. 3 gives 2 and 12 gives 11; null, 1, 13 or
            // any other value gives 0.
            if (timeZone.HasValue && timeZone == 2)
                return 1;

            if (timeZone.HasValue && timeZone == 3)
                return 2;

            if (timeZone.HasValue && timeZone == 4)
                return 3;

            if (timeZone.HasValue && timeZone == 5)
                return 4;

            if (timeZone.HasValue && timeZone == 6)
                return 5;

            if (timeZone.HasValue && timeZone == 7)
                return 6;

            if (timeZone.HasValue && timeZone == 8)
                return 7;

            if (timeZone.HasValue && timeZone == 9)
                return 8;

            if (timeZone.HasValue && timeZone == 10)
                return 9;

            if (timeZone.HasValue && timeZone == 11)
                return 10;

            if (timeZone.HasValue && timeZone == 12)
                return 11;

            return 0;
        }

        private int getNdsTaxEnumValue(KkmInfo kkmInfo, int? nds, bool isFullPrepayment)
        {
            // The rate is adjusted by CheckVersion with bounds "5.15.102" and "5.17.0". When it
            // fails, 22 is sent as 20; when it passes, 20 is sent as 22. The same input can
            // therefore map to different tax types depending on firmware.
            if (!_VersionHelper.CheckVersion(kkmInfo, "5.15.102", "5.17.0"))
            {
                nds = nds == 22 ? 20 : nds;
            }
            else
            {
                nds = nds == 20 ? 22 : nds;
            }


            // Each known rate has one value for full prepayment and another otherwise, e.g. 10
            // gives 4 with isFullPrepayment and 2 without. 0 gives 5 in both cases.
            switch (nds)
            {
                case 5:
                    return isFullPrepayment ? 11 : 9;
                case 7:
                    return isFullPrepayment ? 12 : 10;
                case 10:
                    return isFullPrepayment ? 4 : 2;
                case 20:
                    return isFullPrepayment ? 8 : 7;
                case 22:
                    return isFullPrepayment ? 14 : 13;
                case 0:
                    return 5;
            }

            // A null rate or any rate not listed, e.g. 18, gives 6.
            return 6;
        }


        #endregion

    }
}
