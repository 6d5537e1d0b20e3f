using System.Collections.Generic;
using KKMCommon.Messages;
using Newtonsoft.Json;
using Xunit;

namespace KKMAgent.Tests
{
    public class KkmPrintTests
    {
        [Fact]
        public void TotalAmount_RoundsEachItemToTheNearestKopeck()
        {
            // 10.41 x 0.3 = 3.123 -> 3.12; 0.25 x 0.5 = 0.125 -> 0.13
            var check = new KkmPrint { Items = new[] { new OrderItem { Price = 10.41m, Count = 0.3m }, new OrderItem { Price = 0.25m, Count = 0.5m } } };

            Assert.Equal(3.25m, check.TotalAmount);
        }

        [Fact]
        public void Clone_KeepsTheFiscalAttributes()
        {
            var check = new KkmPrint
            {
                IsFiscal = true,
                Items = new OrderItem[0],
                TotalAmount = 500,
                PrepaymentAmount = 200,
                IsFullPrepayment = true,
                Rrn = "123456789012",
                Phone = "+79001234567",
                StoreURL = "https://example.org",
                TimeZone = 3,
                CorrectionDocNumber = "17",
                IsOnline = true,
                Lines = new[] { new KKmPrintStringLine { Text = "Крупно", IsLarge = true } },
                PaymentIntent = new Dictionary<string, List<OrderItem>> { ["card"] = new List<OrderItem> { new OrderItem { Name = "Вода", Price = 500, Count = 1, Uuid = "u-1", PaymentObject = EnPaymentObject.Service } } },
            };

            Assert.Equal(JsonConvert.SerializeObject(check), JsonConvert.SerializeObject(check.Clone()));
        }
    }
}
