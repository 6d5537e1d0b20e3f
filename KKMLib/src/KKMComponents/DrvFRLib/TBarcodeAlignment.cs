/*
 * Lists three barcode alignments, center, left and right, with values 0, 1 and 2 in that order.
 */
using System.Runtime.InteropServices;

namespace DrvFRLib;

[TypeIdentifier("332c8050-469c-4b4d-a192-68cd3cb252ba", "DrvFRLib.TBarcodeAlignment")]
[Guid("E6D6AEFE-F942-45D9-847F-B307AA023A83")]
public enum TBarcodeAlignment
{
    baCenter,
    baLeft,
    baRight
}
