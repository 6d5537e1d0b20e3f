/*
 * Coordinates a fiscal register (KKM), a cashless payment terminal, a marking-code checker and an
 * optional agent that drives a blank printer and sends events. Register calls are serialized by
 * _kkmLock and terminal calls by _paymentLock, so each device runs one operation at a time while
 * the two devices can work in parallel. The constructor only selects the payment device, and Init
 * must be called afterwards to reach the register. When the register connection is lost, the
 * reference is cleared, KkmStateChanged is raised, and a background thread retries TryInitKkm
 * every five seconds until it succeeds.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading;
using System.Xml;

using KKMLib.FairMark;
using KKMLib.FairMark.Models;
using KKMLib.KKM;
using KKMLib.Models;
using KKMLib.Payment;
using KKMLib.Printer;
using NLog;
using KKMCommon.Messages;
using KKMCommon.Models;
using System.Collections.Generic;
using System.Xml.XPath;

namespace KKMLib.Logic
{
    /// <summary>
    /// Expected lifecycle: construct, optionally SetAgent, call Init, use, then Dispose, which
    /// releases the register and stops any reconnect loop.
    /// </summary>
    public class DeviceManager : IDisposable
    {
        /// <summary>
        /// Raised after every cashless payment or return, whether it succeeded or failed, and also
        /// by TestEventPaymentCompleted.
        /// </summary>
        public delegate void d_PaymentCompletedHandler(ProcessPaymentResponse response);
        public event d_PaymentCompletedHandler ePaymentCompleted;
        /// <summary>
        /// Raised with null arguments after Init, on connection loss and when the reconnect thread
        /// finishes; subscribers read HasKkm or GetKkmInfo to learn the new state.
        /// </summary>
        public event EventHandler KkmStateChanged;
        /// <summary>
        /// Re-raised from the register's own event, but only for orders that IsFiscalCheck accepts.
        /// </summary>
        public event EventHandler<PrintArgs> CheckPrintComplete;
        /// <summary>
        /// Forwarded from the payment device's ReinitializationRequired event with the same sender
        /// and arguments.
        /// </summary>
        public event EventHandler RestartApp;
        // В параллельном потоке. Требуется инициализация вне конструктора, чтобы иметь возможность создавать объект
        // без обращения к устройству
        private Thread _ReconnectThread;
        // В параллельном потоке, дублирует методы этого же класса!
        public readonly ServiceCheckPrinter ServiceCheckPrinter = new ServiceCheckPrinter();
        // В параллельном потоке
        private readonly CheckUniqControl _CheckUniqControl = new CheckUniqControl();
        /// <summary>
        /// May stay null; blank printing and shift-close events are then skipped.
        /// </summary>
        private Agent _Agent;
        /// <summary>
        /// Null while the register is disabled, after a failed initialization or after a connection
        /// loss, until the reconnect thread assigns a new device.
        /// </summary>
        private KKM.KKMDevice KKM;
        private Payment.IPaymentDevice PaymentDevice;
        private IMarkChecker _MarkChecker;
        private readonly object _kkmLock = new object();
        private readonly object _paymentLock = new object();
        private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Refreshed only by a successful TryInitKkm; GetKkmInfo queries the device directly and
        /// does not update this field.
        /// </summary>
        public KkmInfo _kkmInfoCache = null;
        // Состояние/результат последней попытки проведения платежа
        // Отображается на странице статистики www/payment-status
        public PaymentProccesingObject PaymentStatusLastOperation { get; set; } = new PaymentProccesingObject(0M, false, Models.EnumStatus.Nothing, Models.EnumStatus.Nothing, null, "");
        /// <summary>
        /// Touches only the payment terminal choice, so the object can be created without
        /// contacting the register; an unknown terminal type throws here.
        /// </summary>
        public DeviceManager()
        {
            UpdatePaymentDevice();
        }

        public void SetAgent(Agent agent)
        {
            _Agent = agent;
        }

        public Agent GetAgent()
        {
            return _Agent;
        }

        /// <summary>
        /// Any exception during setup leaves KKM null, queues a notification and starts the
        /// reconnect loop instead of propagating, and KkmStateChanged is raised on both paths.
        /// </summary>
        public void Init()
        {
            try
            {
                LoggerModel.Create(LogLevel.Debug, "ККМ менеджер устройств - старт инициализации");
                _CheckUniqControl.Init();
                _MarkChecker = new MarkChecker(10_000);
                TryInitKkm();
            }
            catch (Exception exc)
            {
                KKM = null;
                AppSettings.QueueNotifyHandler(string.Format("Ошибка ККМ. {0}", exc.Message));
                LoggerModel.Create(LogLevel.Error, string.Format("ККМ менеджер устройств - ошибка ККМ: {0}", exc));
                StartReconnectThread();
            }
            KkmStateChanged?.Invoke(this, null);
        }
        /// <summary>
        /// Reads the integer setting on every access, so a changed setting takes effect at the next
        /// UpdatePaymentDevice call.
        /// </summary>
        public PaymentDeviceType PaymentDeviceType => (PaymentDeviceType)AppSettings.GlobalParameters.PaymentDeviceType;

        public void UpdatePaymentDevice()
        {
            // Each known type gets a fresh device instance; any other value throws, which the
            // constructor passes on to its caller.
            switch (PaymentDeviceType)
            {
                case PaymentDeviceType.Sberbank:
                    PaymentDevice = new SberbankPaymentDevice();
                    break;
                case PaymentDeviceType.Arcus:
                    PaymentDevice = new ArcusPaymentDevice();
                    break;
                case PaymentDeviceType.Inpass:
                    PaymentDevice = new InpassPaymentDevice();
                    break;
                default:
                    throw new Exception("Не существует выбранного устройства безнальных платежей");
            }
            // The handler is attached to the new instance so a terminal asking for
            // reinitialization triggers an application restart through RestartApp.
            PaymentDevice.ReinitializationRequired += (o, e) =>
            {
                RestartApp?.Invoke(o, e);
            };
        }

        public void Dispose()
        {
            KKM?.Dispose();
            // Aborting the loop prevents it from assigning a new register after disposal.
            _ReconnectThread?.Abort();
        }

        /// <summary>
        /// Инициализация или переподключение к ККМ
        /// </summary>
        private void TryInitKkm()
        {
            // When the register is disabled, KKM and the cache keep their current values, so on
            // first use KKM stays null and Init still reports success.
            if (AppSettings.GlobalParameters.KkmDisabled)
            {
                return;
            }
            // проверка на то, что все закрыто
            if (KKM != null)
            {
                KKM.Dispose();
                KKM = null;
            }

            // If construction fails, the exception reaches Init's catch block or makes the
            // reconnect loop sleep and try again.
            KKMDevice kkm = new KKMDevice();
            kkm.CheckPrintComplete += (o, e) =>
            {
                // отправлять смену только на фискальные чеки
                if (IsFiscalCheck(e.Order))
                {
                    CheckPrintComplete?.Invoke(o, e);
                }
                else
                {
                    LoggerModel.Create(LogLevel.Debug, $"ККМ менеджер устройств - чек не является фискальным, данные не отправляются в СУ: {e.Order?.OrderNo}");
                }
            };
            KKM = kkm;
            _kkmInfoCache = KKM.DeviceInfo();
        }

        /// <summary>
        /// Печать чека по его номеру ФД
        /// </summary>       
        public void ProcessCheckByFD(PrintCheckByFD request)
        {            
            // Runs without _kkmLock and assumes a connected register.
            KKM.RepeatCheckByNumber(request.FD);            
        }

        /// <summary>
        /// Проверка кодов маркировки для продаваемых НЕ фармацевтических товаров
        /// </summary>        
        public List<ResponseCode> CheckCodes(CheckMarkingCodes request)
        {                       
            // Each invalid input raises a plain Exception rather than returning an empty list.
            if (request == null)
            {
                throw new Exception($"CheckCodes: request = null {request}");
            }
            if (string.IsNullOrWhiteSpace(request.code))
            {
                throw new Exception($"CheckCodes: code пустой или null {request}");
            }
            if (_MarkChecker == null)
            {
                throw new Exception("_MarkChecker не инициализирован");
            }
            // Blocks the caller until the async check finishes; ConfigureAwait(false) keeps the
            // continuation off any captured synchronization context, so waiting here does not
            // deadlock on a UI thread.
            var fullCheckResult = _MarkChecker.CheckAsync(request.code).ConfigureAwait(false).GetAwaiter().GetResult();            
            return fullCheckResult;
        }

        /// <summary>
        /// Tries the print once; if another check is open or the session is too long, it prints a
        /// second time outside the try block, so exceptions from the retry reach the caller.
        /// </summary>
        public void ProcessKKMPrintNoFiscalData<T>(TemplateValues a_values, T a_template)
        {
            lock (_kkmLock)
            {
                try
                {
                    KKM.TextPrinter.PrintCheckMultilineTemplate(a_values, a_template);
                    return;
                }
                catch (AnotherCheckOpenException ex)
                {
                    LoggerModel.Create(LogLevel.Warn, $"ККМ менеджер устройств - ошибка печати многострочного текста (AnotherCheckOpenException): {ex}");
                    // Cancels the check left open on the device so the retry can start a new
                    // document.
                    KKM.CancelCurrentCheck();
                    //не требует переподключения, обработать флоу как обычно
                }
                catch (ToLongSessionException)
                {
                    LoggerModel.Create(LogLevel.Warn, $"ККМ менеджер устройств - ошибка печати многострочного текста (ToLongSessionException)");
                    //не требует переподключения, обработать флоу как обычно
                }
                catch (DeviceIsNotConnected)
                {
                    LoggerModel.Create(LogLevel.Error, $"ККМ менеджер устройств - ошибка печати многострочного текста (DeviceIsNotConnected)");
                    // Connection loss: the reference is cleared and the reconnect loop started
                    // before rethrowing, so later calls see HasKkm false until reconnection
                    // succeeds.
                    KKM = null;
                    KkmStateChanged?.Invoke(this, null);
                    StartReconnectThread();
                    throw;
                    // проверено. приложение при этом не перезапускается. Но, т.к. это ошибка связи с фп, то
                    // после отлавливания исключения нужно переподключиться
                }

                // The single retry, reached only after AnotherCheckOpenException or
                // ToLongSessionException.
                KKM.TextPrinter.PrintCheckMultilineTemplate(a_values, a_template);
            }
        }

        /// <summary>
        /// Same retry pattern as ProcessKKMPrintNoFiscalData, with a duplicate guard first; a null
        /// return means nothing fiscal was produced or the request was a duplicate.
        /// </summary>
        public CheckFiscalData ProcessKKmOrder(KkmPrint order, bool isPrintUTMQR = false)
        {
            lock (_kkmLock)
            {
                LoggerModel.Create(LogLevel.Info, $"ККМ менеджер устройств - старт операции с чеком, номер: {order.OrderId}, код заказа: {order.OrderNo}, сумма заказа: {order.TotalAmount}, скидка: {order.DiscountAmount}, признак фискального чека: {order.IsFiscal}, является операцией возврата: {order.IsReturn}, содержит уникальный неповторяемый ID: {!string.IsNullOrEmpty(order.UniqCode)}, содержит ли данные для печати: {!string.IsNullOrEmpty(order.TestPrint)}, является пречеком: {order.IsPrecheck}");
                //запрашиваем по уникальному id
                if (order.UniqCode != null && _CheckUniqControl.IsDuplicate(order.UniqCode))
                {
                    //отмена чека если уже пришел запрос на этот id
                    LoggerModel.Create(LogLevel.Warn, $"ККМ менеджер устройств - защита от дубликатов чеков - обнаружен дубликат: {order.UniqCode}");
                    // The open check on the device is cancelled and nothing is printed for the
                    // repeated request.
                    KKM.CancelCurrentCheck();
                    return null;
                }
                try
                {
                    return ProcessKKmOrderIn(order, isPrintUTMQR);
                }
                catch (AnotherCheckOpenException ex)
                {
                    LoggerModel.Create(LogLevel.Warn, $"ККМ менеджер устройств - в процессе работы с чеком возникла ошибка: {ex}");
                    KKM.CancelCurrentCheck();
                }
                catch (ToLongSessionException)
                {
                    LoggerModel.Create(LogLevel.Warn, $"ККМ менеджер устройств - в процессе работы с чеком возникла ошибка (ToLongSessionException)");
                    // Prints a report with session closing enabled, ending the over-long shift
                    // before the order is retried.
                    KKM.PrintReport(true, order.CashierName);
                }
                catch (DeviceIsNotConnected)
                {
                    LoggerModel.Create(LogLevel.Error, $"ККМ менеджер устройств - в процессе работы с чеком возникла ошибка (DeviceIsNotConnected)");
                    KKM = null;
                    KkmStateChanged?.Invoke(this, null);
                    StartReconnectThread();
                    throw;//проверено, 1с падает в ошибку но с подтверждением. Работает после переподключения
                }

                // Retry after either recoverable exception; a second failure propagates out of the
                // lock.
                return ProcessKKmOrderIn(order, isPrintUTMQR);
            }
        }

        /// <summary>
        /// The field check allows only one loop at a time, and the field is cleared when the loop
        /// ends so a later connection loss can start a new one.
        /// </summary>
        private void StartReconnectThread()
        {
            if (_ReconnectThread != null)
            {
                return;
            }
            _ReconnectThread = new Thread((_) =>
            {
                // Each failed attempt waits 5000 ms; the loop has no attempt limit and ends only
                // when TryInitKkm returns without throwing, including when the register is
                // disabled.
                while (true)
                {
                    try
                    {
                        LoggerModel.Create(LogLevel.Debug, $"ККМ менеджер устройств - перезапуск потока");
                        TryInitKkm();
                        break;
                    }
                    catch
                    {
                        Thread.Sleep(5000);
                    }
                };
                KkmStateChanged?.Invoke(this, null);
                _ReconnectThread = null;
            });
            _ReconnectThread.Start();
        }

        /// <summary>
        /// Asks the device under the lock on each call instead of using _kkmInfoCache; returns null
        /// while there is no register.
        /// </summary>
        public KkmInfo GetKkmInfo()
        {
            lock (_kkmLock)
            {
                if (KKM == null)
                {
                    return null;
                }
                return KKM.DeviceInfo();
            }
        }

        /// <summary>
        /// Печать чека
        /// </summary>
        /// <param name="order">Модель чека, переданная со стороны 1С</param>
        /// <returns>Не null данные о печати фискального чека</returns>
        private CheckFiscalData ProcessKKmOrderIn(KkmPrint order, bool isPrintUTMQR = false)
        {
            if (isPrintUTMQR)
            {
                // Needs a QR object and at least one line; only the first line's text is printed
                // with the QR.
                if (order.QR != null && order.Lines != null && order.Lines.Length > 0)
                {
                    KKM.TextPrinter.PrintCheckMultiline(order.QR.Text, order.QR.Data, order.Lines[0].Text);
                }
                else
                {
                    LoggerModel.Create(LogLevel.Error, $"ККМ менеджер устройств - нет данных для печати УТМ QR");
                }
                return null;
            }
            else if (order.IsTextMessage)
            {
                KKM.PrintTextMessage(order);                
                return null;
            }
            else if (!string.IsNullOrEmpty(order.TestPrint))
            {
                LoggerModel.Create(LogLevel.Debug, $"ККМ менеджер устройств - получена задача для печати отчетных данных через фискальный принтер");                
                KKM.TextPrinter.PrintCheckMultiline(order.TestPrint);
                return null;
            }
            else
            {
                CheckFiscalData fd = null;
                // Проверяем тут для типа ККМ Спарк драйвер-2
                if (AppSettings.GlobalParameters.KkmDriver == 2 && TemplateHelper.GetBlankCheckType().Template == XmlTemplate.Dubai)
                {
                    var typedCheck = BlankConfig.GetFromString(TemplateHelper.GetBlankCheckType().Content);
                    var products = order.Items
                        .Select(x => new ProductInfo
                        {
                            Name = x.Name,
                            Price = Math.Round(x.Price, 2),
                            Count = x.Count
                        })
                        .ToArray();
                    var itemForPrintOrder = new PrintOrderBlank
                    {
                        PrinterName = "",
                        OrderNo = order.OrderNo,
                        OperatorName = order.CashierName,
                        DiscountAmount = Math.Round(order.DiscountAmount, 2),
                        Products = products,
                        ApplyTime = DateTime.Now,
                        Currency = " AED",
                        AdditionalPrint = order.AdditionalPrint
                    };
                    // Return orders get a fixed header text; sales leave the header unset.
                    if (order.IsReturn)
                    {
                        itemForPrintOrder.header = "RETURN (يعود)";

                    }
                    // The cashless receipt text goes to the footer only when it is non-empty.
                    if (order.CashlessPaymentCheck != null && order.CashlessPaymentCheck != "")
                    {
                        itemForPrintOrder.footer = order.CashlessPaymentCheck;
                    }
                    var prepare = PrintOrderBlankExtension.GetTemplateValues(itemForPrintOrder, false, false, false, true);
                    // Without an agent the blank print is skipped, but the register call below
                    // still runs.
                    if (_Agent != null)
                    {
                        _Agent.GetBlankPrinter().Print(prepare, typedCheck, AppSettings.GlobalParameters.PrinterName, itemForPrintOrder.OrderNo);
                    }
                    KKM.PrintTermoprinterOrderProcess(order);
                }
                else if (AppSettings.GlobalParameters.KkmDriver == 2 && TemplateHelper.GetBlankCheckType().Template == XmlTemplate.Kazakhstan)
                {
                    var typedCheck = BlankConfig.GetFromString(TemplateHelper.GetBlankCheckType().Content);
                    var products = order.Items
                        .Select(x => new ProductInfo
                        {
                            Name = x.Name,
                            Price = Math.Round(x.Price, 2),
                            Count = x.Count
                        })
                        .ToArray();
                    var itemForPrintOrder = new PrintOrderBlank
                    {
                        PrinterName = "",
                        OrderNo = order.OrderNo,
                        OperatorName = order.CashierName,
                        DiscountAmount = Math.Round(order.DiscountAmount, 2),
                        Products = products,
                        ApplyTime = DateTime.Now,
                        Currency = " ₸",
                        AdditionalPrint = order.AdditionalPrint
                    };
                    // TenderedAmount is copied only when positive, so a zero or negative value
                    // keeps the blank's default.
                    if (order.TenderedAmount > 0)
                    {
                        itemForPrintOrder.TenderedAmount = order.TenderedAmount;
                    }
                    if (order.IsReturn)
                    {
                        itemForPrintOrder.header = "ҚАЙТАРУ";

                    }
                    if (order.CashlessPaymentCheck != null && order.CashlessPaymentCheck != "")
                    {
                        itemForPrintOrder.footer = order.CashlessPaymentCheck;
                    }
                    // QR data becomes the barcode and QR text becomes the multiline footer, each
                    // set only if it is non-empty; a missing QR is logged and printing continues.
                    if (order.QR != null) {
                        if (order.QR.Data != null && order.QR.Data != "")
                        {
                            itemForPrintOrder.Barcode = order.QR.Data;
                        }
                        if (order.QR.Text != null && order.QR.Text != "")
                        {
                            itemForPrintOrder.FooterMultiLineText = order.QR.Text;
                        }
                    } else
                    {
                        LoggerModel.Create(LogLevel.Debug, $"ККМ менеджер устройств - не найдена информация о куар");
                    }
                    var prepare = PrintOrderBlankExtension.GetTemplateValues(itemForPrintOrder, false, false, false, true);
                    if (_Agent != null)
                    {
                        _Agent.GetBlankPrinter().Print(prepare, typedCheck, AppSettings.GlobalParameters.PrinterName, itemForPrintOrder.OrderNo);
                    }
                    KKM.PrintTermoprinterOrderProcess(order);
                }
                else if (AppSettings.GlobalParameters.KkmDriver == 2)
                {
                    // Fallback template for driver 2 when neither regional template is selected;
                    // the address appears only on this blank.
                    var typedCheck = BlankConfig.GetFromString(TemplateHelper.GetXmlCheck());
                    var products = order.Items
                        .Select(x => new ProductInfo
                        {
                            Name = x.Name,
                            Price = Math.Round(x.Price, 2),
                            Count = x.Count
                        })
                        .ToArray();
                    var itemForPrintOrder = new PrintOrderBlank
                    {
                        PrinterName = "",
                        OrderNo = order.OrderNo,
                        OperatorName = order.CashierName,
                        DiscountAmount = Math.Round(order.DiscountAmount, 2),
                        Products = products,
                        ApplyTime = DateTime.Now,
                        Currency = "RUR",
                        Address = order.Address,
                        AdditionalPrint = order.AdditionalPrint
                    };
                    if (order.IsReturn)
                    {
                        itemForPrintOrder.header = "Возврат";

                    }
                    if (order.CashlessPaymentCheck != null && order.CashlessPaymentCheck != "")
                    {
                        itemForPrintOrder.footer = order.CashlessPaymentCheck;
                    }
                    var prepare = PrintOrderBlankExtension.GetTemplateValues(itemForPrintOrder, false, false, false, true);
                    if (_Agent != null)
                    {
                        _Agent.GetBlankPrinter().Print(prepare, typedCheck, AppSettings.GlobalParameters.PrinterName, itemForPrintOrder.OrderNo);
                    }

                    KKM.PrintTermoprinterOrderProcess(order);
                }
                else
                {
                    // подготавливаем данные на печать
                    var tiles = JsonConvert.SerializeObject(order);

                    // это новый способ печати всех видов чеков
                    if (IsFiscalCheck(order))
                    {
                        // печать фискального чека
                        fd = order.IsReturn ? KKM.ReturnOrder(order) : KKM.PrintFiscalOrder(order);
                    }
                    // печать нефискального чека
                    else if (string.IsNullOrEmpty(order.utm?.document))
                    {
                        KKM.PrintOrderAsText(order);
                    }
                }

                // отправка УТМ документов на ФНС
                if (!string.IsNullOrEmpty(order.utm?.document))
                {
                    // Register number, shift, check number and time are written into the document
                    // only when a fiscal check was printed; otherwise it is sent unchanged.
                    if (fd != null)
                    {
                        order.utm.document = EditDocument(fd, order.utm.document);
                    }
                    _Agent.StartUtmDocumentCheck(order.utm);
                }

                // Registering last marks the order as done only after every print step succeeded.
                _CheckUniqControl.Register(order.UniqCode);

                return fd;
            }
        }

        /// <summary>
        /// Parses the XML and replaces the text of the first Kassa, Shift, Number and Date element
        /// in the cheque namespace found anywhere in the tree. Missing elements are skipped, and
        /// malformed input makes LoadXml throw. The date is written as year-month-day, a literal T,
        /// then 24-hour time with milliseconds.
        /// </summary>
        public string EditDocument(CheckFiscalData fiscalData, string document)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(document);
            XmlNode kassaNode = doc.SelectSingleNode("//ck:Kassa", GetNamespaceManager(doc));
            if (kassaNode != null)
            {
                kassaNode.InnerText = fiscalData.RnKkm;
            }
            XmlNode shiftNode = doc.SelectSingleNode("//ck:Shift", GetNamespaceManager(doc));
            if (shiftNode != null)
            {
                shiftNode.InnerText = fiscalData.SessionNo.ToString();
            }
            XmlNode NumberNode = doc.SelectSingleNode("//ck:Number", GetNamespaceManager(doc));
            if (NumberNode != null)
            {
                NumberNode.InnerText = fiscalData.CheckNo.ToString();
            }
            XmlNode DateNode = doc.SelectSingleNode("//ck:Date", GetNamespaceManager(doc));
            if (DateNode != null)
            {
                DateNode.InnerText = fiscalData.DateTime.ToString("yyyy-MM-ddTHH:mm:ss.fff");
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// A new manager is built for each query; the ck prefix is the one the XPath expressions in
        /// EditDocument use.
        /// </summary>
        private XmlNamespaceManager GetNamespaceManager(XmlDocument xmlDoc)
        {
            var ns = new XmlNamespaceManager(xmlDoc.NameTable);
            ns.AddNamespace("ns", "http://fsrar.ru/WEGAIS/WB_DOC_SINGLE_01");
            ns.AddNamespace("ck", "http://fsrar.ru/WEGAIS/ChequeV4");
            return ns;
        }

        /// <summary>
        /// Print check
        /// 1. Fiscal (if there is fiscal flag, positive sum, and NOT fully discounted sum)
        /// 2. No fiscal (all other cases)
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        private static bool IsFiscalCheck(KkmPrint order)
        {
            if (!order.IsFiscal)
            {
                return false;
            }
            if (order.TotalAmount > order.DiscountAmount)
            {
                return true;
            }
            return order.Items.Any(x => !string.IsNullOrEmpty(x.MarkingCode));
        }

        /// <summary>
        /// Under _paymentLock, marks the status record as in progress, runs the terminal payment,
        /// maps IsSuccess to Success or Error, then raises ePaymentCompleted with the response.
        /// </summary>
        public ProcessPaymentResponse CashlessPayment(ProcessPaymentRequest req)
        {
            lock (_paymentLock)
            {
                PaymentStatusLastOperation.Update(req.Amount, false, req.Info, EnumStatus.Process, EnumStatus.Process);
                ProcessPaymentResponse resp = PaymentDevice.ProcessPayment(req);
                EnumStatus paymentStatus = EnumStatus.Success;
                if (!resp.IsSuccess)
                {
                    paymentStatus = EnumStatus.Error;
                }
                PaymentStatusLastOperation.UpdatePaymentStatus(paymentStatus, resp);
                ePaymentCompleted?.Invoke(resp);
                return resp;
            }
        }

        /// <summary>
        /// Runs without _kkmLock and assumes a connected register; Success is always true when the
        /// device call returns.
        /// </summary>
        public KKMDocResponse GetLastDocument()
        {
            return new KKMDocResponse()
            {
                Document = KKM.GetLastDocument(),
                Success = true
            };
        }

        /// <summary>
        /// Raises the event with the given response without touching the terminal or
        /// PaymentStatusLastOperation.
        /// </summary>
        public void TestEventPaymentCompleted(ProcessPaymentResponse a_response)
        {
            ePaymentCompleted?.Invoke(a_response);
        }

        /// <summary>
        /// Mirrors CashlessPayment with the return flag set; info is only stored in the status
        /// record, and the terminal receives just the amount.
        /// </summary>
        public ProcessPaymentResponse CashlessReturn(decimal amount, string info = "")
        {
            lock (_paymentLock)
            {
                PaymentStatusLastOperation.Update(amount, true, info, EnumStatus.Process, EnumStatus.Process);
                ProcessPaymentResponse resp = PaymentDevice.ProcessReturn(amount);
                EnumStatus paymentStatus = EnumStatus.Success;
                if (!resp.IsSuccess)
                {
                    paymentStatus = EnumStatus.Error;
                }
                PaymentStatusLastOperation.UpdatePaymentStatus(paymentStatus, resp);
                ePaymentCompleted?.Invoke(resp);
                return resp;
            }
        }

        public void PrintCheckCorrection(KkmPrint order)
        {
            lock (_kkmLock)
            {
                // Logs the whole order as JSON before sending it to the register.
                LoggerModel.Create(LogLevel.Info, $"ККМ менеджер устройств - старт операции с чеком коррекции, data - {JsonConvert.SerializeObject(order)}");
                KKM.PrintCheckCorrection(order);
                LoggerModel.Create(LogLevel.Info, $"ККМ менеджер устройств - завершение операции с чеком коррекции");
            }
        }

        /// <summary>
        /// Prints the register report under the lock, and reads the last document only when the
        /// shift is being closed. Agent and terminal work happens after the lock is released.
        /// Failures while sending or closing the terminal shift are logged and not thrown, but a
        /// register failure propagates and skips the rest.
        /// </summary>
        public void CloseShift(string cashierName, bool a_closeShift = true)
        {
            string lastDoc = null;
            lock (_kkmLock)
            {
                // закрываем смену ККМ
                KKM.PrintReport(a_closeShift, cashierName);

                if (a_closeShift)
                {
                    // запрашиваем последний документ
                    lastDoc = KKM.GetLastDocument();
                }
            }
            // передаем данные в СУ закрытия смены
            if (a_closeShift && _Agent != null && lastDoc != null)
            {
                try
                {
                    _Agent.SendCloseShiftEvent(cashierName, lastDoc, "z_report");
                }
                catch (Exception ex)
                {
                    LoggerModel.Create(LogLevel.Warn, $"ККМ менеджер устройств - ошибка при отправке события закрытия смены: {ex}");
                }
            }

            // закрываем смену на послекассовом
            if (HasPaymentDevice)
            {
                try
                {
                    LoggerModel.Create(LogLevel.Debug, $"ККМ менеджер устройств - начат процесс закрытия смены устройства безналичных платежей");
                    // The terminal report is sent to the agent and printed only when it is
                    // non-empty; PrintTextCheck skips printing if no register is connected.
                    var paymentReport = ClosePaymentShift();
                    if (!string.IsNullOrEmpty(paymentReport))
                    {
                        if (_Agent != null)
                        {
                            _Agent.SendCloseShiftEvent(cashierName, paymentReport, "terminal_report");
                        }
                        PrintTextCheck(paymentReport);
                    }
                }
                catch (Exception ex)
                {
                    LoggerModel.Create(LogLevel.Error, $"ККМ менеджер устройств - при закрытии смены возникла ошибка: {ex}");
                }
            }
        }

        /// <summary>
        /// Adds the default label printer name when needed, then passes the XML to FenlefenWin32.
        /// </summary>
        public void PrintLabelXml(string labelXml)
        {
            var newXml = EnsureLabelPrinterName(labelXml);
            _Logger.Debug("Print xml " + newXml);
            FenlefenWin32.PrintFromXml(newXml);
        }

        /// <summary>
        /// Inserts the configured default printer name into the first options element. Example:
        /// with default L1, '&lt;options copies="1"/&gt;' becomes '&lt;options copies="1"
        /// labelPrinterName="L1"/&gt;'. The input is returned unchanged if the attribute text
        /// already occurs, the default name is empty, no '&lt;options' exists or no '/&gt;' follows
        /// it.
        /// </summary>
        public static string EnsureLabelPrinterName(string xml)
        {
            if (xml.Contains("labelPrinterName=") || string.IsNullOrEmpty(AppSettings.GlobalParameters.DefaultPrinterLabelName))
            {
                return xml;
            }
            string labelName = AppSettings.GlobalParameters.DefaultPrinterLabelName;
            int index = xml.IndexOf("<options");
            if (index == -1)
            {
                return xml;
            }
            int close = xml.IndexOf("/>", index);
            if (close == -1)
            {
                return xml;
            }
            var left = xml.Substring(0, close);
            var right = xml.Substring(close);
            var prop = " labelPrinterName=\"" + labelName + "\"";
            return left + prop + right;
        }

        /// <summary>
        /// Returns the terminal's shift report text; CloseShift treats null or empty as nothing to
        /// send or print.
        /// </summary>
        public string ClosePaymentShift()
        {
            lock (_paymentLock)
            {
                return PaymentDevice.CloseShift();
            }
        }

        public bool HasPaymentDevice => PaymentDevice.HasDriver;

        /// <summary>
        /// Печать безфискального чека, если ККМ не доступна, то это не будет продолжаться
        /// </summary>
        /// <param name="text"></param>
        public void PrintTextCheck(string text, string qr=null)
        {
            lock (_kkmLock)
            {
                if (KKM == null)
                {
                    LoggerModel.Create(LogLevel.Debug, "ККМ менеджер устройств - отсутствует фискальное устройство для печати");
                    return;
                }
                KKM.TextPrinter.PrintCheckMultiline(text, qr);
            }
        }

        public void PrintQrCode(string qr)
        {
            lock (_kkmLock)
            {
                KKM.PrintQrCode(qr);
            }
        }

        /// <summary>
        /// Logs before taking the lock, so the message can appear while another terminal operation
        /// is still running.
        /// </summary>
        public string PrintCashlessReport(bool statisticDetailed)
        {
            LoggerModel.Create(LogLevel.Debug, $"ККМ менеджер устройств - отчет с устройства безнальных платежей, детализация: {statisticDetailed}");
            lock (_paymentLock)
            {
                // Отчет по банку
                return PaymentDevice.PrintStatistic(statisticDetailed);
            }
        }

        /// <summary>
        /// Read without the lock, so the value can change right after it is returned while the
        /// reconnect loop runs.
        /// </summary>
        public bool HasKkm => KKM != null;

        /// <summary>
        /// This and the following register wrappers only serialize access through _kkmLock and
        /// assume KKM is not null.
        /// </summary>
        public void PrintDeleteProducts(ServiceCheckPrintTask message)
        {
            lock (_kkmLock)
            {
                KKM.PrintDeleteProducts(message);
            }
        }

        public void PrintKkmReport(bool closeSession, string cashierName)
        {
            lock (_kkmLock)
            {
                KKM.PrintReport(closeSession, cashierName);
            }
        }

        public void OpenDrawer()
        {
            lock (_kkmLock)
            {
                KKM.OpenDrawer();
            }
        }

        /// <summary>
        /// Opens the terminal's service menu under _paymentLock and returns whatever text the
        /// device gives back.
        /// </summary>
        public string CachlessServiceMenu()
        {
            lock (_paymentLock)
            {
                // Служебное меню
                return PaymentDevice.ServiceMenu();
            }
        }

        public void LoadClicheImage(string clicheFullPath)
        {
            lock (_kkmLock)
            {
                KKM.LoadClicheImage(clicheFullPath);
            }
        }

        /// <summary>
        /// Cash withdrawal and deposit go straight to the register under _kkmLock, with no amount
        /// validation here.
        /// </summary>
        public void cashOutcome(decimal paymentAmount)
        {
            lock (_kkmLock)
            {
                KKM.cashOutcome(paymentAmount);
            }
        }

        public void cashIncome(decimal paymentAmount)
        {
            lock (_kkmLock)
            {
                KKM.cashIncome(paymentAmount);
            }
        }
    }
}
