using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using KKMCommon.Messages;
using Xunit;

namespace KKMAgent.Tests
{
    public class KkmUnavailableTests
    {
        [Fact]
        public void Check_WhileTheKkmIsUnreachable_IsKeptAndPrintedOnceItConnects()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            using var agent = new AgentProcess(settings =>
            {
                var changed = settings.Element("ChangedParameters");
                changed.Element("KkmConnectionType").Value = "1";
                changed.Add(new System.Xml.Linq.XElement("KkmIpPort", "127.0.0.1:" + port));
            });
            using var broker = new Broker();
            agent.WaitForConsole("ошибка ККМ");

            broker.Publish("PrintCheck", agent.AgentId, new KkmPrint { IsFiscal = true, Items = new[] { new OrderItem { Name = "Ожидание", Price = 10, Count = 1 } } });
            var queueFolder = Path.Combine(agent.Folder, "LocalQueue", nameof(KkmPrint));
            AgentProcess.WaitFor(() => Directory.Exists(queueFolder) ? Directory.GetFiles(queueFolder).Length.ToString() : "0", "1", 10000);
            Assert.Equal(0u, broker.Count("PrintCheck_" + agent.AgentId));
            Assert.DoesNotContain("Ожидание", agent.DeviceText);

            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            try
            {
                Assert.Contains("ИТОГ: 10.00", agent.WaitForDevice("Ожидание", 60000));
                AgentProcess.WaitFor(() => Directory.GetFiles(queueFolder).Length.ToString(), "0", 10000);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
