/*
 * Keeps one WebSocket connection to a list of server addresses, trying them in turn, and exchanges
 * newline-terminated JSON messages with the server. The constructor starts a work loop that
 * connects, sends a login message carrying the KKM id, starts a ping loop and an echo loop,
 * flushes queued messages, and then stays in the receive loop until the socket closes. After that
 * it moves to the next address and waits with a growing delay. Received messages other than pong
 * go to the caller's callback, and all sends share one semaphore. The pending queue is shared
 * under a lock by the echo loop, the flush step and AddElementDelayedData.
 */
using KKMCommon.Models;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using KKMLib.Models;

namespace KKMLib.Logic
{
    public class WebSocketClient : IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Server addresses tried in rotation; _currentUriIndex wraps modulo their count, so with
        /// three addresses the order is 0, 1, 2, 0 and so on.
        /// </summary>
        private readonly string[] _uris;
        private int _currentUriIndex;
        /// <summary>
        /// Current socket, replaced on every connect attempt and set to null by
        /// CloseCurrentClientSafe, so readers copy it into a local before checking its state.
        /// </summary>
        private ClientWebSocket _client;
        /// <summary>
        /// Allows one WebSocket send at a time, because ClientWebSocket does not permit overlapping
        /// SendAsync calls.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cancels the work loop and its retry delay; CloseAsync cancels it and Dispose disposes
        /// it.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        private readonly string _kkmId;
        /// <summary>
        /// Called for each non-pong message together with a continuation; passing true to that
        /// continuation sends an acknowledgement carrying the last received message id.
        /// </summary>
        private readonly Action<ResponseSample, Action<bool>> _messageCallback;
        /// <summary>
        /// Alias for StatusChanged: handlers added here are attached to that event.
        /// </summary>
        public event EventHandler<bool> e_StatusConnected
        {
            add { StatusChanged += value; }
            remove { StatusChanged -= value; }
        }

        private CancellationTokenSource _pingCts;
        private CancellationTokenSource _echoCts;
        private Task _workLoopTask;
        /// <summary>
        /// Messages queued for delivery once connected; the list itself also serves as the lock
        /// object guarding it.
        /// </summary>
        private readonly LinkedList<RequestSample> _pendingMessages = new LinkedList<RequestSample>();
        private bool _isReconnecting;
        /// <summary>
        /// Unique id of the most recently received message, used by ProcessResult for
        /// acknowledgement; every incoming message overwrites it, pongs included.
        /// </summary>
        private string _lastMessageId = "";
        /// <summary>
        /// Time of the last pong; it is reset at connect and at ping-loop start, and the ping loop
        /// reconnects when more than _pongTimeout (90 s) passes without one.
        /// </summary>
        private DateTime _lastPongTime = DateTime.MinValue;
        private readonly int _pongTimeout = 90_000;
        /// <summary>
        /// Milliseconds between pings and between echoes; the echo loop checks once a second, so an
        /// echo goes out roughly every 10 to 11 seconds.
        /// </summary>
        private readonly int _pingInterval = 5_000;
        private readonly int _echoInterval = 10_000;

        public WebSocketClient(string[] uris, string kkmId, Action<ResponseSample, Action<bool>> messageCallback)
        {
            _uris = uris ?? throw new ArgumentNullException(nameof(uris));
            if (_uris.Length == 0) throw new ArgumentException("uris cannot be empty", nameof(uris));
            _kkmId = kkmId ?? throw new ArgumentNullException(nameof(kkmId));
            _messageCallback = messageCallback ?? throw new ArgumentNullException(nameof(messageCallback));

            // Connecting begins as soon as the object is built and continues until _cts is
            // cancelled.
            _workLoopTask = Task.Run(() => WorkLoopAsync(_cts.Token));
        }

        private async Task WorkLoopAsync(CancellationToken token)
        {
            // The delay starts at 5 s and doubles after each pass up to 60 s: 5, 10, 20, 40, 60,
            // 60. It is not reset after a successful connection.
            int retryDelay = 5000;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var uri = new Uri(_uris[_currentUriIndex]);
                    LoggerModel.Create(LogLevel.Debug, $"Попытка подключения к '{uri}'");

                    // Disposes any socket left from the previous pass before creating a new one,
                    // because a used ClientWebSocket cannot connect again.
                    await CloseCurrentClientSafe().ConfigureAwait(false);
                    _client = new ClientWebSocket();

                    // The connect is bounded to 50 s and is also linked to the work-loop token, so
                    // CloseAsync can interrupt it.
                    using (var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(50)))
                    using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(connectCts.Token, token))
                    {
                        await _client.ConnectAsync(uri, linkedCts.Token).ConfigureAwait(false);
                    }

                    // Login message (type system, Info 0, the KKM id as data), sent first on every
                    // new connection before pings, echoes or queued messages.
                    var loginMessage = new RequestSample { Type = "system", Info = 0, DataString = _kkmId };
                    var sendState = await SendAsync(loginMessage).ConfigureAwait(false);
                    // Only a connection failure aborts here; the thrown exception lands in the
                    // generic handler below, which reports disconnection, stops the loops and
                    // closes the socket.
                    if (sendState == Models.SendState.Connection)
                    {
                        LoggerModel.Create(LogLevel.Warn, "Не удалось отправить идентификатор после подключения");
                        await CloseCurrentClientSafe().ConfigureAwait(false);
                        throw new Exception("Failed to send id after connect");
                    }

                    LoggerModel.Create(LogLevel.Debug, $"Успешно подключились к {uri}");
                    SafeInvokeStatus(true);
                    // Restarting the pong clock keeps the ping loop from timing out on a value
                    // left over from an earlier connection.
                    _lastPongTime = DateTime.UtcNow;

                    StartPingLoop();
                    StartEchoLoop();
                    // Queued messages are sent after the login so the server receives the id
                    // first.
                    await FlushPendingMessagesAsync().ConfigureAwait(false);

                    // Returns when the socket closes or fails; the loop then rotates to the next
                    // address and waits before reconnecting.
                    await ReceiveLoopAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation of the loop token ends the work loop for good.
                    break;
                }
                catch (Exception ex)
                {
                    LoggerModel.Create(LogLevel.Error, $"Ошибка подключения к {_uris[_currentUriIndex]}: {ex.Message}{ex.StackTrace}");
                    SafeInvokeStatus(false);

                    StopBackgroundLoops();
                    try { await CloseCurrentClientSafe().ConfigureAwait(false); } catch { }
                }

                // циклический переход по адресам
                _currentUriIndex = (_currentUriIndex + 1) % _uris.Length;

                LoggerModel.Create(LogLevel.Info, $"Следующая попытка подключения через {retryDelay / 1000} секунд...");
                try
                {
                    // The wait can be cancelled, so CloseAsync does not sit out the backoff.
                    await Task.Delay(retryDelay, token).ConfigureAwait(false);
                }
                catch (TaskCanceledException) { break; }

                retryDelay = Math.Min(retryDelay * 2, 60000);
            }
        }

        /// <summary>
        /// Reads whole text messages, possibly spread over several frames, decodes them as UTF-8
        /// and passes each parsed object to HandleMessage. Every exit, whether normal, by
        /// cancellation or by error, goes through the finally block, which reports disconnection,
        /// stops the ping and echo loops and closes the socket.
        /// </summary>
        private async Task ReceiveLoopAsync(CancellationToken token)
        {
            var buffer = new byte[8192];
            // One stateful decoder is used across frames so that a multi-byte UTF-8 character
            // split between two frames still decodes correctly; flushing on EndOfMessage resets it
            // for the next message.
            var decoder = System.Text.Encoding.UTF8.GetDecoder();
            try
            {
                while (_client != null && _client.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    var messageData = new System.Text.StringBuilder();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await _client.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);

                        // A close frame ends the loop; the finally block then does the cleanup.
                        if (result.CloseStatus.HasValue)
                        {
                            LoggerModel.Create(LogLevel.Warn, $"WebSocket закрыт: {result.CloseStatus} - {result.CloseStatusDescription}");
                            return;
                        }

                        var chunk = new char[decoder.GetCharCount(buffer, 0, result.Count, result.EndOfMessage)];
                        decoder.GetChars(buffer, 0, result.Count, chunk, 0, result.EndOfMessage);
                        messageData.Append(chunk);

                    } while (!result.EndOfMessage);

                    var jsonString = messageData.ToString();
                    // Empty or whitespace-only messages are skipped without deserializing.
                    if (string.IsNullOrWhiteSpace(jsonString)) continue;

                    try
                    {
                        var message = JsonConvert.DeserializeObject<ResponseSample>(jsonString);
                        if (message != null)
                        {
                            HandleMessage(message);
                        }
                    }
                    catch (Exception jsonEx)
                    {
                        // A malformed message is logged with its raw text and skipped; the
                        // connection stays up.
                        LoggerModel.Create(LogLevel.Error, $"Ошибка десериализации сообщения: {jsonEx}, данные: {jsonString}");
                        continue;
                    }
                }
            }
            catch (OperationCanceledException) { /* нормально */ }
            catch (WebSocketException wse)
            {
                LoggerModel.Create(LogLevel.Error, "WebSocketException при приеме: " + wse.Message);
            }
            catch (Exception ex)
            {
                LoggerModel.Create(LogLevel.Error, "Ошибка при приеме сообщения: " + ex.Message);
            }
            finally
            {
                SafeInvokeStatus(false);
                StopBackgroundLoops();
                try { await CloseCurrentClientSafe().ConfigureAwait(false); } catch { }
            }
        }

        /// <summary>
        /// Stores the message's unique id for a later acknowledgement. Messages whose Id is "pong"
        /// only refresh _lastPongTime; every other message goes to the caller's callback together
        /// with ProcessResult.
        /// </summary>
        private void HandleMessage(ResponseSample message)
        {
            if (message == null) return;
            _lastMessageId = message.UniqIdMessage ?? "";

            if (message.Id == "pong")
            {
                _lastPongTime = DateTime.UtcNow;
                return;
            }


            // Callback exceptions are logged here so they cannot end the receive loop.
            try
            {
                _messageCallback?.Invoke(message, ProcessResult);
            }
            catch (Exception ex)
            {
                LoggerModel.Create(LogLevel.Error, $"Ошибка в callback обработки сообщения: {ex}");
            }
        }

        /// <summary>
        /// Continuation handed to the callback: true sends a system message with Info 1 and the id
        /// held in _lastMessageId at that moment, and false sends nothing. The returned send state
        /// is not used.
        /// </summary>
        void ProcessResult(bool result)
        {
            if (result)
            {
                var messageOk = new RequestSample { Type = "system", Info = 1, DataString = _lastMessageId };
                SendAsync(messageOk);
            }    
        }
        /// <summary>
        /// Replaces any running ping loop. Every 5 s it sends a ping while the socket is open and
        /// checks the age of the last pong; after more than 90 s without one it starts
        /// ReconnectAsync and exits. Send errors are logged and the loop keeps going.
        /// </summary>
        private void StartPingLoop()
        {
            StopPingLoop();

            _pingCts = new CancellationTokenSource();
            var token = _pingCts.Token;

            _ = Task.Run(async () =>
            {
                LoggerModel.Create(LogLevel.Info, "Ping loop started");
                _lastPongTime = DateTime.UtcNow;

                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Local copy, because another thread can set _client to null between the
                        // check and the send.
                        var c = _client;
                        if (c != null && c.State == WebSocketState.Open)
                        {
                            var pingMessage = new RequestSample { Type = "ping", Info = 0 };
                            await SendAsync(pingMessage).ConfigureAwait(false);

                            var elapsed = DateTime.UtcNow - _lastPongTime;
                            if (elapsed.TotalMilliseconds > _pongTimeout)
                            {
                                LoggerModel.Create(LogLevel.Warn, "Pong timeout exceeded, triggering reconnect");
                                // используем безопасный ReconnectAsync (гарантия не запуститься параллельно дважды)
                                _ = ReconnectAsync();
                                // Exits right away because ReconnectAsync stops this loop anyway;
                                // the work loop makes the new connection.
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggerModel.Create(LogLevel.Error, $"Ошибка при отправке ping: {ex}");
                    }

                    try
                    {
                        await Task.Delay(_pingInterval, token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException) { break; }
                }

                LoggerModel.Create(LogLevel.Info, "Ping loop stopped");
            }, token);
        }

        /// <summary>
        /// Cancels before disposing so the running loop sees the request; errors are swallowed, so
        /// stopping twice has no effect.
        /// </summary>
        private void StopPingLoop()
        {
            if (_pingCts != null)
            {
                try { _pingCts.Cancel(); } catch { }
                try { _pingCts.Dispose(); } catch { }
                _pingCts = null;
            }
        }

        /// <summary>
        /// Replaces any running echo loop. Once a second it sends an echo when 10 s have passed,
        /// then takes up to ten queued messages and sends them in order.
        /// </summary>
        private void StartEchoLoop()
        {
            StopEchoLoop();

            _echoCts = new CancellationTokenSource();
            var token = _echoCts.Token;

            _ = Task.Run(async () =>
            {
                LoggerModel.Create(LogLevel.Info, "Echo loop started");

                DateTime lastEchoTime = DateTime.UtcNow;
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        var now = DateTime.UtcNow;
                        if ((now - lastEchoTime).TotalMilliseconds >= _echoInterval)
                        {
                            lastEchoTime = now;
                            var echoMessage = new RequestSample { Type = "echo", Info = 0, DataString = "" };
                            await SendAsync(echoMessage).ConfigureAwait(false);
                        }

                        LinkedList<RequestSample> toSend = null;
                        lock (_pendingMessages)
                        {
                            if (_pendingMessages != null && _pendingMessages.Count > 0)
                            {
                                toSend = new LinkedList<RequestSample>();
                                // At most ten messages per tick: with 25 queued, three ticks take
                                // 10, 10 and then 5.
                                for (int i = 0; i < 10 && _pendingMessages.Count > 0; i++)
                                {
                                    toSend.AddLast(_pendingMessages.First.Value);
                                    _pendingMessages.RemoveFirst();
                                }
                            }
                        }

                        if (toSend != null)
                        {
                            foreach (var msg in toSend)
                            {
                                var res = await SendAsync(msg).ConfigureAwait(false);
                                if (res == Models.SendState.Connection)
                                {
                                    // On a connection failure, the failed message and everything
                                    // after it go back to the front of the queue. Reversing them
                                    // and using AddFirst keeps their order: if batch A, B, C fails
                                    // at B, the queue becomes B, C, followed by anything queued
                                    // meanwhile.
                                    lock (_pendingMessages)
                                    {
                                        foreach (var rem in toSend.SkipWhile(m => !ReferenceEquals(m, msg)).Reverse())
                                        {
                                            _pendingMessages.AddFirst(rem);
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggerModel.Create(LogLevel.Error, $"Ошибка в echo loop: {ex}");
                    }

                    try
                    {
                        await Task.Delay(1_000, token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException) { break; }
                }

                LoggerModel.Create(LogLevel.Info, "Echo loop stopped");
            }, token);
        }

        private void StopEchoLoop()
        {
            if (_echoCts != null)
            {
                try { _echoCts.Cancel(); } catch { }
                try { _echoCts.Dispose(); } catch { }
                _echoCts = null;
            }
        }

        private void StopBackgroundLoops()
        {
            StopPingLoop();
            StopEchoLoop();
        }

        /// <summary>
        /// Blocking wrapper over SendAsync, run on the thread pool so the wait does not depend on
        /// the caller's synchronization context. Any exception, including one for a null message,
        /// becomes Connection.
        /// </summary>
        public Models.SendState SendMessage(RequestSample message)
        {
            try
            {
                return Task.Run(() => SendAsync(message)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                LoggerModel.Create(LogLevel.Error, $"SendMessage exception: {ex}");
                return Models.SendState.Connection;
            }
        }

        /// <summary>
        /// Serializes the message as JSON plus a newline and sends it as one text frame. It returns
        /// Connection without sending when there is no socket, the socket is not open, or the send
        /// lock is not obtained within 5 s. A send exception is logged, starts ReconnectAsync and
        /// also returns Connection. Failed messages are not queued here, and a null message throws.
        /// </summary>
        public async Task<Models.SendState> SendAsync(RequestSample message)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));

            var json = JsonConvert.SerializeObject(message) + "\n";
            var buffer = System.Text.Encoding.UTF8.GetBytes(json);

            var client = _client;
            if (client == null) return Models.SendState.Connection;
            try
            {
                if (client.State != WebSocketState.Open) return Models.SendState.Connection;
            }
            catch (ObjectDisposedException) { return Models.SendState.Connection; }
            catch (Exception) { return Models.SendState.Connection; }

            try
            {
                if (!await _sendLock.WaitAsync(5000).ConfigureAwait(false))
                {
                    LoggerModel.Create(LogLevel.Warn, "Не удалось получить send lock за 5 сек.");
                    return Models.SendState.Connection;
                }
                try
                {
                    // Re-read after taking the lock, because the socket may have been closed or
                    // replaced while this call waited.
                    client = _client;
                    if (client == null) return Models.SendState.Connection;

                    try
                    {
                        if (client.State != WebSocketState.Open) return Models.SendState.Connection;
                    }
                    catch (ObjectDisposedException) { return Models.SendState.Connection; }

                    // full message
                    await client.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
                    return Models.SendState.Success;
                }
                finally
                {
                    // Release can fail once Dispose has disposed the semaphore; that failure is
                    // ignored.
                    try { _sendLock.Release(); } catch { }
                }
            }
            catch (Exception ex)
            {
                LoggerModel.Create(LogLevel.Error, $"Ошибка отправки сообщения: {ex}");
                _ = ReconnectAsync();
                return Models.SendState.Connection;
            }
        }

        /// <summary>
        /// Copies the whole queue to a local list, clears the queue and sends the copy in order. On
        /// the first connection failure, the failed message and everything after it are appended to
        /// the end of the queue, behind anything queued meanwhile.
        /// </summary>
        private async Task FlushPendingMessagesAsync()
        {
            LinkedList<RequestSample> toSend = null;
            lock (_pendingMessages)
            {
                if (_pendingMessages != null && _pendingMessages.Count > 0)
                {
                    toSend = new LinkedList<RequestSample>(_pendingMessages);
                    _pendingMessages.Clear();
                }
            }

            if (toSend == null) return;

            foreach (var msg in toSend)
            {
                var res = await SendAsync(msg).ConfigureAwait(false);
                if (res == Models.SendState.Connection)
                {
                    lock (_pendingMessages)
                    {
                        foreach (var rem in toSend.SkipWhile(m => !ReferenceEquals(m, msg)))
                        {
                            _pendingMessages.AddLast(rem);
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Closes the current socket with a normal-closure handshake if it is open, bounded to 3 s,
        /// then disposes it. _client is cleared only when it still refers to the same instance, so
        /// a socket created meanwhile by the work loop is left in place. Errors are logged or
        /// swallowed, never thrown.
        /// </summary>
        private async Task CloseCurrentClientSafe()
        {
            try
            {
                var client = _client;
                if (client != null)
                {
                    try
                    {
                        if (client.State == WebSocketState.Open)
                        {
                            try
                            {
                                var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                                await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", closeCts.Token).ConfigureAwait(false);
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch (ObjectDisposedException) { /* ok */ }
                    catch (Exception ex)
                    {
                        LoggerModel.Create(LogLevel.Error, $"Ошибка при закрытии _client: {ex}");
                    }

                    try { client.Dispose(); } catch { }
                    if (ReferenceEquals(_client, client)) _client = null;
                }
            }
            catch (Exception ex)
            {
                LoggerModel.Create(LogLevel.Error, $"Ошибка закрытия соединения: {ex}");
            }
        }

        private readonly object _reconnectLock = new object();

        /// <summary>
        /// The _isReconnecting flag lets only one run at a time, whether it was started by a pong
        /// timeout or by a send failure. It stops the loops, closes the socket and advances the
        /// address index; with the socket gone, the receive loop ends and the work loop connects
        /// again.
        /// </summary>
        private async Task ReconnectAsync()
        {
            lock (_reconnectLock)
            {
                if (_isReconnecting) return;
                _isReconnecting = true;
            }

            try
            {
                LoggerModel.Create(LogLevel.Debug, "Реконнект к " + _uris[_currentUriIndex] + "...");

                StopBackgroundLoops();

                try { await CloseCurrentClientSafe().ConfigureAwait(false); } catch { }

                _currentUriIndex = (_currentUriIndex + 1) % _uris.Length;

                // просто выходим — workLoop сам подключится
            }
            finally
            {
                _isReconnecting = false;
            }
        }

        /// <summary>
        /// Cancels the work loop, stops the background loops and closes the socket. It then waits
        /// up to 5 s for the work loop, and if the loop has not finished, cancels again and waits
        /// up to 2 s more. Errors are logged, not thrown.
        /// </summary>
        public async Task CloseAsync()
        {
            try
            {
                try { _cts.Cancel(); } catch { }
                StopBackgroundLoops();

                try { await CloseCurrentClientSafe().ConfigureAwait(false); } catch { }

                var workLoop = _workLoopTask;
                if (workLoop != null)
                {
                    var finished = await Task.WhenAny(workLoop, Task.Delay(5000)).ConfigureAwait(false);
                    if (!ReferenceEquals(finished, workLoop))
                    {
                        try { _cts.Cancel(); } catch { }
                        try { await Task.WhenAny(workLoop, Task.Delay(2000)).ConfigureAwait(false); } catch { }
                    }
                    _workLoopTask = null;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                LoggerModel.Create(LogLevel.Error, $"Ошибка CloseAsync: {ex}");
            }
        }

        /// <summary>
        /// Synchronous shutdown for callers that cannot await: it waits at most 5 s for CloseAsync
        /// and logs when that is exceeded. Cancellation and WebSocket exceptions are ignored;
        /// others are logged.
        /// </summary>
        public void StopProcess()
        {
            try
            {
                // синхронно, но с таймаутом чтобы не заблокировать навсегда
                if (!CloseAsync().Wait(5000))
                {
                    LoggerModel.Create(LogLevel.Warn, "CloseAsync не завершился за 5 секунд, продолжим (фоновые задачи завершаются асинхронно).");
                }
            }
            catch (AggregateException ag)
            {
                foreach (var inner in ag.InnerExceptions)
                {
                    if (inner is OperationCanceledException) continue;
                    if (inner is TaskCanceledException) continue;
                    if (inner is WebSocketException) continue;
                    LoggerModel.Create(LogLevel.Error, $"StopProcess AggregateException: {inner}");
                }
            }
            catch (OperationCanceledException) { }
            catch (WebSocketException) { }
            catch (Exception ex)
            {
                LoggerModel.Create(LogLevel.Error, $"StopProcess exception: {ex}");
            }
        }

        public void Dispose()
        {
            // The full shutdown runs first so that the loops see cancellation before the token
            // source and the send lock are disposed.
            StopProcess();

            try { _cts.Dispose(); } catch { }
            try { _sendLock.Dispose(); } catch { }
        }

        /// <summary>
        /// Queues a message for later delivery by the echo loop or by the flush after the next
        /// login, with no immediate send; null is ignored.
        /// </summary>
        public void AddElementDelayedData(RequestSample message)
        {
            if (message == null) return;
            lock (_pendingMessages)
            {
                _pendingMessages.AddLast(message);
            }
        }

        /// <summary>
        /// Raised with true after connect and login succeed, and with false on a failed attempt or
        /// when receiving stops; it is raised from background threads.
        /// </summary>
        public event EventHandler<bool> StatusChanged;

        /// <summary>
        /// Handler exceptions are logged so they cannot break the work loop or the receive loop.
        /// </summary>
        private void SafeInvokeStatus(bool status)
        {
            try
            {
                StatusChanged?.Invoke(this, status);
            }
            catch (Exception ex)
            {
                LoggerModel.Create(LogLevel.Error, $"StatusChanged handler error: {ex}");
            }
        }
    }
}
