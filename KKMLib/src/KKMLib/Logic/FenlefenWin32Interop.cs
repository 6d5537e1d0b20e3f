using System.Runtime.InteropServices;

namespace KKMLib.Logic;
/// <summary>
/// P/Invoke wrapper for FenlefenWin32Lib.dll (NonManaged native library).
/// Native symbol: fenlefen_PrintFromXML(const char* xml_text) -> int
/// </summary>
internal static class FenlefenWin32Interop
{
    /// <summary>
    /// The bytes pass through unconverted despite CharSet.Ansi. The native const char* needs the
    /// array to end with a zero byte.
    /// </summary>
    [DllImport(
        dllName: "FenlefenWin32Lib.dll",
        EntryPoint = "fenlefen_PrintFromXML",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Ansi)]
    public static extern int PrintFromXML(byte[] xml_text);

}
