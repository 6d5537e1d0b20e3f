/*
 * Keeps a TLS connection to a server alive on a background thread and exchanges newline-terminated
 * JSON messages over it. The constructor parses "host:port" and starts a thread whose endless loop
 * calls Connect, then disposes the echo timer, raises e_StatusConnected(false), waits five seconds
 * and tries again. Connect opens TCP and the SslStream, authenticates, sends a "system" request
 * carrying m_kkm, starts a periodic "echo" request, raises e_StatusConnected(true) and then blocks
 * in ReceiveMessage until reading fails. Each received message goes to the callback together with
 * ProcessResult, which acknowledges it when given true. m_sslStream is written from the receive
 * thread, the timer thread and the callback, so writes are serialized by m_sendLock.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using KKMCommon.Models;
using KKMLib.Models;
using NLog;
using Newtonsoft.Json;
using System.Threading;
using System.Text;
using System.Timers;
using System.Threading.Tasks;

namespace KKMLib.Logic
{
    public class SSLSocketClient
    {
        private readonly string m_server = "";
        private readonly int m_port;

        private TcpClient m_client;
        private SslStream m_sslStream;
        private System.Timers.Timer m_timerEcho;
        private readonly string m_kkm;
        /// <summary>
        /// Echo interval in milliseconds (10 seconds), used when each connection creates its timer.
        /// </summary>
        private int m_periodEcho = 10000;
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by HandlerMessage for every received message and read by ProcessResult.
        /// </summary>
        private string m_uniqIdMessage = "";
        private readonly object m_sendLock = new object();

        /// <summary>
        /// Receives each parsed response plus ProcessResult; calling that delegate with true sends
        /// the acknowledgement.
        /// </summary>
        private readonly Action<ResponseSample, Action<bool>> d_MessageReceivedCallback;

        private Thread m_thread;

        public event EventHandler<bool> e_StatusConnected;

        /// <summary>
        /// Example: "host:5000" gives server "host" and port 5000; "host" gives port 0; "a:b:c"
        /// leaves the server empty and the port 0. A non-numeric port makes int.Parse throw here,
        /// before the thread starts.
        /// </summary>
        public SSLSocketClient(string a_connect, string a_kkm, 
            Action<ResponseSample, Action<bool>> a_messageReceivedCallback)
        {
            m_kkm = a_kkm;
            d_MessageReceivedCallback = a_messageReceivedCallback;

            char[] delimiter = { ':' };
            string[] strList = a_connect.Split(delimiter);
            if (strList.Length < 2)
            {
                m_server = strList[0];
            }

            if (strList.Length == 2)
            {
                m_port = int.Parse(strList[1]);
                m_server = strList[0];                   
            }

            m_thread = new Thread(StartWork);
            m_thread.Start();                       
        }

        private void StartWork()
        {
            // Runs until the thread is aborted; Connect only returns once a connection attempt has
            // failed or ended.
            while (true)
            {
                Connect();

                // The timer from the previous connection is unhooked and disposed so echoes stop
                // while disconnected.
                if (m_timerEcho != null)
                {
                    m_timerEcho.Elapsed -= OnTimedEvent;
                    m_timerEcho.Stop();
                    m_timerEcho.Dispose();
                }

                if (e_StatusConnected != null)
                {
                    e_StatusConnected(this, false);
                }

                Thread.Sleep(5 * 1000);
            }
        }

        /// <summary>
        /// Thread.Abort raises ThreadAbortException in the loop thread; the timer, stream and
        /// client are closed afterwards.
        /// </summary>
        public void StopProcess()
        {
            if (m_thread != null)
            {
                m_thread.Abort();
            }

            if (m_timerEcho != null)
            {
                m_timerEcho.Stop();
                m_timerEcho.Dispose();
            }

            if (m_sslStream != null)
            {
                m_sslStream.Close();
            }

            if (m_client != null)
            {
                m_client.Close();
            }
        }

        /// <summary>
        /// Raised on a timer thread every m_periodEcho milliseconds as a keep-alive.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            var v_requestGetSystemInfo = new RequestSample
            {
                Type = "echo",
                Info = 0,
                DataString = ""
            };

            SendMessage(v_requestGetSystemInfo);
        }

        /// <summary>
        /// messageData and decoder live for the whole connection so bytes after one newline, and
        /// split UTF-8 sequences, carry over to the next ReadMessage call. The loop ends when the
        /// stream can no longer read or an IOException (including a server close) is thrown; null
        /// results from blank or malformed lines are skipped.
        /// </summary>
        private void ReceiveMessage()
        {
            ResponseSample v_messageReceive;
            StringBuilder messageData = new StringBuilder();
            Decoder decoder = Encoding.UTF8.GetDecoder();

            try
            {
                while (true)
                {
                    if (m_sslStream.CanRead)
                    {
                        v_messageReceive = ReadMessage(m_sslStream, messageData, decoder);

                        if (v_messageReceive != null)
                        {
                            HandlerMessage(v_messageReceive);
                            Thread.Sleep(1);
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        private void HandlerMessage(ResponseSample a_message)
        {
            if (a_message == null)
                return;

            m_uniqIdMessage = a_message.UniqIdMessage;
            d_MessageReceivedCallback(a_message, ProcessResult);
        }

        /// <summary>
        /// On true, sends a "system" request with Info 1 and the UniqIdMessage stored by the most
        /// recent HandlerMessage call; false sends nothing.
        /// </summary>
        private void ProcessResult(bool a_result)
        {
            if (a_result)
            {
                var v_requestGetSystemInfo = new RequestSample
                {
                    Type = "system",
                    Info = 1,
                    DataString = m_uniqIdMessage
                };

                SendMessage(v_requestGetSystemInfo);
            }
        }

        private ResponseSample ReadMessage(SslStream sslStream, StringBuilder messageData, Decoder decoder)
        {
            ResponseSample v_message = null;
            var b = new byte[2048];
            int bytes = -1;

            // Use Decoder class to convert from bytes to UTF8
            // in case a character spans two buffers.
            // messageData and decoder keep what was read after the end of the previous message

            while (messageData.ToString().IndexOf("\n") == -1 && bytes != 0)
            {
                bytes = sslStream.Read(b, 0, b.Length);

                char[] chars = new char[decoder.GetCharCount(b, 0, bytes)];
                decoder.GetChars(b, 0, bytes, chars, 0);
                messageData.Append(chars);
            }

            // Read returning 0 means the server ended the stream; the IOException ends
            // ReceiveMessage.
            if (bytes == 0)
                throw new IOException("Соединение закрыто сервером");

            // Takes text up to and including the first newline. Example: buffer "{a}\n{b" gives
            // message "{a}\n" and leaves "{b" for the next call.
            var message = messageData.ToString(0, messageData.ToString().IndexOf("\n") + 1);
            messageData.Remove(0, message.Length);

            if (message != "")
            {
                try
                {
                    v_message = JsonConvert.DeserializeObject<ResponseSample>(message);
                }
                catch (Exception ex)
                {
                    // A line that fails to deserialize is logged and yields null, so the receive
                    // loop skips it and continues.
                    LoggerModel.Create(LogLevel.Error, $"SSL клиент - ошибка десериализации сообщения: {ex.Message}, данные: {message}");
                }

                return v_message;
            }

            return v_message;
        }

        private void Connect()
        {
            try
            {
                // Only the SslStream creation below runs under this five-second token; the
                // TcpClient constructor connects synchronously before it.
                CancellationTokenSource v_cancellationTokenSource = new CancellationTokenSource();
                v_cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(5));
                
                try
                {
                    m_client = new TcpClient(m_server, m_port);

                    Task.Factory.StartNew(() => {                    
                            // The validation callback accepts a certificate only when there are no
                            // SSL policy errors.
                            m_sslStream = new SslStream(
                                        m_client.GetStream(),
                                        false,
                                        new RemoteCertificateValidationCallback((sender, certificate, chain, errors) => { return errors == SslPolicyErrors.None; }),
                                        null
                                        );                                                                                                               
                    }, 
                    v_cancellationTokenSource.Token).Wait(v_cancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                    m_client = null;
                    m_sslStream = null;
                }
                catch (Exception)
                {
                    m_client = null;
                    m_sslStream = null;
                }

                // Any failure above leaves m_sslStream null; throwing jumps to the outer catch so
                // the finally block closes what was opened.
                if (m_sslStream == null)
                {
                    throw new Exception();
                }

                // The server name must match the name on the server certificate.
                m_sslStream?.AuthenticateAsClient("cert-host.example");

                // The first request after the handshake sends the m_kkm value with Type "system"
                // and Info 0.
                var v_requestGetSerialNumber = new RequestSample
                {
                    Type = "system",
                    Info = 0,
                    DataString = m_kkm
                };

                SendMessage(v_requestGetSerialNumber);

                // A new timer is created on every successful connection; StartWork disposes it
                // after the connection ends.
                m_timerEcho = new System.Timers.Timer(m_periodEcho);

                m_timerEcho.Elapsed += OnTimedEvent;
                m_timerEcho.Start();

                if (e_StatusConnected != null)
                    e_StatusConnected(this, true);

                // Blocks this thread until the connection stops delivering data.
                ReceiveMessage();
            }
            catch (Exception)
            {
                // Every failure is swallowed here; StartWork raises the disconnected status and
                // retries.
                return;
            }
            finally
            {
                // Runs on every exit path so each attempt releases its stream and socket before
                // the next one.
                m_sslStream?.Close();

                m_client?.Close();
            }       
        }

        /// <summary>
        /// The trailing newline is the message delimiter that ReadMessage splits on at the other
        /// end.
        /// </summary>
        public void SendMessage(RequestSample a_message)
        {
            string v_message = "";

            try
            {
                v_message = JsonConvert.SerializeObject(a_message) + "\n";
            }
            catch (Exception)
            {
            }

            // A message that fails to serialize is dropped silently.
            if (v_message == "")
                return;

            if (m_sslStream != null)
            {
                var b = Encoding.UTF8.GetBytes(v_message);
                // The lock keeps timer, callback and receive-thread writes from interleaving their
                // bytes on the stream.
                lock (m_sendLock) m_sslStream.Write(b, 0, b.Length);
            }
        }

        /// <summary>
        /// Disposes the echo timer, waits five seconds and calls Connect on the calling thread.
        /// </summary>
        private void Reconnect()
        {
            if (m_timerEcho != null)
            {
                m_timerEcho.Elapsed -= OnTimedEvent;
                m_timerEcho.Stop();
                m_timerEcho.Dispose();
            }

            Thread.Sleep(1000 * 5);

            Connect();
        }

        private bool ValidateCertificate(object sender, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return false;
        }
    }
}
