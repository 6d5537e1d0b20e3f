using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using KKMCommon.Messages;
using Xunit;

namespace KKMAgent.Tests
{
    /// <summary>
    /// One agent for the whole test class, with printer name "PDF", so every blank it prints lands
    /// as a PDF that the tests read back.
    /// </summary>
    public sealed class PrinterFixture : AgentFixture
    {
        public PrinterFixture() : base(new AgentProcess(settings => settings.Element("ChangedParameters").Element("PrinterName").Value = "PDF"))
        {
        }
    }

    /// <summary>
    /// Blanks printed on the CUPS "PDF" printer (cups-pdf), read back with pdftotext
    /// </summary>
    public class PrinterTests : IClassFixture<PrinterFixture>
    {
        private readonly AgentProcess _Agent;
        private readonly Broker _Broker;

        public PrinterTests(PrinterFixture fixture)
        {
            _Agent = fixture.Agent;
            _Broker = fixture.Broker;
        }

        public static string PdfFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

        /// <summary>
        /// Text of the PDF that holds marker (under Mono the job title is not the document name)
        /// </summary>
        public static string WaitForPdf(string marker, int timeoutMs = 30000)
        {
            // Only PDFs written in the last 5 minutes are read. The texts of all matching files
            // are joined with "\f", the same page break pdftotext writes. While the folder is
            // missing the result is empty, so WaitFor keeps polling.
            return AgentProcess.WaitFor(() => string.Join("\f", (Directory.Exists(PdfFolder) ? Directory.GetFiles(PdfFolder, "*.pdf") : new string[0])
                .Where(x => File.GetLastWriteTime(x) > DateTime.Now.AddMinutes(-5)).Select(PdfText).Where(x => x.Contains(marker))), marker, timeoutMs);
        }

        private static string PdfText(string path)
        {
            // "-layout" keeps the printed columns on their lines. "-" sends the text to standard
            // output.
            var process = Process.Start(new ProcessStartInfo("pdftotext", $"-layout \"{path}\" -") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
            // Standard output is read to the end before WaitForExit, so a full pipe cannot stall
            // pdftotext.
            var text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return text;
        }

        [Fact]
        public void OrderBlank_IsPrintedWithTheSmallTemplate()
        {
            // A random six-digit suffix keeps this order apart from PDFs left by earlier runs
            // within the 5-minute window.
            var order = "B" + new Random().Next(100000, 999999);
            _Broker.Publish("PrintBlank", _Agent.AgentId, new PrintOrderBlank
            {
                OrderNo = order,
                ClientName = "Анна",
                Phone = "79001234567",
                Address = "ул. Ленина, 1",
                Products = new[] { new ProductInfo { Name = "Филадельфия", Count = 2, Price = 450 } },
                Boxes = new ProductInfo[0],
            });

            var text = WaitForPdf(order);
            Assert.Contains(order, text);
            Assert.Contains("Филадельфия", text);
            Assert.Contains("ул. Ленина, 1", text);
        }
    
        [Fact]
        public void RouteSheet_IsPrintedWithTheTermoTemplate_OnTwoPages()
        {
            var courier = "Курьер" + new Random().Next(100000, 999999);
            _Broker.Publish("RoutingSheet", _Agent.AgentId, new
            {
                CourierName = courier,
                Orders = Enumerable.Range(1, 45).Select(i => new { Code = "R-" + i, Address = "пр. Мира, " + i, DeliveryTime = "18:30", Kitchen = "Пицца", PaymentType = "Наличные", TotalAmount = "1200", Change = "2000", CashAmount = i == 1 ? 1200 : 0,
                    // an order whose comment is taller than a page
                    Comment = i == 2 ? string.Join(" ", Enumerable.Repeat("позвонить за час", 800)) : "" }).ToArray(),
            });

            var text = WaitForPdf(courier);
            // The trailing space keeps R-10 to R-19 from matching.
            Assert.Contains("R-1 ", text);
            Assert.Single(text.Split('\n'), x => x.Contains("Наличными:"));
            Assert.Contains("пр. Мира, 45", text);
            // pdftotext ends each page with "\f". Once the trailing ones are trimmed, any "\f"
            // left means at least two pages.
            Assert.Contains("\f", text.TrimEnd('\f'));
        }

        [Fact]
        public void InfoCheck_RowsArePrintedOnThePrinter()
        {
            var title = "Выручка" + new Random().Next(100000, 999999);
            _Broker.Publish("PrintCheck", _Agent.AgentId, new KkmPrint
            {
                InfoCheck = new[] { new InfoCheckItem { Title = "СМЕНА", Header = true }, new InfoCheckItem { Title = title, Value = "15 300.00" } },
            });

            var text = WaitForPdf(title);
            Assert.Contains("15 300.00", text);
            Assert.Contains("СМЕНА", text);
        }

        [Fact]
        public void InfoCheck_OnAPrinterThatIsNotThere_IsLoggedAsAnError()
        {
            // A separate agent with a printer that does not exist, so the fixture's PDF agent
            // keeps its setting. The task still goes through the shared broker.
            using var agent = new AgentProcess(settings => settings.Element("ChangedParameters").Element("PrinterName").Value = "NoSuchPrinter");
            _Broker.Publish("PrintCheck", agent.AgentId, new KkmPrint { InfoCheck = new[] { new InfoCheckItem { Title = "СМЕНА" } } });

            // The failure only shows in the console log; nothing is printed.
            agent.WaitForConsole("Инфо чек - ошибка печати на принтере");
        }
    }

    /// <summary>
    /// Blanks and route sheets sent to the "Фискальный принтер" are printed as text on the KKM
    /// </summary>
    public class FiscalPrinterBlankTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own agent and broker,
        /// stopped in Dispose.
        /// </summary>
        private readonly AgentProcess _Agent = new AgentProcess(settings => settings.Element("ChangedParameters").Element("PrinterName").Value = "Фискальный принтер");
        private readonly Broker _Broker = new Broker();

        public void Dispose()
        {
            _Broker.Dispose();
            _Agent.Dispose();
        }

        [Fact]
        public void BlankAndRouteSheet_ArePrintedAsTextOnTheKkm()
        {
            _Broker.Publish("PrintBlank", _Agent.AgentId, new PrintOrderBlank
            {
                OrderNo = "F-77",
                Address = "ул. Садовая, 5",
                Products = new[] { new ProductInfo { Name = "Маргарита", Count = 1, Price = 600 } },
                Boxes = new ProductInfo[0],
            });
            var blank = _Agent.WaitForDevice("Маргарита");
            Assert.Contains("Заказ F-77", blank);
            Assert.Contains("ул. Садовая, 5", blank);

            _Broker.Publish("RoutingSheet", _Agent.AgentId, new { CourierName = "Олег", Orders = new[] { new { Code = "R-9", Address = "ул. Мира, 3", DeliveryTime = "19:00", Kitchen = "Япония", PaymentType = "Карта", TotalAmount = "800" } } });
            var sheet = _Agent.WaitForDevice("Курьер: Олег");
            Assert.Contains("Заказ R-9 Япония", sheet);
            Assert.Contains("Оплата: Карта/ 800", sheet);
        }
    }

    /// <summary>
    /// Termoprinter mode (KkmDriver 2): the check is printed as a blank by its template, the drawer opened for cash
    /// </summary>
    public class TermoprinterModeTests
    {
        [Theory]
        [InlineData("", "ЧЕК", "RUR")]
        [InlineData("xml-dubai.xml", "TAX INVOICE", "AED")]
        [InlineData("xml-kz.xml", "ЖИЫНЫ", "₸")]
        public void Check_IsPrintedAsBlank_AndOpensTheDrawer(string template, string title, string currency)
        {
            // Each theory case needs its own settings, so each starts its own agent. The first
            // case leaves the template name empty.
            using var agent = new AgentProcess(settings =>
            {
                var changed = settings.Element("ChangedParameters");
                changed.Element("KkmDriver").Value = "2";
                changed.Element("PrinterName").Value = "PDF";
                settings.Element("ConstantParameters").Element("GlobalTemplateCheck").Value = template;
            });
            using var broker = new Broker();
            var item = "Лагман" + new Random().Next(100000, 999999);
            // 2 × 350 = 700 for the line; 700 − 50 discount = 650 to pay. With no cashless amount
            // the whole sum is cash, so the drawer is opened. IsReturn makes the return title
            // expected below.
            broker.Publish("PrintCheck", agent.AgentId, new KkmPrint { IsFiscal = true, IsReturn = true, OrderNo = "K-5", DiscountAmount = 50, Items = new[] { new OrderItem { Name = item, Price = 350, Count = 2 } }, QR = new KkmPrintQr { Data = "https://example.org/kz", Text = "Проверить чек" } });

            var text = PrinterTests.WaitForPdf(item);
            Assert.Contains(title, text);
            Assert.Contains("700", text);
            // the total is the amount to pay: 700 less the discount
            Assert.Contains("650", text);
            Assert.Contains(currency, text);
            Assert.Contains(template == "xml-dubai.xml" ? "RETURN" : (template == "xml-kz.xml" ? "ҚАЙТАРУ" : "Возврат"), text);
            agent.WaitForConsole("открытие денежного ящика");
        }
    }
}
