/*
 * Free-form string key/value fields, serialized under the JSON name "customFields".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace KKMCommon.Messages
{
    public class AdditionalPrintInfo
    {
        [JsonProperty("customFields")]
        public Dictionary<string, string> CustomFields { get; set; }
    }
}
