/*
 * One line of a service check: a title and an optional decimal count.
 */
namespace KKMCommon.Messages
{
    public class ServiceCheckItem
    {
        public string Title { get; set; }
        public decimal? Count { get; set; }
    }
}
