/*
 * Payment result message. Json.NET attributes give every property a short lower-case JSON name, so
 * renaming a C# property does not change the wire format.
 */
using Newtonsoft.Json;

namespace KKMCommon.Messages
{
    public class ProcessPaymentResponse
    {
        [JsonProperty("success")]
        public bool IsSuccess { get; set; }
        [JsonProperty("amount")]
        public decimal Amount { get; set; }
        /// <summary>
        /// Serialized as "message", not under the property name ErrorMessage.
        /// </summary>
        [JsonProperty("message")]
        public string ErrorMessage { get; set; }
        [JsonProperty("check")]
        public string Check { get; set; }
        [JsonProperty("cardHash")]
        public string CardHash { get; set; }
        [JsonProperty("rnn")]
        public string RNN { get; set; }
        [JsonProperty("info")]
        public string Info { get; set; }
        /// <summary>
        /// KkmId is written and read as "kkm".
        /// </summary>
        [JsonProperty("kkm")]
        public string KkmId { get; set; }
    }
}
