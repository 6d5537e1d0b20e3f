/*
 * Pairs a Command string with a Data object that declares no members.
 */
namespace KKMCommon.Messages
{
    public class MonitoringRequest
    {
        public string Command { get; set; }
        public MonitoringDataRequest Data { get; set; }
    }

    public class MonitoringDataRequest
    {
    }
}
