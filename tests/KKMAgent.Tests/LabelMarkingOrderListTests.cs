using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using KKMCommon.Messages;
using KKMLib;
using KKMLib.OrderList;
using Xunit;

namespace KKMAgent.Tests
{
    public class LabelTests
    {
        [Fact]
        public void LabelXml_ReachesTheLabelLibrary_WithTheDefaultPrinterPutIn()
        {
            using var agent = new AgentProcess(settings => settings.Element("ChangedParameters").Add(new System.Xml.Linq.XElement("DefaultPrinterLabelName", "Xprinter-40")));
            using var broker = new Broker();

            broker.Publish("PrintKkmService", agent.AgentId, new { LabelXml = "<label><options copies=\"1\" /><text>Ролл Калифорния</text></label>" });
            Assert.Contains("[FENLEFEN] <label><options copies=\"1\"  labelPrinterName=\"Xprinter-40\"/><text>Ролл Калифорния</text></label>", agent.WaitForDevice("Ролл Калифорния"));

            broker.Publish("PrintKkmService", agent.AgentId, new { LabelXml = "<label><options labelPrinterName=\"Zebra\" /><text>Соус</text></label>" });
            Assert.Contains("[FENLEFEN] <label><options labelPrinterName=\"Zebra\" /><text>Соус</text></label>", agent.WaitForDevice("Соус"));
        }
    }

    /// <summary>
    /// A loopback HTTP server of the test's own (order list source)
    /// </summary>
    public sealed class TestHttpServer : IDisposable
    {
        private readonly HttpListener _Listener = new HttpListener();
        public List<string> Requests { get; } = new List<string>();
        public string Address { get; }

        public TestHttpServer(Func<string, (int status, string body)> answer)
        {
            Address = $"http://127.0.0.1:{StubServer.FreePort()}/";
            _Listener.Prefixes.Add(Address);
            _Listener.Start();
            new Thread(() =>
            {
                while (_Listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _Listener.GetContext(); } catch { return; }
                    lock (Requests) Requests.Add(context.Request.Url.AbsolutePath);
                    var (status, body) = answer(context.Request.Url.AbsolutePath);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public int Count
        {
            get { lock (Requests) return Requests.Count; }
        }

        public void Dispose() => _Listener.Close();
    }

    public class MarkingCheckTests
    {
        [Fact]
        public void CheckCodes_ReturnsTheStateOfEachCode_EmptyRefused_ServiceDownIsError()
        {
            var codes = Path.GetTempFileName();
            File.WriteAllText(codes, @"[
  {""cis"":""0104600439931256215AAAAAA"",""valid"":true,""verified"":true},
  {""cis"":""0104600439931256215BBBBBB"",""valid"":true,""isBlocked"":true},
  {""cis"":""0104600439931256215CCCCCC"",""valid"":true,""expireDate"":""2020-01-01""},
  {""cis"":""0104600439931256215DDDDDD"",""valid"":true,""sold"":true},
  {""cis"":""0104600439931256215EEEEEE"",""valid"":false},
  {""cis"":""0104600439931256215FFFFFF"",""valid"":true,""utilised"":true},
  {""cis"":""0104600439931256215G\\gB7O"",""valid"":true,""verified"":true}
]");
            using var service = new StubServer("MarkService.exe", 0, $"\"{codes}\"");
            // a code may hold any printable character, a backslash too
            var known = new[] { "AAAAAA", "BBBBBB", "CCCCCC", "DDDDDD", "EEEEEE", "FFFFFF", "ZZZZZZ", "G\\gB7O" }.Select(x => "0104600439931256215" + x);
            var states = Host($"http://{service.Address}/", known.Concat(new[] { " " }));
            Assert.Equal(new[] { "Verified", "Blocked", "Expired", "Sold", "NotValid", "Utilized", "NotFound", "Verified", "error" }, states.Select(x => x.Split(' ')[0]));
            Assert.True(Guid.TryParse(states[0].Split(' ')[1], out _));
            Assert.Contains("code пустой или null", states[8]);

            service.Dispose();
            Assert.Equal("Error", Host($"http://{service.Address}/", known.Take(1))[0].Split(' ')[0]);
        }

        private static string[] Host(string address, IEnumerable<string> codes)
        {
            var process = System.Diagnostics.Process.Start(AgentProcess.StartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MarkingHost.exe"), address + " " + string.Join(" ", codes.Select(x => $"\"{x}\""))));
            var lines = process.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(x => x.StartsWith("RESULT ")).ToArray();
            process.WaitForExit();
            return lines.Select(x => x.Substring(x.IndexOf(": ") + 2)).ToArray();
        }
    }

    public class OrderListTests
    {
        private const string Orders = "[{\"Type\":\"delivery\",\"Code\":\"OL-1\",\"Address\":\"ул. Цветочная, 4\",\"Products\":[{\"Title\":\"Пицца\",\"Count\":2}]}]";

        [Fact]
        public void Program_FetchesThisKkmsOrders_AndSavesThem()
        {
            using var source = new TestHttpServer(path => (200, Orders));
            using var agent = new AgentProcess(settings => settings.Element("ConstantParameters").Element("OrderListUrl").Value = source.Address + "orders/{0}");

            var saved = Path.Combine(agent.Folder, "KKMAgent", "orders.xml");
            AgentProcess.WaitFor(() => File.Exists(saved) ? File.ReadAllText(saved) : "", "OL-1", 30000);
            Assert.Equal("/orders/" + agent.AgentId, source.Requests.First());
        }

        [Fact]
        public void SavedOrders_AreLoadedAtStart_AndRequestsPauseAfterThreeFailures()
        {
            var config = Path.Combine(Path.GetTempPath(), "orders-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(config, "KKMAgent"));
            File.WriteAllText(Path.Combine(config, "KKMAgent", "orders.xml"), Orders);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            using var source = new TestHttpServer(path => (500, "сервер недоступен"));
            AppConstantSettings.SetConstantsSetting(new ConstantParametersObject { OrderListUrl = source.Address + "orders/{0}" });

            OrderListManager.StartUpdateTimer("kkm-1");
            Assert.Equal("OL-1", OrderListManager.Orders.Single().Code);

            foreach (var (id, n) in new[] { ("kkm-2", 1), ("kkm-3", 2), ("kkm-4", 3) })
            {
                OrderListManager.SetKkmId(id);
                AgentProcess.WaitFor(() => source.Count.ToString(), n.ToString(), 10000);
                Thread.Sleep(300);
            }
            OrderListManager.SetKkmId("kkm-5");
            Thread.Sleep(1000);
            Assert.Equal(3, source.Count);
        }
    }
}
