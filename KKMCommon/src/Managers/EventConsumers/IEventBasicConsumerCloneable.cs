using RabbitMQ.Client;

namespace KKMCommon.Manager
{
    /// <summary>
    /// Интерфейс для потребителей, которые должны уметь клонировать себя для переподключения
    /// </summary>
    internal interface IEventBasicConsumerCloneable : IBasicConsumer
    {
        /// <summary>
        /// Takes the channel the returned consumer should use after reconnecting.
        /// </summary>
        IBasicConsumer Clone(IModel channel);
    }
}
