/*
 * Command to close a session, naming the department by its long id.
 */
namespace KKMCommon.Messages
{
    public class SessionClose
    {
        public long DepartmentId { get; set; }
    }
}
