/*
 * Describes an agent's state: its id, version, KkmInfo configuration, enabled modes and IP
 * address. The JsonProperty attributes fix the camelCase names that Newtonsoft.Json reads and
 * writes, whatever the C# property names are.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace KKMCommon.Messages
{
    public class MonitoringInfo
    {
        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        [JsonProperty("agentVersion")]
        public string AgentVersion { get; set; }

        [JsonProperty("kkmConfig")]
        public KkmInfo KkmConfig { get; set; }

        [JsonProperty("modes")]
        public Modes Modes { get; set; }

        [JsonProperty("ipAddress")]
        public string IpAddress { get; set; }
    }

    /// <summary>
    /// Four independent flags with no rule between them. A flag missing from the JSON stays false.
    /// </summary>
    public class Modes
    {
        [JsonProperty("queue")]
        public bool Queue { get; set; }

        [JsonProperty("service")]
        public bool Service { get; set; }

        [JsonProperty("http")]
        public bool Http { get; set; }

        [JsonProperty("https")]
        public bool Https { get; set; }
    }
}
