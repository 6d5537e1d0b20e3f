/*
 * Describes one fiscal tag by number, type and value, with SubTags holding the children of a
 * composite (STLV) tag, as WriteSTLVTag reads them.
 */
using System.Collections.Generic;

namespace KKMLib.KKM
{
    public class Tag
    {
        public int TagNumber { get; set; }
        public TagType Type { get; set; }
        public object Value { get; set; }
        public List<Tag> SubTags { get; set; }
    }
}
