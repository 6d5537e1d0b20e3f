/*
 * Turns each NLog event into an ElasticLogger record and posts the records as JSON to a fixed
 * collector URL. SetSetting must run first; until then Write only raises LogSignal. Write adds
 * records to a shared queue capped at 100. Depending on the kkm-server flag and IsService, it also
 * starts a background drain. ProcessHttpSendLog lets one drain run at a time and sends a few
 * records per call.
 */
using Newtonsoft.Json;
using NLog;
using NLog.Common;
using NLog.Targets;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace KKMLib
{
    [Target("LoggerTarget")]
    public class LoggerTarget : TargetWithLayout
    {
        private static string URL_LOG = "https://logs.example/log-collector/logs";
        static string m_exchangeValue = "";
        static string m_categoryValue = "";
        static string m_partnerValue = "";
        /// <summary>
        /// Set only by SetSetting; before that, Write drops every event after raising LogSignal.
        /// </summary>
        static bool m_settingAccept = false;
        static string m_agentId = "";
        static bool m_loggerWithKkmServer = false;
        public static event EventHandler<LogEventInfo>? LogSignal;
        public static event EventHandler<ElasticLogger>? LogSend;
        /// <summary>
        /// 1 while a drain runs and 0 otherwise. It is switched with Interlocked so that
        /// overlapping Task.Run calls do not start a second drain.
        /// </summary>
        private static int _HttpLogProcessing = 0;
        private static ConcurrentQueue<ElasticLogger> m_elasticLogs = new ConcurrentQueue<ElasticLogger>();

        public static bool IsLoggerKkmServer()
        {
            return m_loggerWithKkmServer;
        }

        public static ConcurrentQueue<ElasticLogger> GetConcurrentElasticLogs()
        {
            return m_elasticLogs;
        }

        public static void SetSetting(bool a_loggerRabbitKkmServer, string a_exchangeValue, string a_categoryValue, string a_partnerValue, string a_agentID = "")
        {
            m_exchangeValue = a_exchangeValue;
            m_categoryValue = a_categoryValue;
            m_partnerValue = a_partnerValue;
            m_loggerWithKkmServer = a_loggerRabbitKkmServer;
            m_agentId = a_agentID;
            m_settingAccept = true;
        }

        protected override void Write(LogEventInfo logEvent)
        {
            try
            {
                // Raised for every event, before the settings and agent id checks below.
                LogSignal?.Invoke(this, logEvent);
                if (!m_settingAccept)
                {
                    return;
                }
                // The event is dropped when SetSetting gave no agent id and no global parameters
                // are loaded.
                if (m_agentId == "" && AppSettings.GlobalParameters == null)
                {
                    return;
                }

                // When global parameters are loaded, their AgentId wins over the id passed to
                // SetSetting.
                string agentId = AppSettings.GlobalParameters == null ? m_agentId : AppSettings.GlobalParameters.AgentId;

                ElasticLogger el = new ElasticLogger()
                {
                    category = m_categoryValue,
                    partner = m_partnerValue,
                    level = logEvent.Level.Name.ToLower(),
                    data = logEvent.FormattedMessage,
                    uuid = agentId
                };

                // Sends over HTTP when parameters are loaded and either the kkm-server flag is off
                // or the process is not a service. With the flag on and IsService true, records
                // are only queued for readers of GetConcurrentElasticLogs.
                if (AppSettings.GlobalParameters != null && (!m_loggerWithKkmServer || (m_loggerWithKkmServer && !AppSettings.GlobalParameters.IsService)))
                {
                    // Once 100 records are waiting, new records are discarded.
                    if (m_elasticLogs.Count < 100)
                    {
                        m_elasticLogs.Enqueue(el);
                    }
                    Task.Run(() => ProcessHttpSendLog());
                }
                else
                {
                    if (m_elasticLogs.Count < 100)
                    {
                        m_elasticLogs.Enqueue(el);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static async Task ProcessHttpSendLog()
        {
            // Exchange returns the previous value, so a 1 means another drain is already running
            // and this call returns.
            if (Interlocked.Exchange(ref _HttpLogProcessing, 1) == 1)
            {
                return;
            }
            try
            {
                var saveTime = DateTime.Now;
                int countForSecond = 0;
                while (m_elasticLogs.TryDequeue(out var logObject))
                {
                    // A single call sends at most 5 records, or stops after 2 seconds. The rest
                    // wait for the next Write that starts a drain; for example, 12 queued records
                    // need three drains (5, 5, 2).
                    countForSecond++;
                    if (!await HttpSendLogAsync(logObject))
                    {
                        // A failed record goes back to the tail, which can change the order, and
                        // the loop stops instead of retrying at once.
                        m_elasticLogs.Enqueue(logObject);
                        break;
                    }
                    if (countForSecond >= 5 || DateTime.Now - saveTime > TimeSpan.FromSeconds(2))
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                // Cleared in finally so that an exception cannot leave the flag at 1 and block
                // every later drain.
                Interlocked.Exchange(ref _HttpLogProcessing, 0);
            }
            return;
        }

        public static async Task<bool> HttpSendLogAsync(ElasticLogger logObject)
        {
            try
            {
                using var client = new HttpClient();
                var content = new StringContent(JsonConvert.SerializeObject(logObject), Encoding.UTF8, "application/json");
                var response = await client.PostAsync(URL_LOG, content);

                // Any non-success status counts as a failure, which makes the caller put the
                // record back in the queue.
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
    
    /// <summary>
    /// The lowercase property names become the JSON field names of the posted record.
    /// </summary>
    public class ElasticLogger
    {
        public string category { get; set; }
        public string partner { get; set; }
        public string uuid { get; set; }
        public string level { get; set; }
        public string data { get; set; }
    }

}
