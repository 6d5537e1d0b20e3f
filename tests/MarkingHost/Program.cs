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
            AppConstantSettings.SetConstantsSetting(new ConstantParametersObject { SocketServerHTTPAddress = args[0] });
            AppSettings.SetGlobalParameters(new ParametersObject { AgentId = "marking", KkmDisabled = true });
            var manager = new DeviceManager();
            manager.Init();
            foreach (var code in args.Skip(1))
            {
                try
                {
                    var result = manager.CheckCodes(new CheckMarkingCodes { code = code }).Single();
                    Console.WriteLine($"RESULT {code}: {result.State} {result.ReqId}");
                }
                catch (Exception e)
                {
                    Console.WriteLine($"RESULT {code}: error {e.Message}");
                }
            }
        }
    }
}
