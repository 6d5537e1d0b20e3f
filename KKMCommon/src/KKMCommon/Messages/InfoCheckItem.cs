/*
 * A title/value pair for an info check, with a flag that marks header rows.
 */
namespace KKMCommon.Messages
{
    public class InfoCheckItem
    { 
        public string Title { get; set; }
        public string Value { get; set; }
        public bool Header { get; set; }
    }
}
