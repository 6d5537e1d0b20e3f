using Newtonsoft.Json;
using System;
using System.Linq;

namespace KKMCommon.Messages
{
    /// <summary>
    /// Data for one printed order blank. Members are filled by the caller. Cost, Kitchen, ClearCost
    /// and ChangedReturn are computed from Products and the bonus, discount, compensation,
    /// certificate and online amounts.
    /// </summary>
    public class PrintOrderBlank
    {
        public string PrinterName { get; set; }

        public string OrderNo { get; set; }
        public string Barcode { get; set; }

        public string header { get; set; }
        public string footer { get; set; }

        public bool IsFenlefen { get; set; }
        public bool IsCashless { get; set; }
        public bool IsSelfDelivery { get; set; }

        public bool IsOnline { get; set; }
        public bool IsOnlineCheck { get; set; }

        /// <summary>
        /// Сум оплаты онлайн-чек
        /// </summary>
        public decimal? OnlineSum = null;

        /// <summary>
        /// Время завершения заказа
        /// </summary>
        public DateTime ComleteTime { get; set; }

        /// <summary>
        /// Время доставки
        /// </summary>
        public DateTime DeliveryTime { get; set; }

        public DateTime ApplyTime { get; set; }
        /// <summary>
        /// Время готовности заказа
        /// </summary>
        public DateTime PrepareTime { get; set; }

        public string ClientName { get; set; }
        /// <summary>
        /// Ссылка на расположение логотипа сети 
        /// </summary>
        public string BrandLogoUrl { get; set; }
        public string HotlinePhone { get; set; }
        public string Phone { get; set; }
        public string AdvPhones { get; set; }
        public string Address { get; set; }
        public string AddressNote { get; set; }

        public int Persons { get; set; }

        public string Note { get; set; }
        /// <summary>
        /// Информация внизу бланка под разделителем, типа склонения после покупок
        /// на большую буржуйскую компанию
        /// </summary>
        public string Notice { get; set; }

        /// <summary>
        /// Пункты заказа в одну линию с информацией о цене каждого пункта и состава
        /// </summary>
        public ProductInfo[] Products { get; set; }
        public PaymentIntentInfo[] PaymentIntents { get; set; }

        /// <summary>
        /// Пункты заказа для юридических лиц в одну линию
        /// </summary>
        public ProductInfo[] Boxes { get; set; }

        /// <summary>
        /// Вес упаковки (мелкие коробки которые влезают вбольшие)
        /// </summary>
        public float WeightPack { get; set; }

        /// <summary>
        /// Вес упаковки от японских блюд (могут быть суши с ролом плюс соевый соус)
        /// </summary>
        public float WeighJapan { get; set; }

        /// <summary>
        /// Вес пиццы, для предоставления клиенту информации о том
        /// какая на вес картонка может получиться что бы клиент определился с размером своей тары!
        /// </summary>
        public float WeighPizza { get; set; }

        /// <summary>
        /// Вес заказа (данные с весов)
        /// </summary>
        public float WeightChangePercent { get; set; }

        public string PaymentType { get; set; }
        public string PaymentTypeAdvancedLang { get; set; }


        public int PacketsCount { get; set; }
        public int PizzaCount { get; set; }
        public int DrinksCount { get; set; }
        public int HotSnackCount { get; set; }
        public int DessertsCount { get; set; }
        public int AddProductsCount { get; set; }
        public int CoffeeCount { get; set; }
        public int TeaCount { get; set; }
        public string Change { get; set; }
        public string Currency { get; set; }

        /// <summary>
        /// Предупреждение об ингридиентах
        /// </summary>
        public string FooterWarningIngredients { get; set; }
        public string FooterMultiLineText { get; set; }
        public string FooterOfficialSite { get; set; }

        /// <summary>
        /// Sums the per-item rounded costs, so it can differ slightly from rounding the grand total
        /// once. It is 0 when Products is null.
        /// </summary>
        public decimal Cost => Products != null ? Products.Sum(p => p.Cost) : 0;

        public string Kitchen
        {
            get
            {
                // No products gives an empty string, not null.
                if (Products == null)
                    return "";
                // Empty kitchen names are dropped and repeats removed, e.g. "Pizza", "", "Pizza",
                // "Sushi" gives "Pizza, Sushi".
                var res = Products.Select(p => p.Kitchen).Where(s => !String.IsNullOrEmpty(s)).Distinct();
                return String.Join(", ", res);
            }

        }

        /// <summary>
        /// "Ваша экономия" или "Применено бонусов":
        /// ("по карте") + скидка по акции + потрачено бонусов + компенсация + (номинал по сертификату)
        /// </summary>
        public decimal OrderBonusAmount { get; set; }

        /// <summary>
        /// Итог раздела по накопленным бонусам
        /// ("Ваша новая карта:" или "Ваша карта лояльности:"):
        /// предыдущий остаток + (начислено за текущий заказ)
        /// </summary>
        public decimal TotalBonusAmount { get; set; }

        /// <summary>
        /// Оплачено с привязанного бонусного счета в бонусах (основа для бонусов за заказ)
        /// </summary>
        public decimal PayedPerBonus { get; set; }

        /// <summary>
        /// Оплачено по акции со скидкой(номинал) deprecated
        /// </summary>
        public decimal DiscountAmount { get; set; }

        /// <summary>
        /// Компенсация со скидкой(номинал) deprecated
        /// </summary>
        public decimal CompensationAmount { get; set; }

        /// <summary>
        /// Дата, когда была начислена отсроченная компенсация, относящаяся к этому заказу
        /// !Важно!
        /// Дата, к которой привязана компенсация, указывается в шаблоне для печати, если:
        /// - отменяется заказ, начисливший компенсацию;
        /// - состав заказа изменяется так, что заказ теряет право на компенсацию;
        /// - оплата по заказу уменьшается так, что заказ теряет право на компенсацию;
        /// - отменяется визит клиента к врачу;
        /// - уменьшается сумма компенсации за визит (после пломбирования).
        /// </summary>
        public DateTime? CompensationForDate { get; set; }

        /// <summary>
        /// Оплачено по сертификату с учетом номинала
        /// </summary>
        public decimal CertificateNominal { get; set; }

        /// <summary>
        /// Организация
        /// </summary>
        public string LegalPerson { get; set; }
        public string DepartmentAddress { get; set; }
        public string ShopAddress { get; set; }
        /// <summary>
        /// Электронная почта
        /// </summary>
        public string ShopEmail { get; set; }
        /// <summary>
        /// Телефон сети
        /// </summary>
        public string ShopPhone { get; set; }


        /// <summary>
        /// Deductions larger than Cost clamp the fiscal base at 0, and OnlineSum (null counts as 0)
        /// is subtracted afterwards, so ClearCost and ChangedReturn can still be negative.
        /// ChangedReturn subtracts both the clamped base and OnlineSum from TenderedAmount.
        /// Example: Cost 1000, PayedPerBonus 100, OnlineSum 200 and TenderedAmount 1200 give
        /// ClearCost 700 and ChangedReturn 100.
        /// </summary>
        public decimal ChangedReturn => TenderedAmount - GetClearCost() - (OnlineSum ?? 0);
        /// <summary>
        /// Фиск сумма к оплате
        /// </summary>
        public decimal ClearCost => GetClearCost() - (OnlineSum ?? 0);
        /// <summary>
        /// Рассчет фискальной суммы
        /// </summary>
        /// <returns></returns>
        private decimal GetClearCost() => Math.Max(0, Cost - PayedPerBonus - DiscountAmount - CompensationAmount - CertificateNominal);
        /// <summary>
        /// Суммма предоставления(сдачи)
        /// </summary>
        public decimal TenderedAmount { get; set; }

        /// <summary>
        /// ФИО Кассира
        /// </summary>
        public string OperatorName { get; set; }

        public string OperatorID { get; set; }

        public bool IsSmall { get; set; }
        /// <summary>
        /// The template key depends only on IsSmall.
        /// </summary>
        public string TempalteName => IsSmall ? "xml-small" : "xml-new";

        public BlankWebkassaData WebkassaData { get; set; }

        /// <summary>
        /// Only this member has an explicit JSON name. The other properties, and the OnlineSum
        /// field, serialize under their member names.
        /// </summary>
        [JsonProperty("additionalPrint")]
        public AdditionalPrintInfo AdditionalPrint { get; set; }
    }


    /// <summary>
    /// Пункт заказа для заказа
    /// </summary>
    public class ProductInfo
    {
        /// <summary>
        /// Имя продукта 
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Альтернативный язык имени продукта
        /// </summary>
        public string NameSecondaryLang { get; set; }
        /// <summary>
        /// Сколько штук (DELETED) или кг,
        /// в шаблоне для просто во вкладке Productы ставится количество
        /// </summary>
        public decimal Count { get; set; }
        /// <summary>
        /// Цена за продукт
        /// </summary>
        public decimal Price { get; set; }

        /// <summary>
        /// Цена за данный пункт (кол-во) cost == count * price
        /// </summary>
        public decimal Cost
        {
            // Rounds to two places using the default banker's rounding, so 0.125 becomes 0.12. A
            // whole result is rounded again to zero places, which drops trailing decimal digits:
            // Price 2.5 × Count 4 gives 10 instead of 10.0, while 1.25 × 3 stays 3.75.
            get
            {
                var wCost = Math.Round(Price * Count, 2);
                return wCost % 1 == 0 ? Math.Round(Price * Count, 0) : Math.Round(Price * Count, 2);
            }
        }

        /// <summary>
        /// Название кухни из GAIA свойство Department
        /// </summary>
        public string Kitchen { get; set; }

        /// <summary>
        /// Вес позиции
        /// </summary>
        public float Weight { get; set; }
        public bool IsSet { get; set; }
        public ProductNutritionInfo Nutrition { get; set; }

        /// <summary>
        /// Информация о весе и КБЖУ
        /// </summary>
        public string WeightDescription
        {
            get
            {
                // Sets give null, not an empty string, and show no weight or nutrition.
                if (IsSet)
                {
                    return null;
                }
                string nutrition = Nutrition?.ToString();
                var info = new System.Collections.Generic.List<string>();
                // Zero or negative weight is left out. Formatting uses the current culture, so 0.5
                // may print with a comma.
                if (Weight > 0)
                {
                    info.Add(String.Format("Вес {0} г", Weight));
                }
                if (!String.IsNullOrEmpty(nutrition))
                {
                    info.Add("КБЖУ*: " + nutrition);
                }

                // Parts join with ". ", giving for example "Вес 250 г. КБЖУ*: " followed by the
                // nutrition text. With neither part the result is an empty string.
                return String.Join(". ", info);
            }
        }
    }

    /// <summary>
    /// Информация о ккал, белках, жирах и углеводах пищевой ценности продукта
    /// </summary>
    public class ProductNutritionInfo
    {
        public string Calories { get; set; }
        public string Proteins { get; set; }
        public string Fats { get; set; }
        public string Carbs { get; set; }

        public override string ToString()
        {
            // Returns null only when all four values are blank, so an empty nutrition line can be
            // skipped.
            if (String.IsNullOrWhiteSpace(Calories)
                && String.IsNullOrWhiteSpace(Proteins)
                && String.IsNullOrWhiteSpace(Fats)
                && String.IsNullOrWhiteSpace(Carbs)
            )
                return null;
            // A blank value still leaves its unit in place: only Calories 200 gives "200 ккал,  г,
            // г,  г".
            return Calories + " ккал, " + Proteins + " г, " + Fats + " г, " + Carbs + " г";
        }
    }

    public class BlankWebkassaCashbox
    {
        /// <summary>
        /// Заводской номер ККМ. (договор)
        /// </summary>
        public string UniqueNumber { get; set; }
        /// <summary>
        /// Регистрационный номер. ND (Регистрационный номер) фискального регистратора.
        /// </summary>
        public string RegistrationNumber { get; set; }
        /// <summary>
        /// Идентификационный номер ККТ
        /// </summary>
        public string IdentityNumber { get; set; }
        /// <summary>
        /// Адрес объекта
        /// </summary>
        public string Address { get; set; }
        public BlankWebkassaOfd Ofd { get; set; }
    }
    public class BlankWebkassaOfd
    {
        /// <summary>
        /// Наименование ОФД
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Адрес хоста ОФД
        /// </summary>
        public string Host { get; set; }
        /// <summary>
        /// Код для проверки чека
        /// </summary>
        public int Code { get; set; }
    }
    public class BlankWebkassaData
    {
        /// <summary>
        /// Фискальный признак
        /// </summary>
        public string CheckNumber { get; set; }
        /// <summary>
        /// Дата и время чека
        /// </summary>
        public string DateTime { get; set; }
        /// <summary>
        /// Признак превышения одного из лимитов длительности автономной работы.
        /// </summary>
        public bool OfflineMode { get; set; }
        /// <summary>
        /// Признак автономного режима кассы
        /// </summary>
        public bool CashboxOfflineMode { get; set; }
        /// <summary>
        /// данные о ККТ
        /// </summary>
        public BlankWebkassaCashbox Cashbox { get; set; }
        /// <summary>
        /// Номер чека в смене
        /// </summary>
        public int CheckOrderNumber { get; set; }
        /// <summary>
        /// Номер смены 
        /// </summary>
        public int ShiftNumber { get; set; }
        /// <summary>
        /// Имя кассира
        /// </summary>
        public string EmployeeName { get; set; }
        public string TicketUrl { get; set; }
        public string TicketPrintUrl { get; set; }
    }
}
