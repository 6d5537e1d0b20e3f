using System.Collections.Generic;

namespace KKMCommon.Messages
{
    // PaymentIntentInfo - нет в наборе методов, используется внутри интеграторов, для запроса фискальных данных.
    public class PaymentIntentInfo
    {
        public string GuestName { get; set; }
        /// <summary>
        /// Orders starts as an empty list and is null only if reassigned.
        /// </summary>
        public List<OrderItem> Orders { get; set; } = new List<OrderItem>();
    }
}
