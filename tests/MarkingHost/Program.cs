using System;
using System.Linq;
using KKMCommon.Messages;
using KKMLib;
using KKMLib.Logic;

namespace MarkingHost
{
    /// <summary>
    /// A host program's marking check (DeviceManager.CheckCodes) for the tests: the marking token is the
    /// hash of the running program, which the test runner's own process does not have.
    /// Usage: MarkingHost.exe SERVICE_ADDRESS CODE...; prints "RESULT code: State reqId" or "RESULT code: error …".
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The first argument is the service address; the rest are codes.
            AppConstantSettings.SetConstantsSetting(new ConstantParametersObject { SocketServerHTTPAddress = args[0] });
            // the KKM is unreachable: the marking check does not need it
            AppSettings.SetGlobalParameters(new ParametersObject { AgentId = "marking", KkmConnectionType = 1, KkmIpPort = "127.0.0.1:1" });
            var manager = new DeviceManager();
            manager.Init();
            foreach (var code in args.Skip(1))
            {
                try
                {
                    // One code per call, and exactly one result is expected for it.
                    var result = manager.CheckCodes(new CheckMarkingCodes { code = code }).Single();
                    Console.WriteLine($"RESULT {code}: {result.State} {result.ReqId}");
                }
                catch (Exception e)
                {
                    // A failure is printed for that code, and the remaining codes still run.
                    Console.WriteLine($"RESULT {code}: error {e.Message}");
                }
            }
            manager.Dispose();
        }
    }
}
