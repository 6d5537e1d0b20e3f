/*
 * Message holding a single decimal amount for a payment check.
 */
namespace KKMCommon.Messages
{
    public class CheckPaymentRequest
    {
        public decimal Amount { get; set; }
    }
}
