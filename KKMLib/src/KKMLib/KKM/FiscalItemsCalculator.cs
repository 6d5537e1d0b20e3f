/*
 * Spreads the discount by scaling every discountable price by the same rate and rounding down to
 * kopecks. The leftover kopecks are then put on one item, and when no single-unit item exists, one
 * unit is split off a multi-unit item to carry them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KKMCommon;
using KKMCommon.Messages;

namespace KKMLib.KKM
{
    /// <summary>
    /// Подготовка позиций фискального чека: скидка распределяется по позициям так,
    /// чтобы сумма зарегистрированных позиций была равна сумме заказа за вычетом скидки с точностью до копейки
    /// </summary>
    public static class FiscalItemsCalculator
    {
        /// <summary>
        /// Позиции для регистрации; пустой список - распределить скидку не удалось
        /// </summary>
        public static List<OrderItem> PrepareItems(KkmPrint task)
        {
            var result = new List<OrderItem>();
            if (task.Items == null)
            {
                return result;
            }

            // Items are cloned, so price changes and splits never touch task.Items; lines with a
            // zero count are dropped.
            var items = task.Items.Where(x => x.Count != 0).Select(x => x.Clone()).ToList();
            var discountable = items.Where(x => x.Price > 0 && !KKMDevice.ExcludedFromDiscountPaymentObjects.Contains(x.PaymentObject)).ToList();
            var discount = Math.Round(task.DiscountAmount, 2);
            var discountableSum = discountable.Sum(Amount);

            if (discount < 0 || discount > discountableSum)
            {
                return result;
            }

            var target = items.Sum(Amount) - discount;
            if (discount > 0)
            {
                // Example: a discountable sum of 1000 with a discount of 100 gives a rate of 0.9,
                // so a price of 333.33 becomes floor(29999.7)/100 = 299.99.
                var rate = 1 - discount / discountableSum;
                foreach (var item in discountable)
                {
                    item.Price = Math.Floor(item.Price * rate * 100) / 100;
                }
            }

            // остаток в копейках отдаем одной позиции
            var rest = target - items.Sum(Amount);
            if (rest != 0)
            {
                var single = discountable.FirstOrDefault(x => x.Count == 1);
                if (single != null)
                {
                    single.Price += rest;
                }
                else
                {
                    // Only a whole count with no marking code is split: one unit is cut off into a
                    // new line placed right after it, and that line takes the whole remainder.
                    var split = discountable.FirstOrDefault(x => x.Count > 1 && x.Count % 1 == 0 && string.IsNullOrEmpty(x.MarkingCode));
                    if (split == null)
                    {
                        return result;
                    }
                    var one = split.Clone();
                    one.Count = 1;
                    one.Price += rest;
                    split.Count -= 1;
                    items.Insert(items.IndexOf(split) + 1, one);
                }
            }

            // Final guard: a remainder can push a price below zero, and per-line rounding can
            // still miss the target; in either case nothing is returned.
            if (items.Any(x => x.Price < 0) || items.Sum(Amount) != target)
            {
                return result;
            }

            result.AddRange(items);
            return result;
        }

        private static decimal Amount(OrderItem item) => (item.Price * item.Count).RoundMoney();
    }
}
