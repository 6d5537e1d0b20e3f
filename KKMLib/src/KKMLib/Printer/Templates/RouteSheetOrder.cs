/*
 * Holds the data for one delivery order on a route sheet and flattens it into a string-keyed
 * dictionary for a template. GetTemplateValues turns counts into text and computes weight
 * tolerance bounds. It adds flag keys such as IsJapan, IsPizza and the payment amounts only when
 * their condition holds, so a template can test whether a key is present.
 */
using System.Collections.Generic;

namespace KKMLib.Printer
{
    public class RouteSheetOrder
    {
        public string Code { get; set; }
        public string Address { get; set; }
        public string Comment { get; set; }
        public string DeliveryTime { get; set; }
        public string Phone { get; set; }
        public string Kitchen { get; set; } // кухня (Япония, Кавказ, Пицца и тд)
        public string PaymentType { get; set; }
        public string TotalAmount { get; set; }
        public string Change { get; set; }
        // Упаковки
        public int PacketsCount { get; set; }
        public int PizzaCount { get; set; }
        public int DrinksCount { get; set; }
        public int HotSnackCount { get; set; }
        public int DessertsCount { get; set; }
        public int AddProductsCount { get; set; }
        public int CoffeeCount { get; set; }
        public int TeaCount { get; set; }
        // Контроль веса
        public float WeighJapan { get; set; }
        public float WeighPizza { get; set; }
        public string JapanEco { get; set; }
        public string PizzaEco { get; set; }
        public float WeightChangePercent { get; set; }

        public bool IsPreorder { get; set; }

        public decimal CashAmount { get; set; }
        public decimal CashlessAmount { get; set; }
        public decimal OnlineAmount { get; set; }

        /// <summary>
        /// Keys mirror the property names, except the weight keys, which are spelled WeightJapan
        /// and WeightPizza; every call builds a new dictionary.
        /// </summary>
        public Dictionary<string, string> GetTemplateValues()
        {
            // A null PaymentType still yields "/" here. ShowSnackOrDessert and ShowCoffee are
            // always added, holding "1" or null. In TermoBlankPrinter a nested row's if-test needs
            // a non-blank value, so null counts as false there, while a top-level if-test only
            // checks that the key exists.
            var vals = new Dictionary<string, string>
            {
                { "Code", Code },
                { "Address", Address },
                { "Comment", Comment },
                { "DeliveryTime", DeliveryTime },
                { "Phone", Phone },
                { "Kitchen", Kitchen },
                { "PaymentType", PaymentType + "/" },
                { "TotalAmount", TotalAmount },
                { "Change", Change },
                { "PacketsCount", PacketsCount.ToString() },
                { "PizzaCount", PizzaCount.ToString() },
                { "DrinksCount", DrinksCount.ToString() },
                { "HotSnackCount", HotSnackCount.ToString() },
                { "DessertsCount", DessertsCount.ToString() },
                { "AddProductsCount", AddProductsCount.ToString() },
                { "ShowSnackOrDessert", HotSnackCount > 0 || DessertsCount > 0 || DrinksCount > 0 ? "1" : null },
                { "CoffeeCount", CoffeeCount.ToString() },
                { "TeaCount", TeaCount.ToString() },
                { "ShowCoffee", CoffeeCount > 0 || TeaCount > 0 ? "1" : null },
            };
            vals["WeightJapan"] = WeighJapan.ToString("0.");
            // The "0." format rounds to whole numbers: with WeighJapan 500 and WeightChangePercent
            // 10, the minimum is 500*90/100 = "450" and the maximum is 500*110/100 = "550".
            vals["WeightJapanMin"] = (WeighJapan * (100 - WeightChangePercent) / 100).ToString("0.");
            vals["WeightJapanMax"] = (WeighJapan * (100 + WeightChangePercent) / 100).ToString("0.");
            vals["WeightPizza"] = WeighPizza.ToString("0.");
            vals["WeightPizzaMin"] = (WeighPizza * (100 - WeightChangePercent) / 100).ToString("0.");
            vals["WeightPizzaMax"] = (WeighPizza * (100 + WeightChangePercent) / 100).ToString("0.");
            // Contains is called on Kitchen, so Kitchen must be non-null here or this throws
            // NullReferenceException; either a positive weight or the kitchen text turns the flag
            // on.
            if (WeighJapan > 0 || Kitchen.Contains("Япония"))
            {
                vals["IsJapan"] = "1";
                if (!string.IsNullOrEmpty(JapanEco))
                {
                    vals["JapanEco"] = JapanEco;
                }
            }
            if (WeighPizza > 0 || Kitchen.Contains("Пицца"))
            {
                vals["IsPizza"] = "1";
                if (!string.IsNullOrEmpty(PizzaEco))
                {
                    vals["PizzaEco"] = PizzaEco;
                }
            }
            // Amounts of zero or less are left out as keys, and the rest are formatted by
            // decimal.ToString with the current culture.
            if (CashAmount > 0) vals["CashAmount"] = CashAmount.ToString();
            if (CashlessAmount > 0) vals["CashlessAmount"] = CashlessAmount.ToString();
            if (OnlineAmount > 0) vals["OnlineAmount"] = OnlineAmount.ToString();

            if (IsPreorder)
            {
                // This runs after DeliveryTime was stored above, so the suffix is appended to that
                // value; with a null DeliveryTime the result is just the suffix.
                vals["DeliveryTime"] += " (предварительный)";
            }

            return vals;
        }
    }
}
