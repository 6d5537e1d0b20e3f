/*
 * Imported COM interface type that adds no members to ISAPacketObj.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ARCCOMLib;

[Guid("DA5F8E20-E4D5-4043-A0EB-5578230851EC")]
[TypeIdentifier]
[ComImport]
public interface SAPacketObj : ISAPacketObj
{
}
