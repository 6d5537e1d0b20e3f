/*
 * Connects a fiscal device manager to two possible job sources: a message broker (MessageManager,
 * used when IsQueue is set) and a WebSocket server (WebSocketClient, used when IsService is set);
 * both can be active at once. Incoming check, blank, route-sheet, UTM and payment messages are
 * first stored in LocalQueue instances, and each queue's worker reports true when the item is
 * finished or unusable and false when it could not be handled yet, often after a 10-second sleep.
 * A static lock and the _IsProcess flag let only one check or UTM document reach the device at a
 * time. A 30-second timer pulls new documents from the UTM HTTP endpoint and forwards them, and
 * results, logs and shift events go back over whichever transport is configured. Init must run
 * with a non-empty id before anything is subscribed, and Stop tears down the timer, transports and
 * reconnect thread.
 */
using System;
using KKMCommon.Models;
using System.Threading;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Threading.Tasks;
using System.IO;
using System.Xml.Serialization;
using System.Text;

using KKMLib.Printer;
using KKMCommon.Messages;
using KKMCommon.Manager;
using KKMLib.Models;
using Newtonsoft.Json;


namespace KKMLib.Logic
{
    /// <summary>
    /// Lifecycle is: construct with a DeviceManager (this creates the queues and printers), call
    /// Init with the agent id to connect and start UTM polling, then call Stop to release the
    /// timer, transports and reconnect thread.
    /// </summary>
    public class Agent
    {
        /// <summary>
        /// Set only by TryConnect in service mode, and cleared by Stop or by a failed Init; senders
        /// check it for null before each send.
        /// </summary>
        private WebSocketClient _SocketClient = null;
        /// <summary>
        /// Broker connection for queue mode; the Connected property is simply a check of whether
        /// this field is non-null.
        /// </summary>
        private MessageManager _MessageManager = null;
        private string _Id;
        private readonly DeviceManager _DeviceManager;
        /// <summary>
        /// Busy marker for fiscal work; it is set and cleared only while _LockObj is held, around
        /// one device call or UTM send, and a worker that finds it true returns false at once
        /// without sleeping.
        /// </summary>
        private bool _IsProcess;
        /// <summary>
        /// Detail flag of the last cashless statistic print, compared with the next request so that
        /// a repeat of the same kind within a minute is skipped.
        /// </summary>
        private bool _PrintStatisticLastType = false;
        /// <summary>
        /// Starts at tick 0, so the first statistic request is always older than one minute and is
        /// never throttled.
        /// </summary>
        private DateTime _PrintStatisticLastTime = new DateTime(0);
        /// <summary>
        /// True while a payment worker thread runs; ProcessPaymentRequest checks it before starting
        /// another thread, and the worker clears it in its finally block.
        /// </summary>
        private volatile bool _PaymentProcessing = false;
        /// <summary>
        /// Non-null while the reconnect loop is alive, which lets StartReconnectTimer refuse to
        /// start a second loop; the loop clears it when it exits.
        /// </summary>
        private Thread _ReconnectThread;
        private XmlTemplate _XmlTemplate;
        private string _SaveTemplateCheck = "";
        /// <summary>
        /// Created by the parameterless StartUtmDocumentCheck and disposed in Stop.
        /// </summary>
        private Timer _UtmCheckTimer = null;
        /// <summary>
        /// Filled from the /diagnosis response by CheckConnectionAsync; it is empty until the first
        /// successful check and is copied into every UtmData sent back and into check documents in
        /// place of {{FSRAR_ID}}.
        /// </summary>
        private string _utmFsrarId = "";
        /// <summary>
        /// Directory reported by the print-check queue; SaveBugPrintCheckMessage builds its dump
        /// folder by appending "_bug" to this path string.
        /// </summary>
        private readonly string _KkmPathDir = "";
		/// <summary>
		/// One HttpClient is used for every UTM request: diagnosis, listing, fetching, deleting and
		/// posting.
		/// </summary>
		private readonly HttpClient _client;
		
		private readonly BlankPrinter _BlankPrinter;
        private readonly TermoBlankPrinter _TermoBlankPrinter;

        private static readonly NLog.Logger _Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so all Agent instances share it; ProcessOrder, ProcessUTM and
        /// ProcessCloseSession lock it, which serialises device work across agents.
        /// </summary>
        private static readonly object _LockObj = new object();

        /// <summary>
        /// Each queue is bound to its worker method in the constructor; the *Message handlers add
        /// items here and trigger Run.
        /// </summary>
        private readonly LocalQueue<KkmPrint> _PrintCheckQueue;
        private readonly LocalQueue<PrintOrderBlank> _PrintOrderBlankQueue;
        private readonly LocalQueue<PrintRouteSheet> _PrintRouteSheetQueue;
        private readonly LocalQueue<ProcessPaymentResponse> _SendCashlessPaymentResponseQueues;
        private readonly LocalQueue<UtmData> _UtmDataCheckQueue;

        /// <summary>
        /// Mirrors the socket client's status event and is read by ServiceConnected.
        /// </summary>
        private bool m_statusConnected = false;
        /// <summary>
        /// Raised with null arguments after Init, when the reconnect loop ends and whenever the
        /// socket status changes, so listeners re-read Connected and ServiceConnected.
        /// </summary>
        public event EventHandler _QueueStateChanged;

        /// <summary>
        /// Both printers share one BarcodeHelper instance. Every local queue gets its worker here,
        /// and only the payment-response queue gets non-default settings.
        /// </summary>
        public Agent(DeviceManager deviceManager)
        {
            _DeviceManager = deviceManager;
            var BarcodeHelper = new BarcodeHelper();
            this._BlankPrinter = new BlankPrinter(BarcodeHelper);
            this._TermoBlankPrinter = new TermoBlankPrinter(BarcodeHelper);

            _PrintCheckQueue = new LocalQueue<KkmPrint>(ProcessOrder,  null);
            // InitDirectory is called on the print-check queue only; the path it returns is kept
            // for the bug-dump folder.
            _KkmPathDir = _PrintCheckQueue.InitDirectory();          
           
            _PrintOrderBlankQueue = new LocalQueue<PrintOrderBlank>(PrintBlankEvent, null);
            _PrintRouteSheetQueue = new LocalQueue<PrintRouteSheet>(RoutingSheetEvent, null);
            _UtmDataCheckQueue = new LocalQueue<UtmData>(ProcessUTM, null);
            // RepeatTimeout of 1 is the only setting given, and it applies to this queue alone,
            // whose worker sends payment results back.
            _SendCashlessPaymentResponseQueues = new LocalQueue<ProcessPaymentResponse>(SendCashlessPayment, new LocalQueueSettings()
            {
                RepeatTimeout = 1
            });          
            // The client is created once here and kept for the life of the agent; ProcessUTM still
            // checks it for null before each use.
            _client = new HttpClient();

        }

        /// <summary>
        /// Adds the document to the UTM queue and runs it right away; if Run throws, the same
        /// handle is passed to Cancel. This is the same add, run and cancel pattern used by the
        /// other *Message handlers.
        /// </summary>
        public void StartUtmDocumentCheck(UtmData data)
        {
            var q = _UtmDataCheckQueue.Add(data);
            try
            {
                _UtmDataCheckQueue.Run(q);
            }
            catch (Exception)
            {
                _UtmDataCheckQueue.Cancel(q);
            }
        }

        /// <summary>
        /// Starts polling only when EGAIS is enabled and a UTM URL is set. The due time of 0 makes
        /// the first poll fire at once, and later polls follow every 30,000 ms.
        /// </summary>
        public void StartUtmDocumentCheck()
        {
            if(AppSettings.GlobalParameters.IsEGAIS && !string.IsNullOrEmpty(AppSettings.GlobalParameters.UtmUrl))  _UtmCheckTimer = new Timer(CheckNewUtmDocuments, null, 0, 30000);
        }

        /// <summary>
        /// GETs {uri}/diagnosis, where uri falls back to the configured UtmUrl when url is null or
        /// empty. A 200 reply is parsed as UtmDiagnosis XML and its fsrarId is stored for later
        /// documents. Any other status is logged and gives false. Only HttpRequestException and
        /// UriFormatException are turned into false; an XML parse error leaves the method as an
        /// exception, which CheckNewUtmDocuments catches.
        /// </summary>
        public async Task<bool> CheckConnectionAsync(string url = null)
        {
            try
            {
                var uri = string.IsNullOrEmpty(url) ? AppSettings.GlobalParameters.UtmUrl : url;

                HttpResponseMessage response = await _client.GetAsync($"{uri}/diagnosis");
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(UtmDiagnosis));                    
                    UtmDiagnosis result = (UtmDiagnosis)serializer.Deserialize(await response.Content.ReadAsStreamAsync());

                    _utmFsrarId = result.fsrarId;
                    // Inside the 200 branch IsSuccessStatusCode is always true, so this returns
                    // true once the id has been stored.
                    return response.IsSuccessStatusCode;
                }
                else
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"HTTP ошибка запроса utm: {response.StatusCode}");
                    return false;
                }
                
            }
            catch (HttpRequestException e)
            {
                LoggerModel.Create(NLog.LogLevel.Error, $"HTTP ошибка запроса: {e.Message}");
                return false;

            }
            catch (UriFormatException e)
            {
                LoggerModel.Create(NLog.LogLevel.Error, $"Не верный URI формат: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Lists pending documents at {UtmUrl}/opt/out and hands each one to
        /// LoadNewUtmDocumentAsync in sequence. The first document that fails throws and ends this
        /// pass, so the remaining entries wait for the next timer tick. A non-success status and
        /// transport errors both become plain Exceptions.
        /// </summary>
        public async Task CheckNewUtmDocumentsAsync(string url = null)
        {            
            try
            {
                HttpResponseMessage response = await _client.GetAsync($"{AppSettings.GlobalParameters.UtmUrl}/opt/out");
                if (response.IsSuccessStatusCode)
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(UtmDocumentsList));
                    UtmDocumentsList dictionary = (UtmDocumentsList)serializer.Deserialize(await response.Content.ReadAsStreamAsync());
                                        
                    // A list element missing from the XML leaves list null, which means there is
                    // nothing to fetch.
                    if (dictionary.list == null) return;
                    foreach (var d in dictionary.list)
                    {
                        await LoadNewUtmDocumentAsync(d);
                    }                    
                }
                else
                {
                    throw new Exception($"Запрос провален ошибка: {response.StatusCode}");
                }
            }
            catch (HttpRequestException e)
            {
                throw new Exception("HTTP ошибка запроса: " + e.Message, e);
            }
        }

        /// <summary>
        /// Downloads one document by its URL and wraps it in UtmData, with replyId as request_id
        /// and the URL's local path as path. It publishes the result on the NewDocuments route and
        /// deletes the document from UTM afterwards.
        /// </summary>
        public async Task LoadNewUtmDocumentAsync(UtmDocumentUrl doc)
        {            
            try
            {                
                HttpResponseMessage response = await _client.GetAsync($"{doc.url}");
                if (response.IsSuccessStatusCode)
                {
                    var id = new Uri(doc.url).LocalPath;

                    string responseBody = await response.Content.ReadAsStringAsync();
                    UtmData t = new UtmData()
                    {
                        fsrar_id = _utmFsrarId,
                        request_id = doc.replyId,
                        path = new Uri(doc.url).LocalPath,
                        document = responseBody
                    };
                    // Publishing comes before the DELETE, so if publishing throws, the delete is
                    // skipped and the document is still listed on the next poll.
                    SendUTMToOriginQueue("KKM.NewDocuments.POST.v1", t);
                    
                    await _client.DeleteAsync(doc.url);                    
                }
                else
                {                    
                    throw new Exception($"Запрос провален ошибка: {response.StatusCode}");
                }
            }
            catch (HttpRequestException e)
            {
                throw new Exception("HTTP ошибка запроса: " + e.Message, e);
            }
        }

        /// <summary>
        /// Timer callback. Exceptions escaping an async void method would be raised on the thread
        /// pool, so everything is caught and logged here. System.Threading.Timer does not wait for
        /// the previous tick, so a pass longer than 30 seconds can overlap the next one. Documents
        /// are listed only after the diagnosis check succeeds, which also refreshes _utmFsrarId.
        /// </summary>
        private async void CheckNewUtmDocuments(object state)
        {
            try
            {
                var c = await CheckConnectionAsync();
                if(c) await CheckNewUtmDocumentsAsync();
            }
            catch (Exception e)
            {
                LoggerModel.Create(NLog.LogLevel.Error, $"Ошибка при запросе документов из УТМ: {e.Message}");
            }
        }

        /// <summary>
        /// Posts utmData.document as multipart field "xml_file" (file name request.xml) to UtmUrl
        /// plus utmData.path. Check documents send UTM's reply back on the PrintCheck.Response
        /// route, and when the reply holds a url, a QR slip is printed. Other documents return
        /// their reply on the CommandUTM.Response route when the status is success or 500. Any
        /// other status throws. Every exception is logged and rethrown to ProcessUTM, which waits
        /// 10 seconds and reports false.
        /// </summary>
        private async Task TrySendDocument(UtmData utmData)
        {
            try
            {
                using (var content = new MultipartFormDataContent())
                {
                    if (utmData.is_check)
                    {
                        // The document is changed in place, so the substituted text is both what
                        // UTM receives and what is returned as the check field. Empty
                        // <ck:EAN></ck:EAN> elements are removed entirely.
                        utmData.document = utmData.document
                            .Replace("{{FSRAR_ID}}", _utmFsrarId)
                            .Replace("<ck:EAN></ck:EAN>", "");
                    }

                    // The document is trimmed and encoded as UTF-8 before it is wrapped as file
                    // content.
                    content.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(utmData.document.Trim())), "xml_file", "request.xml");

                    LoggerModel.Create(NLog.LogLevel.Debug, $">>> ЕГАИС запрос УТМ URL: {AppSettings.GlobalParameters.UtmUrl}{utmData.path}, документ: {utmData.document}");

                    HttpResponseMessage response = await _client.PostAsync($"{AppSettings.GlobalParameters.UtmUrl}{utmData.path}", content);

                    LoggerModel.Create(NLog.LogLevel.Debug, $">>> ЕГАИС ответ от УТМ: {JsonConvert.SerializeObject(response)}");
                    // In the check branch the HTTP status is never examined; the reply body is
                    // forwarded and parsed whatever the status is.
                    if (utmData.is_check)
                    {
                        string responseBody = await response.Content.ReadAsStringAsync();

                        UtmData t = new UtmData()
                        {
                            fsrar_id = _utmFsrarId,
                            path = utmData.path,
                            document_id = utmData.document_id,
                            check = utmData.document,
                            document = responseBody
                        };
                        SendUTMToOriginQueue("KKM.PrintCheck.Response.POST.v1", t);

                        XmlSerializer serializer = new XmlSerializer(typeof(ChequeResponse));
                        // The same reply body that was forwarded is parsed as ChequeResponse XML;
                        // a body that is not such XML throws here and reaches ProcessUTM's catch.
                        ChequeResponse result = (ChequeResponse)serializer.Deserialize(new StringReader(responseBody));

                        // When the reply carries no url, the result has already been forwarded and
                        // nothing is printed.
                        if (result.url == null) return;

                        // The slip holds only a QR code whose data and caption are the returned
                        // url, plus one centred line with the returned sign.
                        KkmPrint print = new KkmPrint();
                        print.QR = new KkmPrintQr
                        {
                            Data = result.url,
                            Text = result.url
                        };
                        print.Lines = new KKmPrintStringLine[]
                            {
                                new KKmPrintStringLine
                                {
                                    Text = result.sign,
                                    Align = KKmPrintStringAlign.Center
                                }
                            };

                        LoggerModel.Create(NLog.LogLevel.Debug, $">>> ЕГАИС печать документа: {JsonConvert.SerializeObject(response)}");

                        this._DeviceManager.ProcessKKmOrder(print, true);
                        return;
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        string responseBody = await response.Content.ReadAsStringAsync();

                        UtmData t = new UtmData()
                        {
                            fsrar_id = _utmFsrarId,
                            path = utmData.path,
                            document_id = utmData.document_id,
                            document = responseBody
                        };
                        SendUTMToOriginQueue("KKM.CommandUTM.Response.PATCH.v1", t);
                    }
                    else if (response.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        var res = await response.Content.ReadAsStringAsync();
                        LoggerModel.Create(NLog.LogLevel.Debug, $">>> ЕГАИС {response.StatusCode} ошибка запроса к УТМ: {res}");

                        UtmData t = new UtmData()
                        {
                            fsrar_id = _utmFsrarId,
                            path = utmData.path,
                            document_id = utmData.document_id,
                            document = res
                        };
                        SendUTMToOriginQueue("KKM.CommandUTM.Response.PATCH.v1", t);
                    }
                    else
                    {
                        // Any status other than success or 500 throws here; the catch below logs
                        // it and rethrows it to ProcessUTM.
                        throw new Exception($"Документ не отправлен: {response.StatusCode}");
                    }
                    
                }
            }
            catch (Exception e)
            {
                LoggerModel.Create(NLog.LogLevel.Warn, "Error occurred: " + e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Wraps the payload in a UtmPacket with fresh Meta and publishes it to exchange KKM.EGAIS
        /// under routeKey. In service mode it goes through the socket client, and failures are
        /// logged and swallowed. In queue mode it goes through MessageManager, and any exception
        /// reaches the caller, which for LoadNewUtmDocumentAsync means the document is not deleted.
        /// </summary>
        public void SendUTMToOriginQueue(string routeKey, UtmData sendObject, string trackId = null)
        {

            LoggerModel.Create(NLog.LogLevel.Debug, ">>> ЕГАИС отправка документа в мкс: " + JsonConvert.SerializeObject(sendObject));

            var mes = new UtmPacket()
            {
                meta = Meta.make(),
                data = sendObject
            };

            if (AppSettings.GlobalParameters.IsService)
            {                
                try
                {
                    RequestSample request = new RequestSample()
                    {
                        Type = "message",
                        Info = 0,
                        DataObject = new RequestRabbit()
                        {
                            Exchange = "KKM.EGAIS",
                            Route = routeKey,
                            Data = mes,
                        }
                    };
                    LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ агент - UTM документ, отправлен в ККМ сервер");
                    // A Connection state from SendMessage means the request was not sent now, and
                    // it is handed to AddElementDelayedData instead.
                    var state = (this._SocketClient == null) ? KKMLib.Models.SendState.Connection : this._SocketClient.SendMessage(request);
                    if (state == KKMLib.Models.SendState.Connection)
                    {
                        this._SocketClient.AddElementDelayedData(request);
                    }
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Warn, $"ККМ агент - при формировании SendUTMToOriginQueue возникла ошибка: {e}");
                }
            }
            else
            {
                LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ агент - UTM документ, отправлен в очередь Rabbit");
                _MessageManager.SendMessage("KKM.EGAIS", routeKey, mes, false);
            }
        }

        /// <summary>
        /// Acknowledges the incoming message through cb(true) as soon as the item is stored in the
        /// local queue, before it is processed; later failures are left to the queue's own
        /// handling.
        /// </summary>
        private void ProcessUtmData(UtmPacket data, Action<bool> cb)
        {
            LoggerModel.Create(NLog.LogLevel.Debug, $">>> ЕГАИС получено сообщение : {JsonConvert.SerializeObject(data)}");            

            var q = this._UtmDataCheckQueue.Add(data.data);
            cb(true);
            try
            {
                this._UtmDataCheckQueue.Run(q);
            }
            catch
            {
                this._UtmDataCheckQueue.Cancel(q);
            }
        }

        /// <summary>
        /// Worker for the UTM queue. It returns false, after a 10-second sleep, while EGAIS is off,
        /// when there is no HTTP client, when no KKM is present or when sending fails. It returns
        /// false at once when another job holds _IsProcess, and true for a null item, which is only
        /// logged. The send is awaited synchronously with Wait while _LockObj is held, so a slow
        /// UTM also blocks check printing for that time.
        /// </summary>
        private bool ProcessUTM(UtmData data)
        {
            if (!AppSettings.GlobalParameters.IsEGAIS)
            {
                AppSettings.QueueNotifyHandler("параметр ЕГАИС выключен");
                Thread.Sleep(10000);
                return false;
            }
            
            if(this._client == null)
            {
                Thread.Sleep(10000);
                return false;
            }

            lock (_LockObj)
            {
                if (_IsProcess)
                {
                    return false;
                }
                if (!this._DeviceManager.HasKkm) { Thread.Sleep(10000); return false; }

                if (data == null)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, "УТМ очаредь - объект не содержит данных и равен null");
                    return true;
                }
                try
                {
                    _IsProcess = true;
                    // Wait rethrows failures wrapped in an AggregateException, so the message
                    // passed to QueueNotifyHandler below is the wrapper's message.
                    this.TrySendDocument(data).Wait();
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"ошибка отправки документа{e}");
                    AppSettings.QueueNotifyHandler(e.Message);
                    Thread.Sleep(10000);
                    return false;
                }
                finally
                {
                    _IsProcess = false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads {BaseDirectory}/Resources/xml-{nameTemplate}.xml; for example, "check" reads
        /// Resources/xml-check.xml. Any read error is logged and gives an empty string, so callers
        /// cannot tell a missing file from an empty one.
        /// </summary>
        public static string GetExtractFile(string nameTemplate)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "xml-" + nameTemplate + ".xml");
            
            var content = "";

            try
            {
                content = File.ReadAllText(path);
            }catch (Exception e)
            {
                LoggerModel.Create(NLog.LogLevel.Warn,
                $"ККМ агент - ошибка при попытке чтения содержимого шаблона из файла: {path}, ошибка: {e}");
            }

            return content;
        }

        /// <summary>
        /// Stores the id and connects. An empty id returns at once, with no connection, no state
        /// event and no UTM polling. Any connection failure disposes both transports, sets them to
        /// null and starts the reconnect loop. After a failure, the state event and UTM polling
        /// still run, so polling does not wait for the connection.
        /// </summary>
        public void Init(string id)
        {
            _Id = id;
            if (string.IsNullOrEmpty(_Id))
            {
                return;
            }
            try
            {
                this.TryConnect(true);
            }
            catch (QueueConnectionErrorException e)
            {
                LoggerModel.Create(NLog.LogLevel.Warn, $"ККМ агент - при попытке инициализации возникла ошибка (QueueConnectionErrorException): {e}");
                this._MessageManager?.Dispose();
                this._MessageManager = null;
                this._SocketClient?.StopProcess();
                this._SocketClient = null;

                this.StartReconnectTimer();
            }
            catch (Exception e)
            {
                LoggerModel.Create(NLog.LogLevel.Warn, $"ККМ агент - при попытке инициализации возникла ошибка: {e}");
                this._MessageManager?.Dispose();
                this._MessageManager = null;
                this._SocketClient?.StopProcess();
                this._SocketClient = null;

                this.StartReconnectTimer();
            }

            this._QueueStateChanged?.Invoke(this, null);
            StartUtmDocumentCheck();
        }

        /// <summary>
        /// Builds the transports chosen by settings. In queue mode it declares and subscribes this
        /// agent's queues, each named with _Id. In service mode it creates the WebSocket client,
        /// whose status event drives ServiceConnected. When both flags are set, both parts run.
        /// Every call in this file passes createQueues as true, Init explicitly and the reconnect
        /// loop through the default.
        /// </summary>
        private void TryConnect(bool createQueues = true)
        {
            
            if (AppSettings.GlobalParameters.IsQueue)
            {
                LoggerModel.Create(NLog.LogLevel.Warn, $"ККМ агент - запуск в режиме Очередь");
                string mq = AppConstantSettings.AppConstantParameters.MQ;
                // Any earlier manager is disposed before a new one is made, so repeated calls from
                // the reconnect loop do not pile up connections.
                this._MessageManager?.Dispose();
                var manager = new MessageManager(new string[] { mq }, 1);

                bool UniqCheck = false;
                // Any non-empty value other than the exact text "false" turns the uniqueness check
                // on; "true", "1" and even "False" enable it, because the comparison is
                // case-sensitive.
                if (!string.IsNullOrEmpty(AppConstantSettings.AppConstantParameters.RabbitCheckUniq) && AppConstantSettings.AppConstantParameters.RabbitCheckUniq != "false") UniqCheck = true;

                // The manager is stored before any subscription, so if a later step throws, it is
                // still in the field where Init's catch or the next TryConnect can dispose it.
                this._MessageManager = manager;
                if (!AppSettings.GlobalParameters.KkmDisabled)
                {
                    var NameQueueCheck = "PrintCheck_" + _Id;
                    // A failed uniqueness check throws, which sends Init into the reconnect loop;
                    // that loop tries again every 5 seconds.
                    if (UniqCheck && !manager.CheckUniqQueue("UniqQueue_" + _Id)) throw new Exception("a unique queue already exists or an error occurred while creating the queue: " + _Id);
                    // With createQueues false the queue is not declared or bound, but the
                    // subscription below is still made.
                    if (createQueues) manager.CreateAndBindQueue(NameQueueCheck, "PrintCheck", _Id);                    
                    manager.SubscribeQueueCallback<KkmPrint>(NameQueueCheck, this.ProcessOrderMessage);
                }                

                // The service-check queue is set up whether or not the KKM is disabled.
                var NameQueueCheckService = "PrintKkmService_" + _Id;
                if (createQueues) manager.CreateAndBindQueue(NameQueueCheckService, "PrintKkmService", _Id);                
                manager.SubscribeQueue<object>(NameQueueCheckService, this.ProcessServiceCheck);

                // The payment queue exists only when the device manager reports a payment device.
                if (this._DeviceManager.HasPaymentDevice)
                {
                    var NamePaymentQueue = "Payment_" + _Id;
                    if (createQueues) manager.CreateAndBindQueue(NamePaymentQueue, "kkm_auto_cashless", _Id);                    
                    manager.SubscribeQueue<ProcessPaymentRequest>(NamePaymentQueue, this.ProcessPaymentRequest);
                }

                // Three shared ServiceMark queues on KKM.EGAIS are declared for the routes this
                // agent publishes on, but only the per-agent request queue is subscribed here.
                if (AppSettings.GlobalParameters.IsEGAIS)
                {
                    if (createQueues)
                    {
                        manager.CreateAndBindQueue("ServiceMark.CommandUTM.Response.PATCH.v1", "KKM.EGAIS", "KKM.CommandUTM.Response.PATCH.v1");
                        manager.CreateAndBindQueue("ServiceMark.NewDocuments.POST.v1", "KKM.EGAIS", "KKM.NewDocuments.POST.v1");
                        manager.CreateAndBindQueue("ServiceMark.PrintCheck.POST.v1", "KKM.EGAIS", "KKM.PrintCheck.Response.POST.v1");
                        manager.CreateAndBindQueue($"ККМ.CommandUTM.Request.{_Id}.POST.v1", "SU.EGAIS", $"SU.CommandUTM.Request.{_Id}.POST.v1");
                    }
                    manager.SubscribeQueueCallback<UtmPacket>($"ККМ.CommandUTM.Request.{_Id}.POST.v1", this.ProcessUtmData);
                }

                // Blank and routing-sheet queues are set up only when a printer name is
                // configured, which matches the empty-name checks in their workers.
                if (!string.IsNullOrEmpty(AppSettings.GlobalParameters.PrinterName))
                {
                    if (createQueues) manager.CreateAndBindQueue("PrintBlank_" + _Id, "PrintBlank", _Id);                    
                    manager.SubscribeQueueCallback<PrintOrderBlank>("PrintBlank_" + _Id, this.PrintBlankEventMessage);

                    if (createQueues) manager.CreateAndBindQueue("RoutingSheet_" + _Id, "RoutingSheet", _Id);
                    manager.SubscribeQueueCallback<PrintRouteSheet>("RoutingSheet_" + _Id, this.RoutingSheetEventMessage);
                }
                
            }

            // A new client is built on each call, using the configured AgentId rather than _Id.
            if (AppSettings.GlobalParameters.IsService)
            {
                LoggerModel.Create(NLog.LogLevel.Warn, $"ККМ агент - запуск в режиме Сервис");
                var addr = AppConstantSettings.AppConstantParameters.SocketServerAddress;
                this._SocketClient = new WebSocketClient(addr, AppSettings.GlobalParameters.AgentId, this.OnReceivedSocketServer);
                
                this._SocketClient.e_StatusConnected += (sender, e) =>
                {
                    this.m_statusConnected = e;
                    this._QueueStateChanged?.Invoke(this, null);
                };

            }
        }

        /// <summary>
        /// Dumps the raw message data to {_KkmPathDir}_bug/{timestamp}-{guid}.json. The timestamp
        /// has seven fractional-second digits, and the GUID keeps two dumps in the same tick from
        /// colliding. It returns false only when the folder cannot be created, and callers pass
        /// that value back to the socket server as the message result.
        /// </summary>
        private bool SaveBugPrintCheckMessage(ResponseSample a_message)
        {
            string path = _KkmPathDir + "_bug";
            if (!System.IO.Directory.Exists(path)) System.IO.Directory.CreateDirectory(path);
            if (!System.IO.Directory.Exists(path))
            {
                LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - не удалось создать папку: {path}");
                return false;
            }

            var file = $"{DateTime.Now:yyyyMMddHHmmssfffffff}-{Guid.NewGuid()}";
            file = System.IO.Path.Combine(path, file + ".json");
            System.IO.File.WriteAllText(file, a_message.Data.ToString());
            return true;
        }

        /// <summary>
        /// Entry point for WebSocket messages; it dispatches on a_message.Queue and deserialises
        /// Data into the matching type. A message with a missing queue, id or data is answered
        /// false. A conversion or handler error on the PrintCheck and UTM routes dumps the message
        /// to the bug folder and answers with the dump result. The other routes, and unknown queue
        /// names, answer true after logging.
        /// </summary>
        private void OnReceivedSocketServer(ResponseSample a_message, Action<bool> a_result)
        {
            String json = "";
            try
            {
                // Serialising is only for the debug log, so a failure just leaves the logged text
                // empty.
                json = JsonConvert.SerializeObject(a_message);
            }
            catch(Exception)
            {
            }
            LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ агент - получено сообщение от WebSocket сервера: {json}");

            if (a_message == null || a_message.Queue == null || a_message.Id == null || a_message.Data == null)
            {
                a_result(false);
                return;
            }

            // A UniqIdMessage of "Error" marks an error sent by the server; its data is shown to
            // the user and answered false.
            if (a_message.UniqIdMessage == "Error")
            {
                AppSettings.QueueNotifyHandler($"Ошибка сервиса: {a_message.Data}");
                a_result(false);
                return;
            }

            if (a_message.Queue == "PrintBlank")
            {

                PrintOrderBlank po = null;
                try
                {                    
                    po = JsonConvert.DeserializeObject<PrintOrderBlank>(a_message.Data);
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - ошибка конвертации: {e.Message}, объект: {a_message.Data}");
                    a_result(true);
                    return;
                }

                try
                {
                    this.PrintBlankEventMessage(po, a_result);
                    return;
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - нарушена структура объекта: {e.Message}, объект: {a_message.Data}");
                    a_result(true);
                    return;
                }
            }
            else if (a_message.Queue == "PrintCheck")
            {

                KkmPrint p = null;
                try
                {
                    p = JsonConvert.DeserializeObject<KkmPrint>(a_message.Data);
                }
                catch (Exception e)
                {                    
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - ошибка конвертации: {e.Message}, объект: {a_message.Data}");
                    a_result(this.SaveBugPrintCheckMessage(a_message));
                    return;
                }

                try
                {
                    this.ProcessOrderMessage(p, a_result);
                    return;
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - нарушена структура объекта: {e.Message}, объект: {a_message.Data}");
                    a_result(this.SaveBugPrintCheckMessage(a_message));
                    return;
                }
            }
            else if (a_message.Queue == "RoutingSheet")
            {
                PrintRouteSheet report = null;
                try
                {
                    report = JsonConvert.DeserializeObject<PrintRouteSheet>(a_message.Data);
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - ошибка конвертации: {e.Message}, объект: {a_message.Data}");
                    a_result(true);
                    return;
                }

                try
                {
                    this.RoutingSheetEventMessage(report, a_result);
                    return;
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - нарушена структура объекта: {e.Message}, объект: {a_message.Data}");
                    a_result(true);
                    return;
                }
            }
            else if (a_message.Queue == "PrintKkmService")
            {

                Object p = null;
                try
                {
                    // Deserialising into object gives a JObject for a JSON object, which is the
                    // only shape ProcessServiceCheck acts on.
                    p = JsonConvert.DeserializeObject<Object>(a_message.Data);
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - ошибка конвертации: {e.Message}, объект: {a_message.Data}");
                    a_result(true);
                    return;
                }

                try
                {
                    a_result(this.ProcessServiceCheck(p));
                    return;
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - нарушена структура объекта: {e.Message}, объект: {a_message.Data}");
                    a_result(true);
                    return;
                }
            }
            else if (a_message.Queue == "kkm_auto_cashless")
            {

                ProcessPaymentRequest cb = null;
                try
                {
                    cb = JsonConvert.DeserializeObject<ProcessPaymentRequest>(a_message.Data);
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - ошибка конвертации: {e.Message}, объект: {a_message.Data}");
                    a_result(true);
                    return;
                }

                try
                {
                    // Payment and service-check handlers run synchronously, and their return value
                    // is the answer; the other routes pass a_result on so their handler can
                    // acknowledge it.
                    a_result(this.ProcessPaymentRequest(cb));
                    return;
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - нарушена структура объекта: {e.Message}, объект: {a_message.Data}");
                    a_result(true);
                    return;
                }
            }
            else if (a_message.Queue == $"KKM.CommandUTM.Request.POST.{_Id}")
            {
                UtmPacket utm = null;
                try
                {
                    utm = JsonConvert.DeserializeObject<UtmPacket>(a_message.Data);
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - ошибка конвертации: {e.Message}, объект: {a_message.Data}");
                    a_result(this.SaveBugPrintCheckMessage(a_message));
                    return;
                }

                try
                {
                    this.ProcessUtmData(utm, a_result);
                    return;
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - нарушена структура объекта: {e.Message}, объект: {a_message.Data}");
                    a_result(this.SaveBugPrintCheckMessage(a_message));
                    return;
                }
            }
            else
            {
                LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - неизвестный тип объекта, очередь: {a_message.Queue}, объект: {a_message.Data}");
                a_result(true);
                return;
            }                        
        }

        /// <summary>
        /// Tears things down in order: the UTM timer is disposed first so no new poll starts, then
        /// the socket client, the broker manager and the reconnect thread.
        /// </summary>
        public void Stop()
        {
			this._UtmCheckTimer?.Dispose();
			this._UtmCheckTimer = null;
			
             this._SocketClient?.StopProcess();
            this._SocketClient = null;

            this._MessageManager?.Dispose();
            this._MessageManager = null;

            this._ReconnectThread?.Abort();
            this._ReconnectThread = null;
        }

        public LocalQueue<KkmPrint> GetQueuePrintCheck()
        {            
            return _PrintCheckQueue;
        }

        /// <summary>
        /// True only while a broker manager exists; it says nothing about the WebSocket connection,
        /// which ServiceConnected reports.
        /// </summary>
        public bool Connected
        {
            get
            {                
                return (this._MessageManager != null);
            }
        }

        public bool ServiceConnected
        {
            get
            {
                return this.m_statusConnected;
            }
        }

        public BlankPrinter GetBlankPrinter()
        {
            return _BlankPrinter;
        }

        /// <summary>
        /// Runs TryConnect on a dedicated thread every 5 seconds until it succeeds or _Id becomes
        /// empty. The thread then clears its own field and raises the state event. A second call
        /// while the loop is alive does nothing.
        /// </summary>
        private void StartReconnectTimer()
        {
            if (this._ReconnectThread != null) return;
            this._ReconnectThread = new Thread((_value) =>
            {
                while (true)
                {
                    if (string.IsNullOrEmpty(this._Id)) break;
                    try
                    {
                        this.TryConnect();
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(5000);
                        continue;
                    }
                    break;
                }

                this._ReconnectThread = null;
                this._QueueStateChanged?.Invoke(this, null);
            });
            this._ReconnectThread.Start();
        }        

        private bool ProcessCloseSession(SessionClose session)
        {                                   
            lock (_LockObj)
            {
                if (!this._DeviceManager.HasKkm) { Thread.Sleep(10000); return false; }
                this._DeviceManager.CloseShift(null);
                
                return true;
            }            
        }

        /// <summary>
        /// Acknowledges the message through cb(true) once the order is in the local check queue,
        /// then runs it; if Run throws, the item's handle is passed to Cancel.
        /// </summary>
        private void ProcessOrderMessage(KkmPrint order, Action<bool> cb)
        {
            var q = this._PrintCheckQueue.Add(order);
            cb(true);
            try
            {
                this._PrintCheckQueue.Run(q);
            }
            catch
            {
                this._PrintCheckQueue.Cancel(q);
            }
        }

        /// <summary>
        /// Worker for the check queue. The checks run in this order: KKM disabled (sleep, then
        /// false), busy (false), no KKM (sleep, then false), null order (true), duplicate UniqCode
        /// (true). The order then goes to one device action: close shift, X report, info slip,
        /// correction check or normal fiscal order. A failed device call sleeps 10 seconds and
        /// returns false without recording the UniqCode.
        /// </summary>
        private bool ProcessOrder(KkmPrint order)
        {
            if (AppSettings.GlobalParameters.KkmDisabled) 
            {
                AppSettings.QueueNotifyHandler("ККМ отсутствует");                
                Thread.Sleep(10000);
                return false;
            }

            lock (_LockObj)
            {
                if (_IsProcess)
                {                    
                    return false;
                }
                if (!this._DeviceManager.HasKkm) { Thread.Sleep(10000); return false; }

                if (order == null)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - объект не содержит данных и равен null");
                    return true;
                }

                if (order.UniqCode != null)
                {
                    // An order whose UniqCode is already recorded as complete is skipped and
                    // reported done; orders without a UniqCode get no duplicate check.
                    if (this._PrintCheckQueue.CheckComplete(order.UniqCode))
                    {
                        LoggerModel.Create(NLog.LogLevel.Warn, "Защита от дубликатов чеков - обнаружен дубликат: " + order.UniqCode);
                        return true;
                    }
                }

                try
                {
                    _IsProcess = true;
                    if (order.CloseKkmSession)
                    {
                        LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ агент - получена задача на закрытие смены");                       
                        this._DeviceManager.CloseShift(order.CashierName);                        
                    }
                    else if (order.PrintXreport) {
                        LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ менеджер устройств - начат процесс формирования x-отчета");
                        this._DeviceManager.CloseShift(order.CashierName, false);
                    }
                    else
                    {
                        if (order.InfoCheck != null)
                        {
                            // Info checks skip the fiscal device and are printed through the blank
                            // printer.
                            InfoCheckPrinter printer = new InfoCheckPrinter(this._BlankPrinter);
                            printer.Print(order.InfoCheck);
                        }
                        else if (order.CorrectionDate != null)
                        {
                            this._DeviceManager.PrintCheckCorrection(order);
                        }
                        else
                        {
                            this._DeviceManager.ProcessKKmOrder(order);
                        }
                    }
                }                
                catch (KKM.ReturnInvaludSumException)
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - ошибка при печати чеков (ReturnInvaludSumException)");                    
                }
                catch (Exception error)
                {                   
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - ошибка при печати чеков {error}");
                    AppSettings.QueueNotifyHandler(error.Message);
                    Thread.Sleep(10000);
                    return false;
                }
                finally
                {
                    _IsProcess = false;
                }

                // The code is recorded only after the device call has finished, so a failed
                // attempt can be retried later without being taken for a duplicate.
                if (order.UniqCode != null)
                {
                    this._PrintCheckQueue.SaveComplete(order.UniqCode, order, false);
                }

            }
            

            return true;
        }

        /// <summary>
        /// Acknowledges the route-sheet message once it is queued, then runs the queue item.
        /// </summary>
        private void RoutingSheetEventMessage(PrintRouteSheet order, Action<bool> cb)
        {
            var q = this._PrintRouteSheetQueue.Add(order);
            cb(true);
            try
            {
                this._PrintRouteSheetQueue.Run(q);
            }
            catch
            {
                this._PrintRouteSheetQueue.Cancel(q);
            }
        }

        /// <summary>
        /// Worker for route sheets. A missing printer name or bad data is logged and returns true,
        /// so the item is dropped. Otherwise a print job is added to TaskQueue under the printer
        /// name and the worker returns true at once, before anything is printed.
        /// </summary>
        private bool RoutingSheetEvent(PrintRouteSheet message)
        {
            if (string.IsNullOrWhiteSpace(AppSettings.GlobalParameters.PrinterName))
            {
                LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - пустое имя принтера при печати маршрутных листов");               
                return true;
            }
            
            // Single throws unless exactly one termo template is named "route-sheet"; that
            // exception is not caught in this method.
            var config = TemplateHelper.GetTemplateListConfig().TermoTemplates.Single(x => x.TemplateName == "route-sheet");
            
            TemplateValues values = new TemplateValues();
            try
            {
                values = message.GetTemplateValues();
            }
            catch (Exception e)
            {
                LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - нарушена структура для печати маршрутных листов {e}");
                return true;
            }

            // The queued task always returns true; print errors are only logged and shown to the
            // user.
            TaskQueue.AddTask(AppSettings.GlobalParameters.PrinterName, () =>
            {
                try
                {
                    // When the configured printer is the fiscal printer, the sheet is printed as
                    // non-fiscal output on the KKM instead of the thermal printer.
                    if (AppSettings.GlobalParameters.PrinterName == AppConstantSettings.m_fiscalPrinterName)
                    {
                        this._DeviceManager.ProcessKKMPrintNoFiscalData(values, config);
                    }
                    else
                    {                        
                        this._TermoBlankPrinter.Print(values, config, AppSettings.GlobalParameters.PrinterName, null, "route-sheet");
                    }
                }
                catch (Exception error)
                {
                    AppSettings.QueueNotifyHandler($"Error: {error.InnerException}");
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - ошибка при печати маршрутных листов {error}");
                }

                return true;
            });

            return true;
        }

        /// <summary>
        /// Acknowledges the blank-print message once it is queued, then runs the queue item.
        /// </summary>
        private void PrintBlankEventMessage(PrintOrderBlank order, Action<bool> cb)
        {
            var q = this._PrintOrderBlankQueue.Add(order);
            cb(true);
            try
            {
                this._PrintOrderBlankQueue.Run(q);
            }
            catch
            {
                this._PrintOrderBlankQueue.Cancel(q);
            }
        }

        /// <summary>
        /// Worker for order blanks. It works like RoutingSheetEvent, but it reads the blank
        /// template and its config again on every call and passes a created flag into
        /// GetTemplateValues. That flag is true only when the configured printer is the fiscal
        /// printer.
        /// </summary>
        private bool PrintBlankEvent(PrintOrderBlank message)
        {
            LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - получена задача на печать бланков (PrintBlankEvent)");

            if (string.IsNullOrWhiteSpace(AppSettings.GlobalParameters.PrinterName))
            {
                LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - пустое имя принтера при печати бланка (PrintBlankEvent)");                
                return true;
            }
            var xmlTemplate = TemplateHelper.GetBlank();
            var config = BlankConfig.GetFromString(xmlTemplate);

            bool created = false;
            if (AppSettings.GlobalParameters.PrinterName == AppConstantSettings.m_fiscalPrinterName)
            {
                created = true;
            }            
            TemplateValues values = new TemplateValues();
            try
            {
                values = message.GetTemplateValues(created);
            }
            catch (Exception e)
            {
                LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - ошибка структура для печати бланка (PrintBlankEvent): {e}");                
                return true;
            }

            TaskQueue.AddTask(AppSettings.GlobalParameters.PrinterName, () =>
            {
                try
                {
                    if (AppSettings.GlobalParameters.PrinterName == AppConstantSettings.m_fiscalPrinterName)
                    {
                        this._DeviceManager.ProcessKKMPrintNoFiscalData(values, config);
                    }
                    else
                    {
                        // The order number is passed to the blank printer; the KKM branch above
                        // takes only the values and the config.
                        this._BlankPrinter.Print(values, config, AppSettings.GlobalParameters.PrinterName, message.OrderNo);
                    }
                }
                catch (Exception error)
                {
                    AppSettings.QueueNotifyHandler($"Error: {error.InnerException}");
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - при добавлении задачи на печать бланка возникла ошибка: {error}");
                }

                return true;
            });
            

            return true;
        }

        /// <summary>
        /// Handles service print commands without taking _LockObj. Only a JObject is accepted. It
        /// is first read as ServiceCheckPrintTask: LabelXml takes priority and prints a label with
        /// no KKM needed, while an OrderCode alone prints deleted products and needs a KKM.
        /// Otherwise the object is read as PrintTextCheckMessage and printed when it has Text or
        /// Qr. For example, {"Text":"abc"} falls through to PrintTextCheck("abc", null). Anything
        /// else returns false.
        /// </summary>
        private bool ProcessServiceCheck(object message)
        {
            var a = message as Newtonsoft.Json.Linq.JObject;
            if (a != null)
            {                             
                ServiceCheckPrintTask scpTask = a.ToObject<ServiceCheckPrintTask>();
                if (scpTask != null)
                { 
                    if (scpTask.OrderCode != null || scpTask.LabelXml != null)
                    {
                        if(scpTask.LabelXml != null)
                        {
                            this._DeviceManager.PrintLabelXml(scpTask.LabelXml);
                            return true;
                        }

                        if (!this._DeviceManager.HasKkm) { Thread.Sleep(10000); return false; }
                        this._DeviceManager.PrintDeleteProducts(scpTask);
                        return true;
                    }
                }                                
                PrintTextCheckMessage ptcm = a.ToObject<PrintTextCheckMessage>();
                if (ptcm != null)
                {
                    if (ptcm.Text != null || ptcm.Qr != null)
                    {
                        this._DeviceManager.PrintTextCheck(ptcm.Text, ptcm.Qr);
                        return true;
                    }                   
                }                
            }                                                
            return false;
        }

        /// <summary>
        /// Handles cashless requests in three modes: statistic print, service menu, or payment. The
        /// payment itself runs on a new thread, so this method returns true at once and the
        /// acknowledgement never shows whether the payment worked. Its result travels back
        /// separately through the payment-response queue.
        /// </summary>
        private bool ProcessPaymentRequest(ProcessPaymentRequest req)
        {
            LoggerModel.Create(NLog.LogLevel.Info, $"ККМ агент - задача с очереди: Payment_{this._Id}, печать статистики: {req.PrintStatistic}");

            if (req.PrintStatistic)
            {

                // A repeat is skipped only if it comes within one minute and has the same detail
                // flag. For example, a detailed report at 10:00:00 followed by another detailed
                // one at 10:00:40 is skipped, but a summary at 10:00:40 is printed.
                if ((DateTime.Now - this._PrintStatisticLastTime < TimeSpan.FromMinutes(1)) && this._PrintStatisticLastType == req.StatisticDetailed)
                {
                    LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ агент - повтор печати статистики заблокирован");
                    return true;
                }
                var resp = "";
                resp = this._DeviceManager.PrintCashlessReport(req.StatisticDetailed);
                if (!string.IsNullOrEmpty(resp))
                {
                    this.PrintCashlessReport(resp, req.PrintKkm);
                }

                // The throttle timestamp is updated even when the device returns no report text.
                this._PrintStatisticLastTime = DateTime.Now;
                this._PrintStatisticLastType = req.StatisticDetailed;

                return true;
            }


            if (req.ServiceMenu)
            {
                string resp = this._DeviceManager.CachlessServiceMenu();

                if (!string.IsNullOrEmpty(resp))
                {
                    this.PrintCashlessReport(resp, req.PrintKkm);
                }

                return true;
            }

            LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ агент - старт процесса оплаты: {req.Amount}");
            if (_PaymentProcessing)
            {
                LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ агент - в данный момент уже выполняется процесс оплаты");
                return true;
            }

            this._PaymentProcessing = true;
            new Thread((val) =>
            {
                try
                {
                    // A negative amount is a refund of its absolute value; for example, -150 calls
                    // CashlessReturn(150, ""). Zero and positive amounts go to the payment branch.
                    if (req.Amount < 0)
                    {
                        var res = this._DeviceManager.CashlessReturn(-req.Amount, "");
                        if (!res.IsSuccess)
                        {
                            AppSettings.QueueNotifyHandler(res.ErrorMessage);
                        }

                    }
                    else
                    {
                        // A payment is refused before the device is touched if the transport
                        // needed to return its result is missing.
                        if (this._MessageManager == null && AppSettings.GlobalParameters.IsQueue)
                        {
                            LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - объект MessageManager имеет значение null");
                            AppSettings.QueueNotifyHandler("Отсутствует подключения для отправки ответного сообщения. Перезапустите ККМ-агент");
                            return;
                        }
                        if (this._SocketClient == null && AppSettings.GlobalParameters.IsService)
                        {
                            LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - отсутствует подключение к WebSocket сервер для отправки ответного сообщения");
                            AppSettings.QueueNotifyHandler("Отсутствует подключение к сервису для отправки ответного сообщения. Перезапустите ККМ-агент");
                            return;
                        }

                        var resp = this._DeviceManager.CashlessPayment(req);
                        if (resp != null)
                        {
                            // The response takes the request's Info before it is queued, so the
                            // reply sent back carries the same value.
                            resp.Info = req.Info;
                            var q = this._SendCashlessPaymentResponseQueues.Add(resp);
                            this._SendCashlessPaymentResponseQueues.Run(q);
                        }
                    }
                }
                catch (Exception error)
                {
                    AppSettings.QueueNotifyHandler("Ошибка при выполнении оплаты");
                    LoggerModel.Create(NLog.LogLevel.Error, $"ККМ агент - ошибка при выполнении оплаты: {error}");
                }
                finally
                {
                    this._PaymentProcessing = false;
                }
            }).Start();

            return true;
        }

        /// <summary>
        /// Worker for the payment-response queue; it stamps KkmId and publishes to kkm_cashless_res
        /// with an empty route. It returns false when the needed transport is missing, and in queue
        /// mode also when sending throws. In service mode, send errors are logged and still return
        /// true.
        /// </summary>
        private bool SendCashlessPayment(ProcessPaymentResponse res)
        {
            if (AppSettings.GlobalParameters.IsService)
            {
                if (this._SocketClient == null) return false;
                res.KkmId = this._Id;
                try
                {
                    RequestSample request = new RequestSample()
                    {
                        Type = "message",
                        Info = 0,
                        DataObject = new RequestRabbit()
                        {
                            Exchange = "kkm_cashless_res",
                            Route = "",
                            Data = res
                        }
                    };
                    var state = (this._SocketClient == null) ? KKMLib.Models.SendState.Connection : this._SocketClient.SendMessage(request);
                    if (state == KKMLib.Models.SendState.Connection)
                    {
                        this._SocketClient.AddElementDelayedData(request);
                    }
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Warn, $"ККМ агент - ошибка отправки ответа на кассу: {e}");
                }
            }
            else
            {
                if (this._MessageManager == null) return false;

                try
                {
                    res.KkmId = this._Id;
                    this._MessageManager.SendMessage("kkm_cashless_res", "", res, true);
                    LoggerModel.Create(NLog.LogLevel.Info, $"ККМ агент - успешно отправлен ответ на кассу");
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Warn, $"ККМ агент - ошибка отправки ответа на кассу: {e}");
                    AppSettings.QueueNotifyHandler("Ошибка отправки ответа на кассу. Повтор...");                    
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// With printKkm set, the report is addressed as a PrintCheck job for that agent id instead
        /// of being printed here. In service mode it is wrapped with a route key and sent to the
        /// "[KKM_SERVER]" exchange; in queue mode it goes to PrintCheck through MessageManager.
        /// With an empty printKkm the text is printed locally as a text check.
        /// </summary>
        public void PrintCashlessReport(string resp, string printKkm)
        {
            if (!string.IsNullOrEmpty(printKkm))
            {
                if (AppSettings.GlobalParameters.IsService)
                {
                    try
                    {
                        KkmPrint print = new KkmPrint()
                        {
                            AgetntId = printKkm,
                            TestPrint = resp
                        };
                        var route = new
                        {
                            routeKey = GetRoute(print),
                            TypeMessage = "PrintCheck",
                            Data = print
                        };
                        RequestSample request = new RequestSample()
                        {
                            Type = "message",
                            Info = 0,
                            DataObject = new RequestRabbit()
                            {
                                Exchange = "[KKM_SERVER]",
                                Route = "",
                                Data = route
                            }
                        };
                        LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ агент - сформирован отчет сверки (PrintCashlessReport), отправлено в ККМ сервер");
                        var state = (this._SocketClient == null) ? KKMLib.Models.SendState.Connection : this._SocketClient.SendMessage(request);
                        if (state == KKMLib.Models.SendState.Connection)
                        {
                            this._SocketClient.AddElementDelayedData(request);
                        }
                    }
                    catch (Exception e)
                    {
                        LoggerModel.Create(NLog.LogLevel.Warn, $"ККМ агент - при формировании PrintCashlessReport возникла ошибка: {e}");
                    }
                }
                else
                {
                    LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ агент - сформирован отчет сверки (PrintCashlessReport), отправлено в очередь Rabbit");
                    _MessageManager.SendMessage("PrintCheck", new KkmPrint()
                    {
                        AgetntId = printKkm,
                        TestPrint = resp
                    });
                }
                return;
            }
            
            this._DeviceManager.PrintTextCheck(resp, null);            
        }
        /// <summary>
        /// Returns RouteKey for objects that implement IHaveRouteKey, and an empty string
        /// otherwise. Anonymous objects cannot implement interfaces, so the z-report and
        /// close-shift messages always get an empty route.
        /// </summary>
        public string GetRoute(object data)
        {
            IHaveRouteKey r = data as IHaveRouteKey;
            string route = "";
            if (r != null)
            {
                route = r.RouteKey;
            }

            return route;
        }
        /// <summary>
        /// Attaches the fiscal data to the task itself, then publishes the task to PrintCheckLog.
        /// When the task has a FridgeId, the fiscal data alone is also sent to the fridges
        /// exchange, routed by that id as text. In queue mode with no manager it only logs.
        /// </summary>
        public void PrintChekLog(KkmPrint task, CheckFiscalData fd)
        {
            task.FD = fd;
            if (AppSettings.GlobalParameters.IsService)
            {
                try
                {
                    string route = GetRoute(task);
                    RequestSample request = new RequestSample()
                    {
                        Type = "message",
                        Info = 0,
                        DataObject = new RequestRabbit()
                        {
                            Exchange = "PrintCheckLog",
                            Route = route,
                            Data = task
                        }
                    };
                    var state = (this._SocketClient == null) ? KKMLib.Models.SendState.Connection : this._SocketClient.SendMessage(request);
                    if (state == KKMLib.Models.SendState.Connection)
                    {
                        this._SocketClient.AddElementDelayedData(request);
                    }

                    if (task.FridgeId.HasValue)
                    {
                        route = task.FridgeId.ToString();
                        request = new RequestSample()
                        {
                            Type = "message",
                            Info = 0,
                            DataObject = new RequestRabbit()
                            {
                                Exchange = "melvirel-fridges",
                                Route = route,
                                Data = new { FiscalData = fd }
                            }
                        };
                        state = (this._SocketClient == null) ? KKMLib.Models.SendState.Connection : this._SocketClient.SendMessage(request);
                        if (state == KKMLib.Models.SendState.Connection)
                        {
                            this._SocketClient.AddElementDelayedData(request);
                        }
                    }
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Warn, $"ККМ агент - при формировании лога чека возникла ошибка: {e}");
                }
            }
            else
            {
                if (this._MessageManager != null)
                {
                    _MessageManager.SendMessage("PrintCheckLog", task);
                    if (task.FridgeId.HasValue)
                    {
                        _MessageManager.SendMessage("melvirel-fridges", task.FridgeId.ToString(), new { FiscalData = fd }, false);
                    }
                }
                else
                {
                    LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ агент - объект MessageManager равен null");
                }
            }
        }

        /// <summary>
        /// Publishes the agent id and the z-report amount to the PrintCheckLog exchange, with an
        /// empty route in service mode. In queue mode with no manager it only logs.
        /// </summary>
        public void SendZReportAmount(decimal amount)
        {
            if (AppSettings.GlobalParameters.IsService)
            {
                try
                {
                    var obj = new { KkmId = this._Id, Amount = amount };
                    string route = GetRoute(obj);
                    RequestSample request = new RequestSample()
                    {
                        Type = "message",
                        Info = 0,
                        DataObject = new RequestRabbit()
                        {
                            Exchange = "PrintCheckLog",
                            Route = route,
                            Data = obj
                        }
                    };
                    var state = (this._SocketClient == null) ? KKMLib.Models.SendState.Connection : this._SocketClient.SendMessage(request);
                    if (state == KKMLib.Models.SendState.Connection)
                    {
                        this._SocketClient.AddElementDelayedData(request);
                    }
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Warn, $"ККМ агент - при отправкек z-report возникла ошибка: {e}");
                }
            }
            else
            {
                if (this._MessageManager == null)
                {
                    LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ агент - объект _MessageManager равен null");
                    return;
                }

                _MessageManager.SendMessage("PrintCheckLog", new { KkmId = this._Id, Amount = amount });
            }
        }

        /// <summary>
        /// The event carries the agent id, cashier, last document, report type and a UTC timestamp
        /// taken once, so both transports send the same moment.
        /// </summary>
        public void SendCloseShiftEvent(string cashierName, string lastDocument, string reportType)
        {
            var sobj = new { KkmId = this._Id, CashierName = cashierName, LastDocument = lastDocument, DateTime = DateTime.UtcNow, ReportType = reportType };
            if (AppSettings.GlobalParameters.IsService)
            {
                try
                {                    
                    string route = GetRoute(sobj);
                    RequestSample request = new RequestSample()
                    {
                        Type = "message",
                        Info = 0,
                        DataObject = new RequestRabbit()
                        {
                            Exchange = "KkmCloseShift",
                            Route = route,
                            Data = sobj
                        }
                    };
                    LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ агент - событие закрытия смены, отправлено в ККМ сервер");
                    var state = (this._SocketClient == null) ? KKMLib.Models.SendState.Connection : this._SocketClient.SendMessage(request);
                    if (state == KKMLib.Models.SendState.Connection)
                    {
                        this._SocketClient.AddElementDelayedData(request);
                    }
                }
                catch (Exception e)
                {
                    LoggerModel.Create(NLog.LogLevel.Warn, $"ККМ агент - ошибка при отправке события закрытия смены: {e}");
                }
            }
            else
            {
                if (this._MessageManager == null)
                {
                    LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ агент - объект _MessageManager равен null");
                    return;
                }
                LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ агент - событие закрытия смены, отправлено в очередь Rabbit");
                _MessageManager.SendMessage("KkmCloseShift", sobj);
            }
        }        
    }

}
