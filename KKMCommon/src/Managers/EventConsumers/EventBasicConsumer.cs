using System;
using System.Text;
using System.Threading;

using KKMCommon.Models;
using Newtonsoft.Json;
using NLog;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace KKMCommon.Manager
{
    /// <summary>
    /// Классический потребитель, оборачивает событие BasicDeliver десериализацией типа Т и ack/reject/nack
    /// </summary>
    /// <typeparam name="T">Тип сообщения</typeparam>
    internal class EventBasicConsumer<T> : DefaultBasicConsumer, IEventBasicConsumerCloneable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Канал, в котором зарегистрирован потребитель. Через этот канал надо посылать ack/reject/nack
        /// </summary>
        private IModel _Channel;

        /// <summary>
        /// Обработчик сообщения. Если возвращает истину, посылается ack, если ложь — reject
        /// </summary>
        private readonly Func<T, bool> _OnMessage;

        public EventBasicConsumer(IModel channel, Func<T, bool> onMessage) : base(channel)
        {
            _Channel = channel;
            _OnMessage = onMessage;
        }

        public override void HandleBasicDeliver(string consumerTag, ulong deliveryTag, bool redelivered, string exchange,
            string routingKey, IBasicProperties properties, byte[] body)
        {
            // Base handling of the delivery runs first.
            base.HandleBasicDeliver(consumerTag, deliveryTag, redelivered, exchange, routingKey, properties, body);
            try
            {
                var message = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(body));
                // Ack covers only this delivery (multiple = false). A false result requeues the
                // message, so it may come back again and again.
                if (_OnMessage(message))
                {
                    _Channel.BasicAck(deliveryTag, false);
                }
                else
                {
                    _Channel.BasicReject(deliveryTag, true);
                }
            }
            catch (Exception e)
            {
                LoggerModel.Create(NLog.LogLevel.Error, $"RabbitMQ - ошибка обработчика базовой доставки (EventBasicConsumer): {e} {e.InnerException}");
                // The pause before rejecting limits how fast a message that keeps failing cycles
                // back through the queue. It blocks this consumer's thread.
                Thread.Sleep(1000);
                // Reject can fail if the channel is already closed. The broker then redelivers the
                // unacked message by itself.
                try
                {
                    // сообщение, которое не разбирается, в очередь не возвращается
                    _Channel.BasicReject(deliveryTag, !(e is JsonException));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Same handler bound to another channel. Delivery tags belong to a channel, so acks must
        /// go through the channel the consumer is registered on.
        /// </summary>
        public IBasicConsumer Clone(IModel channel)
        {
            return new EventBasicConsumer<T>(channel, _OnMessage);
        }
    }
}
