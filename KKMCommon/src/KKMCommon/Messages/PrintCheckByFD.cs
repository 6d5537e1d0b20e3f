/*
 * Request that names a single integer FD value for printing a check.
 */
namespace KKMCommon.Messages
{
    public class PrintCheckByFD
    {
        public int FD { get; set; }
    }
}
