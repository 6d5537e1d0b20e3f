/*
 * Request for payment device statistics, with a flag that asks for the detailed form.
 */
namespace KKMCommon.Messages
{
    public class PaymentDeviceStatisticRequest
    {
        public bool Detailed { get; set; }
    }
}
