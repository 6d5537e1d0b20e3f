using System;
using System.IO;
using System.Linq;
using KKMCommon.Messages;
using Xunit;

namespace KKMAgent.Tests
{
    public sealed class ServiceModeFixture : IDisposable
    {
        public StubServer Server { get; } = new StubServer("KkmServer.exe");
        public AgentProcess Agent { get; }

        public ServiceModeFixture()
        {
            Agent = ServiceModeTests.StartAgent(Server, null, folder => Directory.CreateDirectory(Path.Combine(folder, @"c:\sc552\")));
            // Waits until the agent's id appears as a DataString in the server output, which shows
            // the agent has connected, so no test sends a task too early.
            Server.WaitFor("\"DataString\":\"" + Agent.AgentId + "\"");
        }

        public void Dispose()
        {
            Agent.Dispose();
            Server.Dispose();
        }
    }

    /// <summary>
    /// Service mode: tasks and answers through the WebSocket KKM server stand-in
    /// </summary>
    public class ServiceModeTests : IClassFixture<ServiceModeFixture>
    {
        private readonly StubServer _Server;
        private readonly AgentProcess _Agent;

        public ServiceModeTests(ServiceModeFixture fixture)
        {
            _Server = fixture.Server;
            _Agent = fixture.Agent;
        }

        public static AgentProcess StartAgent(StubServer server, string kkmDriver = null, Action<string> prepareFolder = null)
        {
            return new AgentProcess(settings =>
            {
                var changed = settings.Element("ChangedParameters");
                changed.Element("IsQueue").Value = "false";
                changed.Element("IsService").Value = "true";
                changed.Element("PrinterName").Value = "Фискальный принтер";
                changed.Element("KkmDriver").Value = kkmDriver ?? "0";
                settings.Element("ConstantParameters").Element("SocketServerAddress").Element("string").Value = $"ws://{server.Address}/";
            }, prepareFolder: prepareFolder);
        }

        private static string Unique(string name) => name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>
        /// This is the system message the agent sends back for a task; its DataString repeats the
        /// task's UniqIdMessage.
        /// </summary>
        private string Ack(string id) => $"\"Type\":\"system\",\"Info\":1,\"DataObject\":null,\"DataString\":\"{id}\"";

        [Fact]
        public void FiscalCheck_IsPrintedAcknowledged_AndItsLogSentThroughTheServer()
        {
            var item = Unique("Хинкали");
            _Server.SendTask("PrintCheck", "m-check", new KkmPrint { AgetntId = _Agent.AgentId, IsFiscal = true, OrderNo = "W-1", Items = new[] { new OrderItem { Name = item, Price = 90, Count = 3 } } });

            // 90 × 3 = 270.
            Assert.Contains("ИТОГ: 270.00", _Agent.WaitForDevice(item));
            _Server.WaitFor(Ack("m-check"));
            // WaitFor returns the whole output, and the last line with the PrintCheckLog exchange
            // must be routed to the agent id and carry this order.
            var log = _Server.WaitFor("\"Exchange\":\"PrintCheckLog\"").Split('\n').Last(x => x.Contains("\"Exchange\":\"PrintCheckLog\""));
            Assert.Contains($"\"Route\":\"{_Agent.AgentId}\"", log);
            Assert.Contains("\"OrderNo\":\"W-1\"", log);
        }

        [Fact]
        public void ServiceTextBlankAndRouteSheet_AreRunAndAcknowledged()
        {
            var text = Unique("Текст");
            _Server.SendTask("PrintKkmService", "m-text", new { Text = text });
            _Agent.WaitForDevice(text);
            _Server.WaitFor(Ack("m-text"));

            // PrintBlank and RoutingSheet go over the same connection, and each gets its own
            // acknowledgement by id.
            _Server.SendTask("PrintBlank", "m-blank", new PrintOrderBlank { OrderNo = "WB-2", Products = new[] { new ProductInfo { Name = "Хачапури", Count = 1, Price = 400 } }, Boxes = new ProductInfo[0] });
            Assert.Contains("Заказ WB-2", _Agent.WaitForDevice("Хачапури"));
            _Server.WaitFor(Ack("m-blank"));

            _Server.SendTask("RoutingSheet", "m-route", new { CourierName = "Гоша", Orders = new[] { new { Code = "WR-3", Address = "ул. Лесная, 2", DeliveryTime = "20:00", Kitchen = "Кавказ", PaymentType = "Карта", TotalAmount = "950" } } });
            Assert.Contains("Заказ WR-3", _Agent.WaitForDevice("Курьер: Гоша"));
            _Server.WaitFor(Ack("m-route"));
        }

        [Fact]
        public void TextLongerThanTheReadBuffer_IsReadWhole()
        {
            // Cyrillic letters are two bytes: with and without the one-byte shift one of the texts has a letter split by the 8 KB read buffer
            var markers = new[] { Unique("Длинный"), Unique("Длинный") };
            _Server.SendTask("PrintKkmService", "m-long-1", new { Text = new string('Ж', 5000) + " " + markers[0] });
            _Server.SendTask("PrintKkmService", "m-long-2", new { Text = "." + new string('Ж', 5000) + " " + markers[1] });

            _Agent.WaitForDevice(markers[0]);
            _Agent.WaitForDevice(markers[1]);
            // No U+FFFD replacement character means no letter cut by the buffer was decoded as two
            // broken halves.
            Assert.DoesNotContain('\uFFFD', _Agent.DeviceText);
        }

        [Fact]
        public void Payment_AndCloseShift_AreAnsweredThroughTheServer()
        {
            // The cashless payment request is answered on kkm_cashless_res with success and the
            // Info value echoed back, then acknowledged.
            _Server.SendTask("kkm_auto_cashless", "m-pay", new ProcessPaymentRequest { Amount = 310, Info = "svc-pay" });
            var answer = _Server.WaitFor("\"Exchange\":\"kkm_cashless_res\"").Split('\n').Last(x => x.Contains("kkm_cashless_res"));
            Assert.Contains("\"success\":true", answer);
            Assert.Contains("\"info\":\"svc-pay\"", answer);
            _Server.WaitFor(Ack("m-pay"));

            // Closing the shift through the server must produce both a z_report and a
            // terminal_report message.
            _Server.SendTask("PrintCheck", "m-z", new KkmPrint { CloseKkmSession = true });
            _Agent.WaitForDevice("ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ");
            _Server.WaitFor("\"ReportType\":\"z_report\"");
            _Server.WaitFor("\"ReportType\":\"terminal_report\"");
        }

        [Fact]
        public void UnreadableCheck_IsKeptInBugFolder_AndErrorMessageIsShownNotRun()
        {
            // A plain string is passed as Data without serializing, so the agent gets text that is
            // not a check. It still acknowledges the task and keeps the raw text as the only file
            // in LocalQueue/KkmPrint_bug.
            _Server.SendTask("PrintCheck", "m-bug", "{not a check");
            _Server.WaitFor(Ack("m-bug"));
            var bug = Path.Combine(_Agent.Folder, "LocalQueue", nameof(KkmPrint) + "_bug");
            Assert.Equal("{not a check", File.ReadAllText(Directory.GetFiles(bug).Single()));

            // A task whose UniqIdMessage is "Error" is shown as a service error notification, and
            // its lines are not printed.
            _Server.SendTask("PrintCheck", "Error", new KkmPrint { Lines = new[] { new KKmPrintStringLine { Text = "не печатать" } } });
            _Agent.WaitForConsole("Уведомление: Ошибка сервиса:");
            Assert.DoesNotContain("не печатать", _Agent.DeviceText);
        }
    }

    public class ServiceModeReconnectTests
    {
        [Fact]
        public void MessagesSentWhileDisconnected_AreSentAfterReconnect()
        {
            int port;
            using var agentServer = new StubServer("KkmServer.exe");
            port = agentServer.Port;
            // SHTRIH-M: closing a check takes 3 s, time to take the server away
            using var agent = ServiceModeTests.StartAgent(agentServer, "1");
            agentServer.WaitFor("\"DataString\":\"" + agent.AgentId + "\"");

            agentServer.SendTask("PrintCheck", "m-late", new KkmPrint { AgetntId = agent.AgentId, IsFiscal = true, OrderNo = "LATE-1", Items = new[] { new OrderItem { Name = "Чачапури", Price = 500, Count = 1 } } });
            // Once the task is acknowledged, the server is killed while the slow close is still
            // running.
            agentServer.WaitFor("\"DataString\":\"m-late\"");
            agentServer.Dispose();

            // The receipt completes while no server is connected, so its PrintCheckLog has to wait
            // for a connection.
            agent.WaitForDevice("ФД:");
            using var restarted = new StubServer("KkmServer.exe", port);
            // Reconnecting is given up to a minute, and the LATE-1 log must then arrive on the new
            // connection.
            restarted.WaitFor("\"DataString\":\"" + agent.AgentId + "\"", 60000);
            Assert.Contains("\"OrderNo\":\"LATE-1\"", restarted.WaitFor("\"Exchange\":\"PrintCheckLog\"", 30000));
        }
    }
}
