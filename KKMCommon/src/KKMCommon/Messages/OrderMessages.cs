/*
 * Bundles an OrderItem with three decimal amounts: ChangeAmountUp, ChangeAmountDown and
 * SumDiscount.
 */
namespace KKMCommon.Messages
{
    public class ForCalcOrderItem
    {
        public decimal ChangeAmountUp { get; set; }
        public decimal ChangeAmountDown { get; set; }
        public decimal SumDiscount { get; set; }
        public OrderItem Order { get; set; }
    }
}
