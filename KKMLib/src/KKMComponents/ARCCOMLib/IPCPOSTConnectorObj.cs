/*
 * Declares a COM interface whose single Exchange call passes a request packet and a response
 * packet by reference, together with an integer timeout, and returns an int.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ARCCOMLib;

[TypeIdentifier]
[ComImport]
[Guid("7524E334-414D-4EBD-BCEC-56E96791F5DC")]
public interface IPCPOSTConnectorObj
{
    [DispId(5)]
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    int Exchange([In][MarshalAs(UnmanagedType.Interface)] ref SAPacketObj Request, [In][MarshalAs(UnmanagedType.Interface)] ref SAPacketObj Response, [In] int Timeout);
}
