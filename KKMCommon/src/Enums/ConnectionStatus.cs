/*
 * Connection states with fixed numeric values; ConnectionManager keeps one, changed under a lock.
 */
namespace KKMCommon.Manager
{
    /// <summary>
    /// Состояние соединения
    /// </summary>
    public enum ConnectionStatus
    {
        Unknown = 0,
        Disconnected = 1,
        Connection = 2,
        Connected = 3
    }
}
