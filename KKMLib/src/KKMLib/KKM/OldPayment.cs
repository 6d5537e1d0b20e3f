namespace KKMLib.KKM
{
    /// <summary>
    /// Сведения об оплате (тег 1082): сумма, тип, идентификатор, дополнительная информация
    /// </summary>
    public class OldPayment
    {
        public decimal Sum { get; set; }
        /// <summary>
        /// Raw payment type code; nothing here checks it against a list.
        /// </summary>
        public int Type { get; set; }
        public string Id { get; set; }
        public string Info { get; set; }
    }
}
