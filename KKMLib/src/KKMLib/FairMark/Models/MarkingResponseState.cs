/*
 * Enumerates nine outcome states, from Success with value 0 to Error with value 8.
 */
namespace KKMLib.FairMark.Models
{
    public enum MarkingResponseState
    {
        Success,
        NotValid,
        Utilized,
        Expired,
        Blocked,
        Sold,
        NotFound,
        Verified,
        Error
    }
}
