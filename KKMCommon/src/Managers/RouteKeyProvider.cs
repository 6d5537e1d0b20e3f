namespace KKMCommon.Manager
{
    /// <summary>
    /// Интерфейс для определения ключа маршрутизации
    /// </summary>
    public interface IHaveRouteKey
    {
        /// <summary>
        /// Read-only; the interface sets no rule on null or empty keys.
        /// </summary>
        string RouteKey { get; }
    }
}
