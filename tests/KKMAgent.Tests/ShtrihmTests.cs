using KKMCommon.Messages;
using Xunit;

namespace KKMAgent.Tests
{
    /// <summary>
    /// SHTRIH-M register (KkmDriver 1) on the DrvFR stand-in
    /// </summary>
    public class ShtrihmTests
    {
        [Fact]
        public void SaleReturnAndReports_RunThroughTheShtrihmDriver()
        {
            using var agent = new AgentProcess(settings => settings.Element("ChangedParameters").Element("KkmDriver").Value = "1");
            using var broker = new Broker();

            // The items come to 320 + 1000 × 0.25 = 570, so with 100 cashless the cash part is
            // 470.
            broker.Publish("PrintCheck", agent.AgentId, new KkmPrint { IsFiscal = true, CashierName = "Орлова", Email = "a@example.org", StoreURL = "shop.example.org", CashlessAmount = 100, Items = new[] { new OrderItem { Name = "Плов", Price = 320, Count = 1, Nds = 20 }, new OrderItem { Name = "Сыр", Price = 1000, Count = 0.25m } } });
            var sale = agent.WaitForDevice("Плов");
            Assert.StartsWith("[SHTRIH-M] ЧЕК ПРИХОД, кассир: Орлова", sale);
            Assert.Contains("ПОКУПАТЕЛЬ: a@example.org", sale);
            Assert.Contains("Плов | 320.00 x 1 = 320.00 | НДС 1 | предмет 1 | способ 4", sale);
            Assert.Contains("ИТОГ: 570.00", sale);
            Assert.Contains("ОПЛАТА ЭЛЕКТРОННЫМИ: 100.00", sale);
            Assert.Contains("ОПЛАТА НАЛИЧНЫМИ: 470.00", sale);

            broker.Publish("PrintCheck", agent.AgentId, new KkmPrint { IsFiscal = true, IsReturn = true, Items = new[] { new OrderItem { Name = "Лаваш", Price = 60, Count = 2 } } });
            Assert.StartsWith("[SHTRIH-M] ЧЕК ВОЗВРАТ ПРИХОДА", agent.WaitForDevice("Лаваш"));

            broker.Publish("PrintCheck", agent.AgentId, new KkmPrint { PrintXreport = true });
            agent.WaitForDevice("[SHTRIH-M] X-ОТЧЕТ");
            broker.Publish("PrintCheck", agent.AgentId, new KkmPrint { CloseKkmSession = true });
            // The Z-report must count 2 checks: the sale and the return published above.
            Assert.Contains("чеков за смену: 2", agent.WaitForDevice("[SHTRIH-M] ОТЧЕТ О ЗАКРЫТИИ СМЕНЫ"));
        }
    }
}
