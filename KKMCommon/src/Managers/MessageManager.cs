using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

using KKMCommon.Models;
using Newtonsoft.Json;
using NLog;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace KKMCommon.Manager
{
    /// <summary>
    /// Ошибка соединения с очередью
    /// </summary>
    public class QueueConnectionErrorException : Exception
    {
        public QueueConnectionErrorException() : base()
        {
        }
    }

    /// <summary>
    /// Управление ресурса RabbitMQ
    /// </summary>
    public class MessageManager : IDisposable
    {
        #region Свойства и поля

        private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Уникальный идентификатор экземпляра менеджера соединений.
        /// GUID не меняется при переподключении
        /// </summary>
        private readonly Guid _InstanceId = Guid.NewGuid();

        /// <summary>
        /// Канал, в котором происходят действия
        /// </summary>
        private IModel _Channel;

        /// <summary>
        /// Менеджер соединения и обработчики его событий, снимаемые при уничтожении
        /// </summary>
        private ConnectionManager _ConnectionManager;
        /// <summary>
        /// The delegates are kept so that Dispose can unsubscribe exactly the instances that were
        /// added here.
        /// </summary>
        private EventHandler _ReconnectErrorHandler, _ReconnectedHandler;

        /// <summary>
        /// true, если инициирована транзакция
        /// </summary>
        private bool _IsInTransaction = false;

        /// <summary>
        /// Число "предзагрузки" консьюмера
        /// Т.е. сколько сообщений будет обработано до посылки ack
        /// По умолчанию = 1
        /// </summary>
        private readonly ushort _PrefechCount;

        /// <summary>
        /// Список подписок вида: имя_очереди-консьюмер
        /// </summary>
        private readonly List<Tuple<string, IEventBasicConsumerCloneable>> _Subscribes =
            new List<Tuple<string, IEventBasicConsumerCloneable>>();

        /// <summary>
        /// Список строк соединения
        /// </summary>
        private string[] _ConnectionStrings;

        /// <summary>
        /// Queues declared through CreateAndBindQueue are remembered here so that OnReconnected can
        /// declare and bind them again.
        /// </summary>
        private readonly List<QueueBindInfo> _BindedQueues = new List<QueueBindInfo>();

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Сведения о созданной и привязанной очереди
        /// </summary>
        private class QueueBindInfo
        {
            public string QueueName;
            public string ExchangeName;
            public string RouteKey;
            public bool AutoDelete;
        }

        #endregion Свойства и поля

        #region Конструкторы и деструкторы

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="connectionStrings"></param>
        /// <param name="prefechCount">Optional. Working with only 1.</param>
        public MessageManager(string[] connectionStrings, ushort prefechCount = 1)
        {
            _ConnectionStrings = connectionStrings;
            _PrefechCount = prefechCount;

            Connect(connectionStrings);
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="connectionStrings"></param>
        /// <param name="prefechCount">Optional. Working with only 1.</param>
        public MessageManager(string connectionStrings, ushort prefechCount = 1)
        {
            _ConnectionStrings = new string[] { connectionStrings };
            _PrefechCount = prefechCount;

            Connect(_ConnectionStrings);
        }

        #endregion Конструкторы и деструкторы

        #region Подключение

        /// <summary>
        /// Создаёт подключение при необходимости
        /// Или берёт старое, если оно было создано к тому же хосту
        /// </summary>
        /// <param name="connectionStrings"></param>
        private void Connect(string[] connectionStrings)
        {
            var cm = _ConnectionManager = ConnectionManager.GetOrConnect(connectionStrings);
            InitChannel(cm);

            cm.ReconnectError += _ReconnectErrorHandler = (object o, EventArgs e) =>
            {
                ReconnectError?.Invoke(this, e);
            };

            // The order matters on reconnect: the new channel is created first, then queues and
            // consumers are restored on it.
            cm.Reconnected += _ReconnectedHandler = (object s, EventArgs e) =>
            {
                // MessageManager тоже должен переинициализировать свои каналы
                InitChannel(cm);

                OnReconnected(s, e);
            };
        }
        private void InitChannel(ConnectionManager cm)
        {
            _Channel = cm.CreateChannel();

            // A prefetch size of 0 means no byte limit. The prefetch count caps the unacked
            // messages delivered to each consumer on this channel, since global is false.
            _Channel.BasicQos(0, _PrefechCount, false);
            // This puts the channel in publisher confirm mode, which the WaitForConfirms calls in
            // SendMessage rely on.
            _Channel.ConfirmSelect();
        }

        #endregion Подключение

        #region Обработчики событий

        /// <summary>
        /// Возникает в случае ошибки при переподключении
        /// </summary>
        public event EventHandler ReconnectError;

        /// <summary>
        /// Соединение было восстановлено
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnReconnected(object sender, EventArgs e)
        {
            // Queues are declared and bound before any consumer is registered, because consuming
            // from a queue that does not exist fails.
            foreach (var item in _BindedQueues)
            {
                CreateAndBindQueueIn(item.QueueName, item.ExchangeName, item.RouteKey, item.AutoDelete);
            }

            foreach (var subscribe in _Subscribes)
            {
                // The old consumer is tied to the lost channel. A clone bound to the new channel
                // takes its place, still without auto-ack.
                _Channel.BasicConsume(subscribe.Item1, false, subscribe.Item2.Clone(_Channel));
            }
        }

        #endregion Обработчики событий

        #region Отправка сообщений

        /// <summary>
        /// Посылает сообщение в заданный exchange с заданным ключом
        /// </summary>
        /// <param name="exchange"></param>
        /// <param name="routeKey"></param>
        /// <param name="data"></param>
        public void SendMessage(string exchange, string routeKey, object data, bool waitForConfirm = false)
        {
            // This waits for earlier publishes to be confirmed first. WaitForConfirms throws
            // InvalidOperationException on a channel without confirm mode, such as the one opened
            // by BeginTransaction, and that case is ignored.
            if (waitForConfirm)
            {
                try
                {
                    _Channel.WaitForConfirms();
                }
                catch (InvalidOperationException)
                {// Будем считать, что это нормально, т.к. вызывается в любом случае
                }
            }
            var message = JsonConvert.SerializeObject(data);
            byte[] encodedMessage = Encoding.UTF8.GetBytes(message);
            var properties = _Channel.CreateBasicProperties();
            // A delivery mode of 2 marks the message persistent, so a durable queue keeps it
            // across a broker restart.
            properties.DeliveryMode = 2;
            properties.ContentType = "text/json";
            _Channel.BasicPublish(exchange, routeKey, properties, encodedMessage);

            if (waitForConfirm)
            {
                // This throws if the broker nacks the message or the wait fails, and the channel
                // is closed in that case.
                _Channel.WaitForConfirmsOrDie();
            }
        }

        /// <summary>
        /// Посылает сообщение в заданный exchange на основе поля RouteKey интерфейса IHaveRouteKey, который должен быть реализован передаваемым объектом
        /// </summary>
        /// <param name="exchange"></param>
        /// <param name="data"></param>
        public void SendMessage(string exchange, object data)
        {
            // Data without IHaveRouteKey is published with an empty routing key and without
            // waiting for a confirm.
            string routeKey = "";
            if (data is IHaveRouteKey)
            {
                routeKey = (data as IHaveRouteKey).RouteKey;
            }

            SendMessage(exchange, routeKey, data);
        }

        #endregion Отправка сообщений

        #region Подписка на сообщения

        /// <summary>
        /// Подписывает на события входящих сообщений из очереди
        /// </summary>
        /// <typeparam name="T">Тип сообщения</typeparam>
        /// <param name="queueName">Имя очереди</param>
        /// <param name="callback">Обработчик сообщения. Если возвращает истину, посылается ack, если ложь — reject</param>
        public void SubscribeQueue<T>(string queueName, Func<T, bool> callback)
        {
            // The consumer is registered with autoAck false and kept with its queue name, so it is
            // subscribed again after a reconnect.
            var eventBasicConsumer = new EventBasicConsumer<T>(_Channel, callback);
            _Channel.BasicConsume(queueName, false, eventBasicConsumer);
            _Subscribes.Add(Tuple.Create<string, IEventBasicConsumerCloneable>(queueName, eventBasicConsumer));
        }

        /// <summary>
        /// Асинхронно подписывает на события входящих сообщений из очереди
        /// </summary>
        /// <typeparam name="T">Тип сообщения</typeparam>
        /// <param name="queueName">Имя очереди</param>
        /// <param name="callback">Обработчик сообщения. Если возвращает истину, посылается ack, если ложь — reject </param>
        public void SubscribeQueueAsync<T>(string queueName, Func<T, Task<bool>> callback)
        {
            var eventBasicConsumer = new EventBasicConsumerAsync<T>(_Channel, callback);
            _Channel.BasicConsume(queueName, false, eventBasicConsumer);
            _Subscribes.Add(Tuple.Create<string, IEventBasicConsumerCloneable>(queueName, eventBasicConsumer));
        }

        /// <summary>
        /// Асинхронно подписывает на события входящих сообщений из очереди
        /// </summary>
        /// <typeparam name="T">Тип сообщения</typeparam>
        /// <param name="queueName">Имя очереди</param>
        /// <param name="callback">Обработчик сообщения. Обратный вызов указывает, будет ли сообщение потребителем подтверждено или отклонено</param>
        public void SubscribeQueueAsyncCallback<T>(string queueName, Func<T, Action<bool>, Task> callback)
        {
            var eventBasicConsumer = new EventBasicConsumerAsyncCallback<T>(_Channel, callback);
            _Channel.BasicConsume(queueName, false, eventBasicConsumer);
            _Subscribes.Add(Tuple.Create<string, IEventBasicConsumerCloneable>(queueName, eventBasicConsumer));
        }

        /// <summary>
        /// Подписывает на события входящих сообщений из очереди
        /// </summary>
        /// <typeparam name="T">Тип сообщения</typeparam>
        /// <param name="queueName">Имя очереди</param>
        /// <param name="callback">Обработчик сообщения. Обратный вызов указывает, будет ли сообщение потребителем подтверждено или отклонено</param>
        public void SubscribeQueueCallback<T>(string queueName, Action<T, Action<bool>> callback)
        {
            var eventBasicConsumer = new EventBasicConsumerCallback<T>(_Channel, callback);
            _Channel.BasicConsume(queueName, false, eventBasicConsumer);
            _Subscribes.Add(Tuple.Create<string, IEventBasicConsumerCloneable>(queueName, eventBasicConsumer));
        }

        #endregion Подписка на сообщения

        #region Объявление и настройка

        /// <summary>
        /// Объявляет Exchange
        /// </summary>
        /// <param name="exchangeName"></param>
        /// <param name="type"></param>
        public void DeclareExchange(string exchangeName, string type = "direct")
        {
            // The exchange is declared durable, so it survives a broker restart.
            _Channel.ExchangeDeclare(exchangeName, type, true);
        }

        /// <summary>
        /// Проверяет наличие очереди по имени
        /// </summary>
        /// <param name="queueName"></param>
        public bool CheckUniqQueue(string queueName)
        {
            // The queue is declared durable and exclusive. True means the declaration succeeded
            // and the queue belongs to this connection until the connection closes. False means
            // the broker refused it or the call failed in another way.
            try
            {
                // отдельный канал: при отказе брокер закрывает канал, в котором объявлялась очередь
                using (var channel = _ConnectionManager.CreateChannel())
                    channel.QueueDeclare(queueName, true, true, false);
            }
            catch (RabbitMQ.Client.Exceptions.OperationInterruptedException e)
            {
                LoggerModel.Create(NLog.LogLevel.Error, $"RabbitMQ - ошибка при создании очереди (операция): {e.Message}");
                return false;
            }
            catch (Exception e)
            {
                LoggerModel.Create(NLog.LogLevel.Error, $"RabbitMQ - ошибка при создании очереди: {e.Message}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Создает очередь и привязывает к exchange
        /// </summary>
        /// <param name="queueName"></param>
        /// <param name="exchangeName"></param>
        /// <param name="routeKey"></param>
        public void CreateAndBindQueue(string queueName, string exchangeName, string routeKey, bool autoDelete = false)
        {
            CreateAndBindQueueIn(queueName, exchangeName, routeKey, autoDelete);

            // An entry is added only after the declare and bind succeed, so a failing call is not
            // replayed on reconnect. Repeated calls add duplicate entries, which declare and bind
            // the same queue again.
            _BindedQueues.Add(new QueueBindInfo() { QueueName = queueName, ExchangeName = exchangeName, RouteKey = routeKey, AutoDelete = autoDelete });
        }
        private void CreateAndBindQueueIn(string queueName, string exchangeName, string routeKey, bool autoDelete)
        {
            // All other queues are declared as quorum queues, which must be durable.
            if (autoDelete)
            { // "A queue of type quorum is not compatible with: - auto-delete queue."
                _Channel.QueueDeclare(queueName, true, false, autoDelete);
            }
            else
            {
                _Channel.QueueDeclare(queueName, true, false, false, new Dictionary<string, object>()
            {
                { "x-queue-type", "quorum" }
            });
            }
            _Channel.QueueBind(queueName, exchangeName, routeKey);
        }
        #endregion Объявление и настройка

        #region Транзакция

        /// <summary>
        /// Инициирует транзакцию
        /// </summary>
        public void BeginTransaction()
        {
            // канал в режиме подтверждений нельзя перевести в режим транзакций: для транзакций открывается новый канал
            if (!_IsInTransaction) _Channel = _ConnectionManager.CreateChannel();
            // Commit and Rollback act on this channel, so BeginTransaction must come before them.
            _IsInTransaction = true;
            _Channel.TxSelect();
        }

        /// <summary>
        /// Подтверждает транзакцию
        /// </summary>
        public void Commit()
        {
            _Channel.TxCommit();
        }

        /// <summary>
        /// Отклоняет транзакцию
        /// </summary>
        public void Rollback()
        {
            _Channel.TxRollback();
        }

        #endregion Транзакция

        #region Закрытие

        public void Dispose()
        {
            // Unsubscribing first stops a later reconnect from opening a new channel for a
            // disposed manager.
            _ConnectionManager.ReconnectError -= _ReconnectErrorHandler;
            _ConnectionManager.Reconnected -= _ReconnectedHandler;

            try
            {
                if (_IsInTransaction)
                {
                    // Publishes that are still uncommitted are rolled back before the channel is
                    // closed.
                    Rollback();
                }

                // Only this manager's channel is closed here. The connection stays with
                // ConnectionManager.
                _Channel.Close();
            }
            catch (RabbitMQ.Client.Exceptions.OperationInterruptedException)
            { }
            catch (System.IO.IOException)
            { }
        }

        #endregion Закрытие
    }
}
