/*
 * Keeps a list of order records for the current KKM id, downloaded as JSON from a URL template in
 * settings and cached to a file in the user's application data folder. StartUpdateTimer copies the
 * URL and restores the cached list. It then starts a timer that calls UpdateOrdersList after 10
 * seconds and every minute after that. SetKkmId triggers an extra update on a new thread when the
 * id changes. A successful download replaces Orders, rewrites the cache and raises OrdersUpdated,
 * while three failures in a row pause downloads for an hour.
 */
using KKMCommon.Models;
using Newtonsoft.Json;
using NLog;
using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace KKMLib.OrderList
{

    public class OrderInfo
    {
        public string Type;
        public string Code;
        public string Address;
        public string Delivery;
        public string Prepare;
        public string clear_sum;
        public string payment_type;
        public string blank_print;
        public OrderProduct[] Products;
    }

    public class OrderProduct
    {
        public string Title;
        public int Count;
    }

    public static class OrderListManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Time the one-hour pause started; DateTime.MinValue means no pause is active. It is set
        /// when m_count_error reaches 3 and cleared after a success or once the hour has passed.
        /// </summary>
        private static DateTime m_pause_error_wait = DateTime.MinValue;
        /// <summary>
        /// Counts failures since the last success or the last pause reset; reaching 3 starts the
        /// pause.
        /// </summary>
        private static int m_count_error = 0;


        private const int m_timerPeriodMinutes = 1;
        private const int PAUSE_HOUR_ERROR = 1;
        /// <summary>
        /// Passed to String.Format with the KKM id as argument {0}. It stays empty unless settings
        /// supply a URL, and UpdateOrdersList returns early while it is empty.
        /// </summary>
        private static string m_OrderListUrl = @"";
        
        private static Timer _Timer;
        private static string _KkmId;

        /// <summary>
        /// Holds the last list parsed from the server or from the cache file, and stays null until
        /// one of them succeeds.
        /// </summary>
        public static OrderInfoTable[] Orders { get; private set; }

        /// <summary>
        /// Raised with null sender and null args after a successful download and file write. It is
        /// not raised when the list comes from the cache.
        /// </summary>
        public static event EventHandler OrdersUpdated;

        public static void StartUpdateTimer(string kkmId)
        {
            if (!String.IsNullOrEmpty(AppConstantSettings.AppConstantParameters.OrderListUrl) && AppConstantSettings.AppConstantParameters.OrderListUrl != "")
            {
                m_OrderListUrl = AppConstantSettings.AppConstantParameters.OrderListUrl;
            }

            _KkmId = kkmId;
            // The cache is loaded before the timer starts, so Orders holds the last saved list
            // until the first download 10 seconds later. The true state argument is not read by
            // UpdateOrdersList.
            LoadSavedData();
            _Timer = new Timer(UpdateOrdersList, true, TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(m_timerPeriodMinutes));
        }

        public static void SetKkmId(string kkmId)
        {
            if (kkmId != _KkmId)
            {
                _KkmId = kkmId;
                // Updates at once for the new id instead of waiting for the next tick. The thread
                // waits on the method lock if a timer update is running.
                new Thread(_ => UpdateOrdersList(null)).Start();
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)] // обновление от таймера и от смены ККМ не идут одновременно
        private static void UpdateOrdersList(object state)
        {
            if (String.IsNullOrEmpty(_KkmId))
                return; // скорее всего - кксм еще не подключен

            if (m_OrderListUrl == "")
                return; // скорее всего - список заказов отключен

            // Failures at minutes 0, 1 and 2 bring the counter to 3 and stamp the pause at minute
            // 2. Calls until minute 62 return here. The first call after that clears both fields
            // and tries again, so three more failures are needed for the next pause.
            if (m_pause_error_wait != DateTime.MinValue)
            {
                if (DateTime.Now - m_pause_error_wait <= TimeSpan.FromHours(PAUSE_HOUR_ERROR))
                    return;
                m_pause_error_wait = DateTime.MinValue;
                m_count_error = 0; // обнуляем счетчик и возобновляем запросы
            }

            try
            {
                var url = String.Format(m_OrderListUrl, _KkmId);
                using (WebClient client = new WebClient())
                {
                    byte[] rawJson = client.DownloadData(url);
                    var sData = Encoding.UTF8.GetString(rawJson);
                    // Orders is replaced before the file is written. If the write throws, the new
                    // list stays in memory, but the event is skipped and the call counts as a
                    // failure.
                    Orders = JsonConvert.DeserializeObject<OrderInfoTable[]>(sData);
                    SaveToFile(sData);
                }
                OrdersUpdated?.Invoke(null, null);
                m_pause_error_wait = DateTime.MinValue;
                m_count_error = 0;
            }
            catch(WebException exweb)
            {
                m_count_error ++;
                LoggerModel.Create(LogLevel.Warn, $"Список заказов - ошибка получения данных по заказам (текущий счетчик ошибок: {m_count_error}), описание WebClient ошибки: {exweb.Message}", "");
            }
            catch (Exception ex)
            {
                m_count_error++;
                LoggerModel.Create(LogLevel.Warn, $"Список заказов - ошибка получения данных по заказам (текущий счетчик ошибок: {m_count_error}), описание ошибки: {ex.Message}", "");

            }

            // Checked after every call, but it can only fire on a failing path, because a success
            // zeroes the counter.
            if (m_count_error >= 3)
            {
                m_pause_error_wait = DateTime.Now;
                LoggerModel.Create(LogLevel.Warn, $"Список заказов - ошибка получения данных по заказам, превышен счетчик подряд ошибок, зафиксировано время, для длительной паузы, перед возобновлением запросов: {m_pause_error_wait}", "");

            }
        }

        /// <summary>
        /// Restores the cache at startup. A missing file leaves Orders unchanged, and read or parse
        /// errors are only logged.
        /// </summary>
        private static void LoadSavedData()
        {
            try
            {
                var fileName = GetSaveFilePath();
                if (File.Exists(fileName))
                {
                    using (StreamReader sr = new StreamReader(fileName, Encoding.UTF8))
                    {
                        Orders = JsonConvert.DeserializeObject<OrderInfoTable[]>(sr.ReadToEnd());
                    }
                }
            }
            catch (Exception exc)
            {
                LoggerModel.Create(LogLevel.Warn, "Список заказов - ошибка при загрузке списка сохраненных заказов: " + exc.Message, "");
            }
        }

        /// <summary>
        /// Overwrites the cache with the raw downloaded text rather than a reserialized copy, so
        /// LoadSavedData parses exactly what the server sent.
        /// </summary>
        private static void SaveToFile(String sData)
        {
            using (StreamWriter sw = new StreamWriter(GetSaveFilePath(), false, Encoding.UTF8))
            {
                sw.Write(sData);
            }
        }

        /// <summary>
        /// Creates the KKMAgent folder under the roaming application data folder if needed, so both
        /// the reader and the writer can assume it exists.
        /// </summary>
        private static string GetSaveFilePath()
        {
            var appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KKMAgent");
            if (!Directory.Exists(appDir))
                Directory.CreateDirectory(appDir);
            return Path.Combine(appDir, "orders.xml");
        }
    }
}
