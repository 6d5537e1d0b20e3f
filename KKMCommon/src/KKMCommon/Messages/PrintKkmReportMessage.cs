/*
 * Report-printing message with one public boolean field, CloseSession, rather than a property.
 */
namespace KKMCommon.Messages
{
    public class PrintKkmReportMessage
    {
        public bool CloseSession;
    }
}
