namespace KKMCommon.Models
{

    public class OrderInfoTable
    {
        /// <summary>
        /// Статус заявки<br/>
        /// rejected - отклонена,<br/>
        /// refund - возврат(заявка не возвращается),<br/>
        /// changed - подменилась другой заявкой,<br/>
        /// deleted - удалена,<br/>
        /// completed - выдана
        /// </summary>
        public string Type { get; set; }
        public string Code { get; set; }
        public string Address { get; set; }
        public string Delivery { get; set; }
        public string Prepare { get; set; }
        /// <summary>
        /// Sums, payment type and print flag arrive as strings, so this model does no numeric
        /// parsing.
        /// </summary>
        public string clear_sum { get; set; }
        public string payment_type { get; set; }
        public string blank_print { get; set; }
        public OrderProductTable[] Products { get; set; }
    }
    public class OrderProductTable
    {
        public string Title { get; set; }
        public int Count { get; set; }
    }
}
