using System;
using System.IO;
using KKMCommon.Messages;
using KKMLib;
using KKMLib.Logic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KKMAgent.Tests
{
    public sealed class SberbankFixture : AgentFixture
    {
        // SberbankPaymentDevice looks for its folder c:\sc552\ (here: a folder of that literal name in the working directory)
        public SberbankFixture() : base(new AgentProcess(prepareFolder: folder => Directory.CreateDirectory(Path.Combine(folder, @"c:\sc552\"))))
        {
        }
    }

    /// <summary>
    /// Card payments from the Payment queue (kkm_auto_cashless) on the Sberbank terminal stand-in
    /// </summary>
    public class SberbankPaymentTests : IClassFixture<SberbankFixture>
    {
        private readonly AgentProcess _Agent;
        private readonly Broker _Broker;

        public SberbankPaymentTests(SberbankFixture fixture)
        {
            _Agent = fixture.Agent;
            _Broker = fixture.Broker;
        }

        private void Pay(object request) => _Broker.Publish("kkm_auto_cashless", _Agent.AgentId, request);

        [Fact]
        public void Payment_IsAnsweredOnCashlessRes_RefusalToo()
        {
            var answers = _Broker.Listen("kkm_cashless_res", "");
            Pay(new ProcessPaymentRequest { Amount = 250.5m, Info = "order-1" });
            var answer = JsonConvert.DeserializeObject<ProcessPaymentResponse>(_Broker.Receive(answers));
            Assert.True(answer.IsSuccess);
            Assert.Equal(250.5m, answer.Amount);
            Assert.Equal("order-1", answer.Info);
            Assert.Equal(_Agent.AgentId, answer.KkmId);
            Assert.False(string.IsNullOrEmpty(answer.RNN));
            Assert.False(string.IsNullOrEmpty(answer.CardHash));
            Assert.Contains("СУММА: 250.50", answer.Check);

            // the slip is printed in the fiscal check line by line
            _Broker.Publish("PrintCheck", _Agent.AgentId, new KkmPrint { IsFiscal = true, CashlessAmount = 250.5m, CashlessPaymentCheck = answer.Check, Items = new[] { new OrderItem { Name = "Плов", Price = 250.5m, Count = 1 } } });
            var check = _Agent.WaitForDevice("RRN: " + answer.RNN);
            Assert.Contains("ТЕКСТ (лево): СУММА: 250.50\n", check);

            Pay(new ProcessPaymentRequest { Amount = 0, Info = "order-2" });
            var refusal = JsonConvert.DeserializeObject<ProcessPaymentResponse>(_Broker.Receive(answers));
            Assert.False(refusal.IsSuccess);
            Assert.Equal("Код 4: Неверная сумма", refusal.ErrorMessage);
            Assert.Equal("order-2", refusal.Info);
        }

        [Fact]
        public void NegativeAmount_IsRefunded()
        {
            Pay(new ProcessPaymentRequest { Amount = -120 });
            _Agent.WaitForDevice("[SBERBANK] ВОЗВРАТ: 120.00");
        }

        [Fact]
        public void Statistics_PrintedHere_RepeatRefused_OrSentToAnotherKkm()
        {
            var otherKkm = _Broker.Listen("PrintCheck", "other-kkm");
            Pay(new ProcessPaymentRequest { PrintStatistic = true });
            _Agent.WaitForDevice("ТЕКСТ (лево): СВЕРКА ИТОГОВ (КРАТКИЙ ОТЧЕТ)");

            Pay(new ProcessPaymentRequest { PrintStatistic = true });
            _Agent.WaitForConsole("повтор печати статистики заблокирован");

            Pay(new ProcessPaymentRequest { PrintStatistic = true, StatisticDetailed = true, PrintKkm = "other-kkm" });
            var print = JObject.Parse(_Broker.Receive(otherKkm));
            Assert.Equal("other-kkm", (string)print["AgetntId"]);
            Assert.Contains("СВЕРКА ИТОГОВ (ПОЛНЫЙ ОТЧЕТ)", (string)print["TestPrint"]);
        }

        [Fact]
        public void ServiceMenu_ReportIsPrinted()
        {
            Pay(new ProcessPaymentRequest { ServiceMenu = true });
            _Agent.WaitForDevice("ТЕКСТ (лево): СЕРВИСНОЕ МЕНЮ: КОНТРОЛЬНАЯ ЛЕНТА");
        }

        [Fact]
        public void ZReport_ClosesTheTerminalShift_AndPrintsItsReport()
        {
            var events = _Broker.Listen("KkmCloseShift", "");
            _Broker.Publish("PrintCheck", _Agent.AgentId, new KkmPrint { CloseKkmSession = true });

            _Agent.WaitForDevice("ТЕКСТ (лево): ЗАКРЫТИЕ СМЕНЫ ТЕРМИНАЛА");
            Assert.Equal("z_report", (string)JObject.Parse(_Broker.Receive(events))["ReportType"]);
            var terminalReport = JObject.Parse(_Broker.Receive(events));
            Assert.Equal("terminal_report", (string)terminalReport["ReportType"]);
            Assert.Contains("ЗАКРЫТИЕ СМЕНЫ ТЕРМИНАЛА", (string)terminalReport["LastDocument"]);
        }
    }

    public class InpassPaymentTests
    {
        [Fact]
        public void Payment_LearnsTheTerminalId_SavesIt_AndIsAnswered()
        {
            using var agent = new AgentProcess(settings => settings.Element("ChangedParameters").Element("PaymentDeviceType").Value = "2");
            using var broker = new Broker();
            var answers = broker.Listen("kkm_cashless_res", "");

            broker.Publish("kkm_auto_cashless", agent.AgentId, new ProcessPaymentRequest { Amount = 99.9m, Info = "inpass-1" });
            var answer = JsonConvert.DeserializeObject<ProcessPaymentResponse>(broker.Receive(answers));
            Assert.True(answer.IsSuccess);
            Assert.Equal("inpass-1", answer.Info);
            Assert.Contains("СУММА: 99.90", answer.Check);
            Assert.Contains("<InpassTerminalId>10000001</InpassTerminalId>", File.ReadAllText(agent.SettingsFile));

            broker.Publish("kkm_auto_cashless", agent.AgentId, new ProcessPaymentRequest { Amount = -99.9m });
            agent.WaitForDevice("[INPASS] ВОЗВРАТ: 99.90");
        }
    }

    public class SberbankWithoutDriverTests
    {
        [Fact]
        public void Payment_WithoutTheSberbankFolder_IsRefused()
        {
            AppSettings.SetGlobalParameters(new ParametersObject { AgentId = "no-driver", KkmDisabled = true });
            var manager = new DeviceManager();

            Assert.False(manager.HasPaymentDevice);
            Assert.Equal("Отсутствует библиотека для связи со Сбербанком", manager.CashlessPayment(new ProcessPaymentRequest { Amount = 10 }).ErrorMessage);
        }
    }
}
