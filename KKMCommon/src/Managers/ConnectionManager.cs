using KKMCommon.Models;
using NLog;
using RabbitMQ.Client;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace KKMCommon.Manager
{
    /// <summary>
    /// Управляет созданием и переподключением к соединению
    /// </summary>
    internal sealed class ConnectionManager : IDisposable
    {
        #region Статические поля

        /// <summary>
        /// Кэш созданных подключений. Нужен для того, чтобы можно было переиспользовать единожды созданные подключения.
        /// Если не кэшировать, то новое создаётся каждый раз при каждом обращении
        /// </summary>
        private static readonly Dictionary<string, ConnectionManager> _Instances = new Dictionary<string, ConnectionManager>();

        /// <summary>
        /// Блокировка для одновременного создания экземпляра
        /// </summary>
        private static readonly object _InstanceLock = new object();

        #endregion Статические поля

        #region Поля

        /// <summary>
        /// Логгер
        /// </summary>
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Семафор переподключения. Проверяет, что на данный момент нет других активных попыток подключения к серверу
        /// </summary>
        private readonly SemaphoreSlim _SemaphoreReconnect = new SemaphoreSlim(1);

        /// <summary>
        /// Соединение с RabbitMq
        /// </summary>
        private IConnection _Connection;

        /// <summary>
        /// Флаг, указывающий, что данное соединение уничтожается
        /// </summary>
        private bool _IsDisposed = false;

        /// <summary>
        /// Список строк подключения
        /// </summary>
        private readonly string[] _connectionStrings;

        /// <summary>
        /// Non-null only while a reconnect is pending. It fires every 5 s and is disposed and
        /// nulled after a successful reconnect.
        /// </summary>
        private System.Timers.Timer _reconnectTimer;

#pragma warning disable IDE1006 // Стили именования - камелкейс не нужен в этом бесхитростном классе
        private ConnectionStatus m_statusConnection = ConnectionStatus.Unknown;
#pragma warning restore IDE1006 // Стили именования
        private object m_statusConnectionLock = new object();

        #endregion Поля

        #region События

        /// <summary>
        /// Возникает в случае ошибки при переподключении
        /// </summary>
        public event EventHandler ReconnectError;

        /// <summary>
        /// Возникает после успешного переподключения
        /// после краша и переинициализации каналов
        /// </summary>
        public event EventHandler Reconnected;

        #endregion События

        #region Конструкторы

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="connectionStrings">Список строк подключения</param>
        private ConnectionManager(string[] connectionStrings)
        {
            _connectionStrings = connectionStrings;

            // Connects in the constructor. If CreateConnection throws, the exception leaves
            // GetOrConnect and nothing is cached for that key.
            Connect();
        }

        #endregion Конструкторы

        #region Статические методы

        /// <summary>
        /// Возвращает существующее или создаёт новый экземпляр менеджера соединений
        /// </summary>
        /// <param name="connectionStrings">Список строк подключения</param>
        public static ConnectionManager GetOrConnect(string[] connectionStrings)
        {
            lock (_InstanceLock)
            {
                // The key depends on order: ["a","b"] and ["b","a"] create two separate managers.
                // Entries are never removed, even after Dispose.
                String cacheKey = String.Join(",", connectionStrings);
                if (!_Instances.ContainsKey(cacheKey))
                {
                    _Instances[cacheKey] = new ConnectionManager(connectionStrings);
                }

                return _Instances[cacheKey];
            }
        }

        /// <summary>
        /// Изменить статус соединения
        /// </summary>
        /// <param name="a_newStatus"></param>
        private void ChangeConnectStatus(ConnectionStatus a_newStatus)
        {
            lock (m_statusConnectionLock)
            {
                m_statusConnection = a_newStatus;
            }
        }

        #endregion Статические методы

        #region Методы

        /// <summary>
        /// Создаёт подключение
        /// </summary>
        private void Connect()
        {
            // Each connect, including a reconnect, picks a random server from the list, so a
            // reconnect may land on a different server.
            Random rnd = new Random();
            var index = rnd.Next(_connectionStrings.Length);
            var connectionString = _connectionStrings[index];

            var factory = new ConnectionFactory()
            {
                Uri = new Uri(connectionString),
                RequestedHeartbeat = 10,
                ContinuationTimeout = TimeSpan.FromSeconds(60),
                AutomaticRecoveryEnabled = false
            };

            _Connection = factory.CreateConnection();
            // This also fires when ReconnectAttempt closes the old connection. StartReconnect then
            // finds the running timer and does nothing.
            _Connection.ConnectionShutdown += (connection, reason) =>
            {
                if (_IsDisposed)
                {// Специально закрыли/уничтожили
                    return;
                }

                LoggerModel.Create(NLog.LogLevel.Warn, $"RabbitMQ - отключение соединения, код ответа: {reason.ReplyCode}, описание: {reason.ReplyText}");
                StartReconnect();
            };
        }

        /// <summary>
        /// Уничтожает объект соединения
        /// </summary>
        public void Dispose()
        {
            // The flag is set before the connection is disposed, so the shutdown handler this
            // triggers returns without reconnecting.
            _IsDisposed = true;
            _reconnectTimer?.Stop();
            _Connection?.Dispose();
        }

        /// <summary>
        /// Создаёт канал
        /// </summary>
        /// <returns>Канал</returns>
        public IModel CreateChannel()
        {
            // During a reconnect _Connection is briefly null, and this call then throws.
            return _Connection.CreateModel();
        }

        /// <summary>
        /// Начинает процесс переподключения в случае разрыва соединения
        /// </summary>
        private void StartReconnect()
        {
            if (_IsDisposed)
            {// Бесполезно переподключаться, если соединение уничтожено
                return;
            }

            // Only one timer exists at a time; repeated disconnect notifications while
            // reconnecting have no effect.
            if (_reconnectTimer == null)
            {
                _reconnectTimer = new System.Timers.Timer(5000);
                _reconnectTimer.Elapsed += ReconnectAttempt;
                _reconnectTimer.Start();
            }
        }

        /// <summary>
        /// Процесс переподключения
        /// </summary>
        private async void ReconnectAttempt(object sender, System.Timers.ElapsedEventArgs args)
        {
            if (_IsDisposed)
            {// Бесполезно переподключаться, если соединение уничтожено
                return;
            }

            await _SemaphoreReconnect.WaitAsync().ConfigureAwait(false);
            // Если получится ожидать семафор, значит других активных попыток подключения нет

            if (_Connection?.IsOpen ?? false)
            {// OK, недоступность уже исправлена
                _SemaphoreReconnect.Release();
                return;
            }

            LoggerModel.Create(LogLevel.Warn, "RabbitMQ - повторное подключение");

            if (_Connection != null)
            {
                try
                {
                    _Connection.Close();
                }
                catch (RabbitMQ.Client.Exceptions.AlreadyClosedException)
                { }
                catch (System.IO.IOException)
                { }

                _Connection = null;
            }

            // Stopped during the attempt so that no ticks pile up; on failure it is restarted to
            // retry in 5 s.
            _reconnectTimer.Stop();
            try
            {
                Connect();

                // Subscribers are told only after Connect succeeds, so they can create channels on
                // the new connection.
                Reconnected?.Invoke(this, null);

                // The timer is nulled before the IsOpen check so that StartReconnect can create a
                // new timer.
                _reconnectTimer.Dispose();
                _reconnectTimer = null;
                if (!_Connection.IsOpen)
                {// Новое соединение оборвалось, пока таймер ещё был: переподключение не началось
                    StartReconnect();
                }
            }
            catch (Exception ex)
            {
                LoggerModel.Create(NLog.LogLevel.Warn, $"RabbitMQ - при подключении возникла ошибка: {ex} {ex.InnerException}");
                _reconnectTimer?.Start();

                ReconnectError?.Invoke(this, null);
                // Игнорировать. Иначе в случае разрыва соединения поток не завершится
                // и состояние будет "Connecting"
            }

            // Released on both success and failure so the next tick can try.
            _SemaphoreReconnect.Release();
        }

        #endregion Методы
    }
}
