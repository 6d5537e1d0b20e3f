/*
 * Plain data holder pairing a numeric DepartmentId with a string CashierId.
 */
namespace KKMCommon.Messages
{
    public class CashierInfo
    {
        public int DepartmentId { get; set; }
        public string CashierId { get; set; }
    }
}
