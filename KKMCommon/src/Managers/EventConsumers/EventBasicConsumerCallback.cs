using System;
using System.Text;

using KKMCommon.Models;
using Newtonsoft.Json;
using NLog;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace KKMCommon.Manager
{
    /// <summary>
    /// Классический потребитель, оборачивает событие BasicDeliver десериализацией типа Т и ack/reject/nack. Возвращает обратную связь с методом обработки
    /// </summary>
    /// <typeparam name="T">Тип сообщения</typeparam>
    internal class EventBasicConsumerCallback<T> : DefaultBasicConsumer, IEventBasicConsumerCloneable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Канал, в котором зарегистрирован потребитель. Через этот канал надо посылать ack/reject/nack
        /// </summary>
        private IModel _Channel;

        /// <summary>
        /// Обработчик сообщения. Обратный вызов указывает, останется ли сообщение успешно обработанным или будет возвращено в очередь при ошибке
        /// </summary>
        private readonly Action<T, Action<bool>> _OnMessage;

        public EventBasicConsumerCallback(IModel channel, Action<T, Action<bool>> onMessage) : base(channel)
        {
            _Channel = channel;
            _OnMessage = onMessage;
        }

        public override void HandleBasicDeliver(string consumerTag, ulong deliveryTag, bool redelivered, string exchange,
            string routingKey, IBasicProperties properties, byte[] body)
        {
            base.HandleBasicDeliver(consumerTag, deliveryTag, redelivered, exchange, routingKey, properties, body);
            // Set inside the settle callback, so the catch block can tell whether this delivery
            // was already acked or rejected.
            var wasCalled = false;
            try
            {
                string strMessage = Encoding.UTF8.GetString(body);
                // An empty body is acked rather than requeued, so it is removed instead of being
                // redelivered again and again.
                if (string.IsNullOrEmpty(strMessage))
                {
                    LoggerModel.Create(NLog.LogLevel.Error, $"RabbitMQ - из очереди было получено пустое сообщение");
                    _Channel.BasicAck(deliveryTag, false);
                    return;
                }
                var message = JsonConvert.DeserializeObject<T>(strMessage);
                // The handler settles the delivery itself through the callback, possibly later:
                // true acks it, false rejects it with requeue.
                _OnMessage(message, (bool success) =>
                {
                    if (success)
                    {
                        _Channel.BasicAck(deliveryTag, false);
                    }
                    else
                    {
                        _Channel.BasicReject(deliveryTag, true);
                    }
                    wasCalled = true;
                });
            }
            catch (Exception e)
            {
                LoggerModel.Create(NLog.LogLevel.Error, $"RabbitMQ - ошибка обработчика базовой доставки (EventBasicConsumerCallback): {e} {e.InnerException}");
                // The one-second pause comes before the reject, so a message that goes back to the
                // queue is not redelivered immediately in a tight loop.
                System.Threading.Thread.Sleep(1000);
                try
                {
                    // доставка, уже подтверждённая или отклонённая обработчиком, второй раз не отклоняется;
                    // сообщение, которое не разбирается, в очередь не возвращается
                    if (!wasCalled)
                        _Channel.BasicReject(deliveryTag, !(e is JsonException));
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Acks must go through the channel the consumer is registered on, so after a reconnect a
        /// new consumer is built on the new channel with the same handler.
        /// </summary>
        public IBasicConsumer Clone(IModel channel)
        {
            return new EventBasicConsumerCallback<T>(channel, _OnMessage);
        }
    }
}
