namespace KKMLib.FairMark.Models
{
    /// <summary>
    /// Результат проверки одного кода маркировки
    /// </summary>
    public class ResponseCode
    {
        /// <summary>
        /// When the check failed, ReqId stays null and ReqTimestamp stays 0.
        /// </summary>
        public string Code { get; set; }
        public MarkingResponseState State { get; set; }
        /// <summary>
        /// Идентификатор запроса (тег 1264 разрешительного режима)
        /// </summary>
        public string ReqId { get; set; }
        /// <summary>
        /// Время запроса (тег 1265 разрешительного режима)
        /// </summary>
        public long ReqTimestamp { get; set; }
    }
}
