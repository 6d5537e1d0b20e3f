/*
 * Numbers nine tag value encodings, from Byte at 0 to STLV at 8.
 */
namespace KKMLib.KKM;

public enum TagType
{
    Byte = 0,
    Uint16 = 1,
    Uint32 = 2,
    VLN = 3,
    FVLN = 4,
    BitMask = 5,
    UnixTime = 6,
    String = 7,
    STLV = 8
}
