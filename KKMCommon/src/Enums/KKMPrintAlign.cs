/*
 * Left, centre or right alignment for a string, numbered from zero.
 */
namespace KKMCommon.Messages
{
    public enum KKmPrintStringAlign
    {
        Left = 0,
        Center = 1,
        Right = 2
    }
}
