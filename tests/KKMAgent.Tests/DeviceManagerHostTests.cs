using System;
using System.Drawing;
using System.IO;
using KKMCommon.Messages;
using KKMLib;
using KKMLib.Logic;
using Xunit;

namespace KKMAgent.Tests
{
    /// <summary>
    /// The DeviceManager calls a host program makes, on the ATOL stand-in in this process
    /// </summary>
    public class DeviceManagerHostTests
    {
        [Fact]
        public void HostCalls_RunOnTheKkm()
        {
            var output = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("KKM_STUB_OUTPUT", output);
            AppConstantSettings.SetConstantsSetting(new ConstantParametersObject());
            AppSettings.SetGlobalParameters(new ParametersObject { AgentId = "host", ComPortCashDrawer = "По умолчанию" });
            var manager = new DeviceManager();
            manager.Init();
            Assert.True(manager.HasKkm);

            var fd = manager.ProcessKKmOrder(new KkmPrint { IsFiscal = true, Items = new[] { new OrderItem { Name = "Чай", Price = 50, Count = 1 } } });
            manager.ProcessCheckByFD(new PrintCheckByFD { FD = fd.FD });
            Assert.Contains($"КОПИЯ ДОКУМЕНТА ФД {fd.FD}: ЧЕК ПРИХОД", File.ReadAllText(output));

            manager.cashIncome(500.50m);
            manager.cashOutcome(200.25m);
            Assert.Contains("Номер ФД (1040): " + (fd.FD + 2), manager.GetLastDocument().Document);
            Assert.Contains("ВЫПЛАТА", manager.GetLastDocument().Document);

            var cliche = Path.Combine(Path.GetTempPath(), "cliche.png");
            using (var image = new Bitmap(8, 8)) image.Save(cliche);
            manager.LoadClicheImage(cliche);
            manager.PrintQrCode("https://example.org/qr");
            manager.OpenDrawer();
            manager.PrintKkmReport(false, "Сидоров");
            Assert.Equal("5.16.1", manager.GetKkmInfo().FirmwareVersion);
            manager.Dispose();

            var printed = File.ReadAllText(output);
            Assert.Contains("ВНЕСЕНИЕ: 500.50", printed);
            Assert.Contains("ВЫПЛАТА: 200.25", printed);
            Assert.Contains("КЛИШЕ ЗАГРУЖЕНО: cliche.png", printed);
            Assert.Contains("QR: https://example.org/qr", printed);
            Assert.Contains("ДЕНЕЖНЫЙ ЯЩИК ОТКРЫТ", printed);
            Assert.Contains("X-ОТЧЕТ", printed);
            Assert.Contains("кассир: Сидоров", printed.Substring(printed.IndexOf("X-ОТЧЕТ")));
        }
    }
}
