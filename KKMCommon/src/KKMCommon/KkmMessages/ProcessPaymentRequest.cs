/*
 * Payment request: an amount, flags for printing statistics, detail and a service menu, and two
 * free-form strings.
 */
namespace KKMCommon.Messages
{
    public class ProcessPaymentRequest
    {
        public decimal Amount { get; set; }
        public bool PrintStatistic { get; set; }
        public bool StatisticDetailed { get; set; }
        public bool ServiceMenu { get; set; }
        public string PrintKkm { get; set; }
        public string Info { get; set; }
    }
}
