namespace KKMCommon.Messages
{
    /// <summary>
    /// Numbers are not consecutive: 3, 5, 8, 10, 11, 13 and 14 are unused, so keep them fixed.
    /// NotExists is the default. Casting an unlisted integer does not throw.
    /// </summary>
    public enum OrderStatus
    {
        /// <summary>
        /// Заказ не был получен с сайта
        /// </summary>
        NotExists = 0,

        /// <summary>
        /// Заказ получен с сайта
        /// </summary>
        FromSite = 1,

        /// <summary>
        /// Заказ был принят доставкой
        /// </summary>
        Accepted = 2,

        /// <summary>
        /// Заказ выполнен
        /// </summary>
        Complete = 4,

        /// <summary>
        /// Заказ был отклонён доставкой
        /// </summary>
        Rejected = 6,

        /// <summary>
        /// Заказ был откликнут на сайте
        /// </summary>
        Collected = 7,

        /// <summary>
        /// Заказ перемещен в "Для информации"
        /// </summary>
        DefferedForInfo = 9,

        /// <summary>
        /// Заказ перемещен в "Отложенные"
        /// </summary>
        Deffered = 12,

        /// <summary>
        /// В процессе доставки
        /// </summary>
        Delivering = 15
    }
}
