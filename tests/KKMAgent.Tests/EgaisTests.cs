using System;
using System.IO;
using System.Linq;
using KKMCommon.Messages;
using Newtonsoft.Json;
using Xunit;

namespace KKMAgent.Tests
{
    public sealed class EgaisFixture : IDisposable
    {
        public string UtmFolder { get; } = Path.Combine(Path.GetTempPath(), "utm-" + Guid.NewGuid().ToString("N"));
        public StubServer Utm { get; }
        public Broker Broker { get; } = new Broker();
        public string NewDocuments { get; }
        public AgentProcess Agent { get; }

        public EgaisFixture()
        {
            // a document waiting in the UTM before the agent starts
            Directory.CreateDirectory(Path.Combine(UtmFolder, "out", "WayBill_v4"));
            File.WriteAllText(Path.Combine(UtmFolder, "out", "WayBill_v4", "7.xml"), "<ns:Documents xmlns:ns=\"http://fsrar.ru/WEGAIS/WB_DOC_SINGLE_01\"><ns:ReplyId>r-7</ns:ReplyId><ns:WayBill>накладная 7</ns:WayBill></ns:Documents>");
            Utm = new StubServer("Utm.exe", 0, $"\"{UtmFolder}\" 030000000000777");
            NewDocuments = Broker.Listen("KKM.EGAIS", "KKM.NewDocuments.POST.v1");
            Agent = EgaisTests.StartAgent(Utm, true);
        }

        public void Dispose()
        {
            Agent.Dispose();
            Broker.Dispose();
            Utm.Dispose();
        }
    }

    /// <summary>
    /// EGAIS: UTM documents between the queue, the UTM replacement (stubs/Utm) and the KKM
    /// </summary>
    public class EgaisTests : IClassFixture<EgaisFixture>
    {
        private readonly EgaisFixture _Fixture;
        private readonly AgentProcess _Agent;
        private readonly Broker _Broker;

        public const string Cheque = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ns:Documents xmlns:ns=\"http://fsrar.ru/WEGAIS/WB_DOC_SINGLE_01\" xmlns:ck=\"http://fsrar.ru/WEGAIS/ChequeV4\"><ns:Owner><ns:FSRAR_ID>{{FSRAR_ID}}</ns:FSRAR_ID></ns:Owner><ns:Document><ns:ChequeV4><ck:Header><ck:Date>2000-01-01T00:00:00</ck:Date><ck:Kassa>0</ck:Kassa><ck:Shift>0</ck:Shift><ck:Number>0</ck:Number></ck:Header><ck:Content><ck:Position><ck:Barcode>22N000000XOPZ8</ck:Barcode><ck:EAN></ck:EAN><ck:Price>450.00</ck:Price></ck:Position></ck:Content></ns:ChequeV4></ns:Document></ns:Documents>";

        public EgaisTests(EgaisFixture fixture)
        {
            _Fixture = fixture;
            _Agent = fixture.Agent;
            _Broker = fixture.Broker;
        }

        public static AgentProcess StartAgent(StubServer utm, bool egais)
        {
            return new AgentProcess(settings =>
            {
                var changed = settings.Element("ChangedParameters");
                changed.Element("IsEGAIS").Value = egais.ToString().ToLower();
                changed.Add(new System.Xml.Linq.XElement("UtmUrl", "http://" + utm.Address));
            });
        }

        private void Command(UtmData data) => _Broker.Publish("SU.EGAIS", $"SU.CommandUTM.Request.{_Agent.AgentId}.POST.v1", new UtmPacket { meta = Meta.make(), data = data });

        private UtmData Receive(string queue) => JsonConvert.DeserializeObject<UtmPacket>(_Broker.Receive(queue)).data;

        [Fact]
        public void Command_IsPostedToTheUtm_AndItsAnswerOrErrorRelayed()
        {
            var answers = _Broker.Listen("KKM.EGAIS", "KKM.CommandUTM.Response.PATCH.v1");
            Command(new UtmData { document_id = 41, path = "/opt/in/QueryRests_v2", document = "<ns:Documents xmlns:ns=\"http://fsrar.ru/WEGAIS/WB_DOC_SINGLE_01\"><ns:QueryRests/></ns:Documents>" });
            var answer = Receive(answers);
            Assert.Equal(41, answer.document_id);
            Assert.Equal("030000000000777", answer.fsrar_id);
            Assert.Contains("<url>", answer.document);
            Assert.Single(Directory.GetFiles(Path.Combine(_Fixture.UtmFolder, "in", "opt", "in", "QueryRests_v2")));

            Command(new UtmData { document_id = 42, path = "/opt/in/QueryRests_v2", document = "<ns:Documents><broken" });
            var error = Receive(answers);
            Assert.Equal(42, error.document_id);
            Assert.Contains("<error>", error.document);
        }

        [Fact]
        public void Cheque_IsAnswered_AndItsUrlAndSignPrintedAsQr()
        {
            var answers = _Broker.Listen("KKM.EGAIS", "KKM.PrintCheck.Response.POST.v1");
            Command(new UtmData { document_id = 43, path = "/xml", is_check = true, document = Cheque });

            var answer = Receive(answers);
            Assert.Contains("<ns:FSRAR_ID>030000000000777</ns:FSRAR_ID>", answer.check);
            Assert.DoesNotContain("<ck:EAN>", answer.check);
            var response = (ChequeResponse)new System.Xml.Serialization.XmlSerializer(typeof(ChequeResponse)).Deserialize(new StringReader(answer.document));
            var printed = _Agent.WaitForDevice("QR: " + response.url);
            Assert.Contains("ТЕКСТ (центр): " + response.sign, printed);
        }

        [Fact]
        public void NewUtmDocuments_AreSentAndDeleted()
        {
            var document = Receive(_Fixture.NewDocuments);
            Assert.Equal("r-7", document.request_id);
            Assert.Equal("/opt/out/WayBill_v4/7", document.path);
            Assert.Contains("накладная 7", document.document);
            AgentProcess.WaitFor(() => Directory.GetFiles(Path.Combine(_Fixture.UtmFolder, "out", "WayBill_v4")).Length.ToString(), "0", 10000);
        }

        [Fact]
        public void FiscalCheck_WithUtmCheque_SendsItFilledWithTheFiscalData()
        {
            _Broker.Publish("PrintCheck", _Agent.AgentId, new KkmPrint
            {
                IsFiscal = true,
                Items = new[] { new OrderItem { Name = "Вино", Price = 450, Count = 1 } },
                utm = new UtmData { path = "/cheque", is_check = true, document = Cheque },
            });

            var folder = Path.Combine(_Fixture.UtmFolder, "in", "cheque");
            var sent = File.ReadAllText(AgentProcess.WaitFor(() => Directory.Exists(folder) ? string.Join("", Directory.GetFiles(folder)) : "", ".xml", 30000));
            var receipt = _Agent.WaitForDevice("Вино");
            var fd = receipt.Split('\n').First(x => x.Contains("ФД:"));
            Assert.Contains("<ck:Kassa>0000000001012345</ck:Kassa>", sent);
            Assert.Contains($"<ck:Shift>{fd.Split(' ')[6]}</ck:Shift>", sent);
            Assert.Contains($"<ck:Number>{fd.Split(' ')[8].Trim()}</ck:Number>", sent);
            Assert.Contains($"<ck:Date>{DateTime.Now:yyyy-MM-dd}T", sent);
        }
    }

    public class UtmErrorTests
    {
        [Fact]
        public void UtmAnsweringAnError_DoesNotStopTheAgent()
        {
            var folder = Path.Combine(Path.GetTempPath(), "utm-" + Guid.NewGuid().ToString("N"));
            using var utm = new StubServer("Utm.exe", 0, $"\"{folder}\"");
            // without its out folder the UTM answers the request for new documents with an error
            Directory.Delete(Path.Combine(folder, "out"));
            using var agent = EgaisTests.StartAgent(utm, true);
            using var broker = new Broker();

            agent.WaitForConsole("Ошибка при запросе документов из УТМ");
            broker.Publish("PrintCheck", agent.AgentId, new KkmPrint { IsFiscal = true, Items = new[] { new OrderItem { Name = "Минералка", Price = 90, Count = 1 } } });
            agent.WaitForDevice("Минералка");
        }
    }

    public class EgaisOffTests
    {
        [Fact]
        public void ChequeTask_WaitsWhileEgaisIsOff()
        {
            var folder = Path.Combine(Path.GetTempPath(), "utm-" + Guid.NewGuid().ToString("N"));
            using var utm = new StubServer("Utm.exe", 0, $"\"{folder}\"");
            using var agent = EgaisTests.StartAgent(utm, false);
            using var broker = new Broker();
            broker.Publish("PrintCheck", agent.AgentId, new KkmPrint { IsFiscal = true, Items = new[] { new OrderItem { Name = "Коньяк", Price = 900, Count = 1 } }, utm = new UtmData { path = "/xml", is_check = true, document = EgaisTests.Cheque } });

            agent.WaitForDevice("Коньяк");
            agent.WaitForConsole("Уведомление: параметр ЕГАИС выключен");
            Assert.False(Directory.Exists(Path.Combine(folder, "in")));
        }
    }
}
