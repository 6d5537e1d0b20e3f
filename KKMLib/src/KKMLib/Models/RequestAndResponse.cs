namespace KKMLib.Models
{
    /// <summary>
    /// Класс запроса на факторию для выполнения прораммы factoryTool с переданными параметрами.
    /// </summary>
    public class RequestSample
    {
        /// <summary>
        /// Тип устройства
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// Параметры запуска программы
        /// </summary>
        public int Info { get; set; }
        /// <summary>
        /// Объект, с данными для запуска.
        /// </summary>
        public object DataObject { get; set; }
        /// <summary>
        /// Строка, с данными для запуска.
        /// </summary>
        public string DataString { get; set; } = "";
    }

    /// <summary>
    /// Класс запроса на RabbitMQ
    /// </summary>
    public class RequestRabbit
    {
        /// <summary>
        /// Exchange the message is published to; it is used together with Route.
        /// </summary>
        public string Exchange { get; set; }
        /// <summary>
        /// Routing key passed with Exchange to pick the target queue.
        /// </summary>
        public string Route { get; set; }
        /// <summary>
        /// Typed as object, so any payload is accepted and its shape is not checked here.
        /// </summary>
        public object Data { get; set; }
    }

    /// <summary>
    /// Класс ответа на факторию прихождения ответа от программы factoryTool.
    /// </summary>
    public class ResponseSample
    {
        /// <summary>
        /// Id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Очередь для ответа
        /// </summary>
        public string Queue { get; set; }
        
        /// <summary>
        /// Уникальный ID сообщения
        /// </summary>
        public string UniqIdMessage { get; set; }

        /// <summary>
        /// Данные в формате JSON
        /// </summary>
        public string Data { get; set; }
    }
}
