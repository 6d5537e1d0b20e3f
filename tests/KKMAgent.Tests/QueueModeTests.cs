/*
 * Drives one running agent in queue mode through a broker. Each test publishes a KkmPrint or
 * service task routed to the agent's id, then waits until a unique marker shows up in the text the
 * agent sent to its device or console. It then checks that text or the messages the agent
 * published back. AgentFixture creates the agent and broker once per test class and disposes them
 * afterwards, so every test here shares them and the device and console text keeps growing from
 * test to test. Markers therefore carry a random suffix.
 */
using System;
using System.Linq;
using KKMCommon.Messages;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KKMAgent.Tests
{
    /// <summary>
    /// One agent process and the broker for a test class
    /// </summary>
    public class AgentFixture : IDisposable
    {
        public AgentProcess Agent { get; }
        public Broker Broker { get; } = new Broker();

        /// <summary>
        /// The default fixture starts an agent with no settings callback; the protected constructor
        /// lets a derived fixture pass in an agent configured differently.
        /// </summary>
        public AgentFixture() : this(new AgentProcess())
        {
        }

        protected AgentFixture(AgentProcess agent)
        {
            Agent = agent;
        }

        public void Dispose()
        {
            Broker.Dispose();
            Agent.Dispose();
        }
    }

    /// <summary>
    /// The KKM check jobs in queue mode: tasks published to PrintCheck / PrintKkmService, printed on the ATOL stand-in
    /// </summary>
    public class QueueModeTests : IClassFixture<AgentFixture>
    {
        private readonly AgentProcess _Agent;
        private readonly Broker _Broker;

        public QueueModeTests(AgentFixture fixture)
        {
            _Agent = fixture.Agent;
            _Broker = fixture.Broker;
        }

        /// <summary>
        /// Appends the first six hex digits of a new GUID, e.g. "Пицца-3f9a1c", so a name searched
        /// for in the shared device text matches only this test's output.
        /// </summary>
        private static string Unique(string name) => name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>
        /// Publishes to the PrintCheck exchange with the agent's id as the route.
        /// </summary>
        private void PrintCheck(KkmPrint check) => _Broker.Publish("PrintCheck", _Agent.AgentId, check);

        [Fact]
        public void FiscalSale_SpreadsDiscount_PaysCashAndCard_AndSendsCheckLog()
        {
            // The listener on PrintCheckLog is opened before the check is published, so the log
            // the agent sends after printing can be received below.
            var log = _Broker.Listen("PrintCheckLog", _Agent.AgentId);
            var item = Unique("Пицца");
            // Goods come to 500×2 + 101×1 = 1101, and the discount of 101 brings the total to
            // 1000. It is paid as 400 cashless, 100 prepayment and the remaining 1000 − 400 − 100
            // = 500 in cash.
            PrintCheck(new KkmPrint
            {
                AgetntId = _Agent.AgentId,
                IsFiscal = true,
                OrderNo = "A-101",
                CashierName = "Иванов И.",
                Email = "client@example.org",
                DiscountAmount = 101,
                CashlessAmount = 400,
                PrepaymentAmount = 100,
                Items = new[]
                {
                    new OrderItem { Name = item, Price = 500, Count = 2, Nds = 20 },
                    new OrderItem { Name = "Морс", Price = 101, Count = 1, Nds = 10 },
                },
            });

            var printed = _Agent.WaitForDevice(item);
            // Only the text before the first "ФД:" is checked, so the assertions look at this
            // receipt's body.
            var receipt = printed.Substring(0, printed.IndexOf("ФД:"));
            Assert.Contains("ПОКУПАТЕЛЬ: client@example.org (электронно)", receipt);
            Assert.Contains("ОПЛАТА ЭЛЕКТРОННЫМИ: 400.00", receipt);
            Assert.Contains("ОПЛАТА ПРЕДОПЛАТА: 100.00", receipt);
            Assert.Contains("ОПЛАТА НАЛИЧНЫМИ: 500.00", receipt);
            Assert.Contains("ИТОГ: 1000.00", receipt);
            // Each position line carries its amount between "=" and "|". Parsed with the invariant
            // culture, these amounts must sum to 1000, so the 101 discount is spread into the
            // position amounts themselves.
            var sum = receipt.Split('\n').Where(x => x.Contains("ПОЗИЦИЯ:")).Sum(x => decimal.Parse(x.Split('=')[1].Split('|')[0].Trim(), System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal(1000m, sum);

            // The check log is JSON; its FD object must carry a positive fiscal document number
            // and the amount after the discount.
            var checkLog = JObject.Parse(_Broker.Receive(log));
            Assert.Equal("A-101", (string)checkLog["OrderNo"]);
            Assert.True((int)checkLog["FD"]["FD"] > 0);
            Assert.Equal(1000m, (decimal)checkLog["FD"]["Amount"]);
        }

        [Fact]
        public void FiscalSale_WithSameUniqCode_IsPrintedOnce()
        {
            var item = Unique("Суп");
            // The same object, and with it the same UniqCode, is published twice below.
            var check = new KkmPrint { IsFiscal = true, UniqCode = Unique("uniq"), Items = new[] { new OrderItem { Name = item, Price = 300, Count = 1 } } };
            PrintCheck(check);
            PrintCheck(check);

            // Waits for the console to report the second copy as a duplicate, then requires
            // exactly one device line naming the item, so the check was printed once.
            _Agent.WaitForConsole("обнаружен дубликат: " + check.UniqCode);
            Assert.Single(_Agent.DeviceText.Split('\n'), x => x.Contains(item));
        }

        [Fact]
        public void FiscalSale_WithMarkingCodes_RegistersCheckedCodes_TypedInRussianLayoutToo()
        {
            var item = Unique("Вода");
            // The first code has a 0x1D group separator inside it; the second uses Cyrillic
            // letters where the first has Latin ones.
            PrintCheck(new KkmPrint
            {
                IsFiscal = true,
                Items = new[]
                {
                    new OrderItem { Name = item, Price = 80, Count = 1, MarkingCode = "0104600439931256215Ohw6b" + (char)0x1D + "93dGVz", Uuid = Guid.NewGuid().ToString() },
                    new OrderItem { Name = "Сигареты", Price = 200, Count = 1, MarkingCode = "0104600439931256215Щрц6и", Uuid = Guid.NewGuid().ToString() },
                },
            });

            var printed = _Agent.WaitForDevice(item);
            // The group separator is printed as a space between the two parts of the code.
            Assert.Contains("КМ 0104600439931256215Ohw6b 93dGVz", printed);
            // The Cyrillic code must be printed in its Latin form, matching the first item's code.
            Assert.Contains("Сигареты | 200.00 x 1 = 200.00 | НДС 6 | предмет 1 | способ 4 | КМ 0104600439931256215Ohw6b", printed);
            // each code is checked once
            Assert.Single(_Agent.ConsoleText.Split('\n'), x => x.Contains("запуск проверки кода маркированного товара") && x.Contains(item));
        }

        [Fact]
        public void FiscalSale_WithMoreThan128Codes_IsSplitIntoCodeChecksAndTheSale()
        {
            var item = Unique("Сок");
            // 130 items of 10 each, each with its own five-digit-numbered code, so the sale totals
            // 1300.
            var items = Enumerable.Range(0, 130).Select(i => new OrderItem { Name = item, Price = 10, Count = 1, MarkingCode = $"0104600439931256215{i:D5}abc", Uuid = "u" + i }).ToArray();
            PrintCheck(new KkmPrint { IsFiscal = true, OrderNo = "M-130", Items = items });

            // The longer timeout allows for 130 codes being handled before the sale is printed.
            _Agent.WaitForDevice("ЗАКАЗ № M-130", 60000);
            // Splitting the device text at each "ФД:" and keeping the pieces that name this test's
            // item gives the documents printed for this task.
            var receipts = _Agent.DeviceText.Split(new[] { "ФД:" }, StringSplitOptions.None).Where(x => x.Contains(item)).ToArray();
            // There are three documents: the first carries 128 codes, the second the remaining 2,
            // and the last is the sale with no codes but the full 1300 total.
            Assert.Equal(3, receipts.Length);
            Assert.Equal(128, receipts[0].Split('\n').Count(x => x.Contains("| КМ ")));
            Assert.Equal(2, receipts[1].Split('\n').Count(x => x.Contains("| КМ ")));
            Assert.DoesNotContain("| КМ ", receipts[2]);
            Assert.Contains("ИТОГ: 1300.00", receipts[2]);
        }

        [Fact]
        public void FiscalReturn_PrintsReturnReceipt()
        {
            var item = Unique("Ролл");
            PrintCheck(new KkmPrint { IsFiscal = true, IsReturn = true, Items = new[] { new OrderItem { Name = item, Price = 250, Count = 2 } } });

            var printed = _Agent.WaitForDevice(item);
            // A return prints the return-of-income header first, and 250 × 2 gives the 500 total.
            Assert.StartsWith("[ATOL] ЧЕК ВОЗВРАТ ПРИХОДА", printed);
            Assert.Contains("ИТОГ: 500.00", printed);
        }

        [Fact]
        public void NonFiscalCheckAndPrecheck_ArePrintedAsText()
        {
            var item = Unique("Салат");
            // With IsFiscal false the check is printed as plain text, with totals but no fiscal
            // document marker.
            PrintCheck(new KkmPrint { IsFiscal = false, OrderNo = "T-7", Items = new[] { new OrderItem { Name = item, Price = 150, Count = 2 } } });
            var text = _Agent.WaitForDevice(item);
            Assert.Contains("ИТОГ", text);
            Assert.Contains("ВСЕГО ОПЛАЧЕНО", text);
            Assert.DoesNotContain("ФД:", text);

            var intent = Unique("Десерт");
            // A precheck takes its items from PaymentIntent, grouped under a payment name; that
            // name and the item's 99 amount must appear on the slip.
            PrintCheck(new KkmPrint
            {
                IsPrecheck = true,
                OrderNo = "P-8",
                PaymentIntent = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<OrderItem>>
                {
                    { "Карта", new System.Collections.Generic.List<OrderItem> { new OrderItem { Name = intent, Price = 99, Count = 1 } } },
                },
            });
            var precheck = _Agent.WaitForDevice(intent);
            Assert.Contains("ПРЕЧЕК", precheck);
            Assert.Contains("Карта", precheck);
            Assert.Contains("=99.00", precheck);
        }

        [Fact]
        public void TextTasks_LinesTestPrintAndServiceText_ArePrinted()
        {
            var line = Unique("Строка");
            // A Lines task prints each line with its alignment and size, which show in the device
            // text as the label before the colon.
            PrintCheck(new KkmPrint { Lines = new[] { new KKmPrintStringLine { Text = line, Align = KKmPrintStringAlign.Center, IsLarge = true } } });
            Assert.Contains($"ТЕКСТ (центр, крупно): {line}", _Agent.WaitForDevice(line));

            var report = Unique("Отчет");
            // TestPrint text is split at the newline, and the second line is printed left-aligned.
            PrintCheck(new KkmPrint { TestPrint = report + "\nвторая строка" });
            Assert.Contains("ТЕКСТ (лево): вторая строка", _Agent.WaitForDevice(report));

            var service = Unique("Сервис");
            // PrintKkmService is a separate exchange; an object with Text and Qr prints the text
            // and a QR line with the given link.
            _Broker.Publish("PrintKkmService", _Agent.AgentId, new { Text = service, Qr = "https://example.org/q" });
            Assert.Contains("QR: https://example.org/q", _Agent.WaitForDevice(service));
        }

        [Fact]
        public void ServiceCheck_WriteOff_PrintsProducts()
        {
            var dish = Unique("Борщ");
            // A service task with Products prints a write-off slip: a large heading, then each
            // dish with its count, the order code and the user.
            _Broker.Publish("PrintKkmService", _Agent.AgentId, new { OrderCode = "Z-55", User = "Петров", Time = "12:30", Products = new[] { new { Name = dish, Count = 2 } } });

            var printed = _Agent.WaitForDevice(dish);
            Assert.Contains("ТЕКСТ (лево, крупно): СПИСАНИЕ БЛЮД", _Agent.DeviceText);
            Assert.Contains("x 2", printed);
            Assert.Contains("Z-55", printed);
            Assert.Contains("Петров", printed);
        }

        [Fact]
        public void ZReport_ClosesShift_AndPublishesCloseShiftEvent_XReportDoesNot()
        {
            // Close-shift events are listened for with an empty route, and the listener is opened
            // before both reports.
            var events = _Broker.Listen("KkmCloseShift", "");
            // The X-report comes first, so any close-shift event it published would be queued
            // ahead of the Z-report's.
            PrintCheck(new KkmPrint { PrintXreport = true, CashierName = "Сидоров" });
            _Agent.WaitForDevice("X-ОТЧЕТ");

            PrintCheck(new KkmPrint { CloseKkmSession = true, CashierName = "Сидоров" });
            _Agent.WaitForDevice("ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ");
            var closeShift = JObject.Parse(_Broker.Receive(events));
            Assert.Equal(_Agent.AgentId, (string)closeShift["KkmId"]);
            Assert.Equal("z_report", (string)closeShift["ReportType"]);
            Assert.Contains("ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ", (string)closeShift["LastDocument"]);
            // Nothing is left after taking the Z-report's event, so the X-report published none.
            Assert.Equal(0u, _Broker.Count(events));
        }

        [Fact]
        public void CorrectionCheck_IsPrintedWithItsBasis()
        {
            var item = Unique("Коррекция");
            // Setting CorrectionDate and CorrectionDocNumber turns the fiscal sale into a
            // correction check.
            PrintCheck(new KkmPrint { IsFiscal = true, CorrectionDate = new DateTime(2026, 11, 30), CorrectionDocNumber = "17", Items = new[] { new OrderItem { Name = item, Price = 120, Count = 1 } } });

            var receipt = _Agent.WaitForDevice(item);
            Assert.StartsWith("[ATOL] ЧЕК КОРРЕКЦИИ ПРИХОДА", receipt);
            // The document number 17 must follow the "1179=" prefix. The 120 item is paid in cash
            // because no other payment is set.
            Assert.Contains("1179=17", receipt);
            Assert.Contains("ОПЛАТА НАЛИЧНЫМИ: 120.00", receipt);
        }
    }
}
