using System;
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
    /// Асинхронный потребитель, оборачивает событие BasicDeliver в десериализацию и ack/reject/nack. Возвращает обратную связь с методом обработки
    /// </summary>
    /// <typeparam name="T">Тип сообщения</typeparam>
    internal class EventBasicConsumerAsyncCallback<T> : DefaultBasicConsumer, IEventBasicConsumerCloneable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Канал, в котором зарегистрирован потребитель. Через этот канал надо посылать ack/reject/nack
        /// </summary>
        private IModel _Channel;

        /// <summary>
        /// Обработчик сообщения. Обратный вызов указывает, останется ли сообщение успешно обработанным или будет возвращено в очередь при ошибке
        /// </summary>
        private readonly Func<T, Action<bool>, Task> _OnMessage;

        public EventBasicConsumerAsyncCallback(IModel channel, Func<T, Action<bool>, Task> onMessage) : base(channel)
        {
            _Channel = channel;
            _OnMessage = onMessage;
        }

        /// <summary>
        /// async void, so deliveries can overlap. The handler decides the outcome by invoking the
        /// callback, which sends the ack or reject itself.
        /// </summary>
        public override async void HandleBasicDeliver(string consumerTag, ulong deliveryTag, bool redelivered, string exchange, string routingKey, IBasicProperties properties, byte[] body)
        {
            base.HandleBasicDeliver(consumerTag, deliveryTag, redelivered, exchange, routingKey, properties, body);
            // Set only after the callback has sent its ack or reject. It tells later code whether
            // this delivery tag is already settled.
            var wasCalled = false;
            try
            {
                var message = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(body));
                await _OnMessage(message, (bool success) =>
                {
                    if (success)
                    {
                        _Channel.BasicAck(deliveryTag, false);
                    }
                    else
                    {
                        _Channel.BasicReject(deliveryTag, true);
                    }
                    // If BasicAck or BasicReject throws, this line is not reached, and the flag
                    // stays false.
                    wasCalled = true;
                });
                // A handler that finishes without calling back has its message requeued, so it
                // will come back again.
                if (!wasCalled)
                {// Обратный вызов не был вызван. Считаем это ошибкой
                    _Channel.BasicReject(deliveryTag, true);
                }
            }
            catch (Exception e)
            {
                LoggerModel.Create(NLog.LogLevel.Error, $"RabbitMQ - ошибка обработчика базовой доставки (EventBasicConsumerAsyncCallback): {e} {e.InnerException}");
                // The 1 s pause blocks a pool thread and slows a message that keeps failing and is
                // requeued.
                System.Threading.Thread.Sleep(1000);
                // Acking or rejecting the same delivery tag twice makes the broker close the
                // channel. That is why the flag is checked before rejecting.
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
        /// Same handler bound to another channel. Acks must go through the channel the consumer is
        /// registered on.
        /// </summary>
        public IBasicConsumer Clone(IModel channel)
        {
            return new EventBasicConsumerAsyncCallback<T>(channel, _OnMessage);
        }
    }
}
