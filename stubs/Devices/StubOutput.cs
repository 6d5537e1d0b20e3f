// Stand-in support (not the vendors' code): the device stand-ins in stubs/Devices write what the
// real device would print or do, one readable line at a time, to the file named by the
// environment variable KKM_STUB_OUTPUT (default: kkm-device.txt in the working directory).
using System;
using System.IO;
using System.Text;

namespace KKMStubs
{
    public static class StubOutput
    {
        private static readonly object _Lock = new object();

        public static string FilePath =>
            Environment.GetEnvironmentVariable("KKM_STUB_OUTPUT") is string path && path != ""
                ? path
                : Path.Combine(Directory.GetCurrentDirectory(), "kkm-device.txt");

        public static void Write(string device, string line)
        {
            lock (_Lock)
            {
                File.AppendAllText(FilePath, $"[{device}] {line}{Environment.NewLine}", Encoding.UTF8);
            }
        }
    }
}
