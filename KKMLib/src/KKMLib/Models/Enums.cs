/*
 * Defines a three-value send result and a status enum whose Unknow member is -1.
 */
namespace KKMLib.Models
{
    public enum SendState
    {
        Success,
        Object,
        Connection
    }

    public enum EnumStatus
    {
        Unknow = -1,
        Nothing = 0,
        Process = 1,
        Success = 2,
        Error = 3
    }
}
