/*
 * Message carrying a code string and a tempQueue string, with no behavior.
 */
namespace KKMCommon.Messages
{
    public class CheckMarkingCodes
    {
        public string code { get; set; }
        public string tempQueue { get; set; }
    }
}
