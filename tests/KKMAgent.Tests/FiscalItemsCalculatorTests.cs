using System.Linq;
using KKMCommon;
using KKMCommon.Messages;
using KKMLib.KKM;
using Xunit;

namespace KKMAgent.Tests
{
    public class FiscalItemsCalculatorTests
    {
        private static decimal Sum(System.Collections.Generic.IEnumerable<OrderItem> items) => items.Sum(x => (x.Price * x.Count).RoundMoney());

        [Fact]
        public void Discount_IsSpreadToTheKopeck_AndPricesStayInKopecks()
        {
            var check = new KkmPrint
            {
                DiscountAmount = 100,
                Items = new[]
                {
                    new OrderItem { Name = "A", Price = 333.33m, Count = 3 },
                    new OrderItem { Name = "B", Price = 10.01m, Count = 1 },
                    new OrderItem { Name = "C", Price = 57.7m, Count = 2 },
                },
            };

            var items = FiscalItemsCalculator.PrepareItems(check);

            Assert.Equal(check.TotalAmount - 100, Sum(items));
            Assert.All(items, x => Assert.Equal(x.Price, decimal.Round(x.Price, 2)));
            Assert.Equal(check.Items.Sum(x => x.Count), items.Sum(x => x.Count));
        }

        [Fact]
        public void Rest_WithoutSingleItem_SplitsOneUnitOff()
        {
            var check = new KkmPrint { DiscountAmount = 1, Items = new[] { new OrderItem { Name = "A", Price = 100, Count = 3 } } };

            var items = FiscalItemsCalculator.PrepareItems(check);

            Assert.Equal(299m, Sum(items));
            Assert.Equal(2, items.Count);
            Assert.Equal(3m, items.Sum(x => x.Count));
        }

        [Fact]
        public void ExcludedPaymentObjects_KeepTheirPrice()
        {
            var check = new KkmPrint
            {
                DiscountAmount = 50,
                Items = new[]
                {
                    new OrderItem { Name = "Пиво", Price = 200, Count = 1, PaymentObject = EnPaymentObject.ExcisableProduct },
                    new OrderItem { Name = "Услуга", Price = 100, Count = 1, PaymentObject = EnPaymentObject.Service },
                },
            };

            var items = FiscalItemsCalculator.PrepareItems(check);

            Assert.Equal(200m, items[0].Price);
            Assert.Equal(50m, items[1].Price);
        }

        [Fact]
        public void Discount_ThatCannotBeSpread_LeavesTheCheckToTheOldRegistration()
        {
            var overDiscount = new KkmPrint { DiscountAmount = 150, Items = new[] { new OrderItem { Name = "A", Price = 100, Count = 1 } } };
            var markedPair = new KkmPrint { DiscountAmount = 0.01m, Items = new[] { new OrderItem { Name = "Вода", Price = 100, Count = 2, MarkingCode = "010460043993125621" } } };

            Assert.Empty(FiscalItemsCalculator.PrepareItems(overDiscount));
            Assert.Empty(FiscalItemsCalculator.PrepareItems(markedPair));
        }
    }
}
