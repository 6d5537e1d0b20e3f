namespace KKMCommon.Messages
{
    /// <summary>
    /// Строка в заказе (состав)
    /// </summary>
    public class OrderItem
    {
        /// <summary>
        /// Название
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Цена за единицу
        /// </summary>
        public decimal Price { get; set; }
        /// <summary>
        /// Сколько штук/sku
        /// </summary>
        public decimal Count { get; set; }
        /// <summary>
        /// Ставка налога на добавленную стоимость.
        /// 1	    Включая сумму НДС по ставке 20%
        /// 2	    Включая сумму НДС по ставке 10%
        /// 3	    НДС по расчетной ставке 20/120
        /// 4	    НДС по расчетной ставке 10/110
        /// 5	    Ставка 20%
        /// 6	    Ставка 10%
        /// null    Не облагается
        /// </summary>
        public int? Nds { get; set; }
        /// <summary>
        /// DataMatrix код маркированных товаров или табачной продукции.
        /// </summary>
        public string MarkingCode { get; set; }
        /// <summary>
        /// KkmPrint totals a line as Count × Price rounded to two decimals. Count is decimal, so
        /// fractional quantities are accepted.
        /// </summary>
        public bool IsExcisable { get; set; }
        public string Uuid { get; set; }
        /// <summary>
        /// OrderItem.Clone is a member-wise copy. Changing Price or Count on a copy leaves the
        /// source line unchanged.
        /// </summary>
        public EnPaymentObject PaymentObject { get; set; }

        /// <summary>
        /// Копия строки заказа
        /// </summary>
        public OrderItem Clone() => (OrderItem)MemberwiseClone();
    }
}
