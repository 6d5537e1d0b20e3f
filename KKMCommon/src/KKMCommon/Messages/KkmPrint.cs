using KKMCommon.Manager;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace KKMCommon.Messages
{
    /// <summary>
    /// A print request. It is routed by AgetntId through RouteKey.
    /// </summary>
    public class KkmPrint : IHaveRouteKey
    {
        /// <summary>
        /// Флаг на включения закрытия смены после печати. 
        /// </summary>
        public bool CloseKkmSession { get; set; }
        public bool PrintXreport { get; set; }
        public string Rrn { get; set; } = "";
        public string UniqCode { get; set; }

        /// <summary>
        /// Cумма идущая по безналу
        /// </summary>
        public decimal CashlessAmount { get; set; }
        /// <summary>
        /// Сумма наличными (для расчета сдачи)
        /// </summary>
        public decimal TenderedAmount { get; set; }
        /// <summary>
        /// Скидка в монетах
        /// </summary>
        public decimal DiscountAmount { get; set; }
        /// <summary>
        /// Сумма предоплаты
        /// </summary>
        public decimal PrepaymentAmount { get; set; }
        /// <summary>
        /// Если == 0 - чек будет состоять только из наличных
        /// </summary>
        public bool IsCashless => CashlessAmount > 0;

        /// <summary>
        /// Печатает ли чек наличными
        /// </summary>
        public bool HasCash
        {
            // Up to a sum of 1, any cash remainder counts as cash; above 1, the remainder must
            // exceed 1. Example: total 100, cashless 99.50 gives 0.50, so there is no cash. Total
            // 0.80, cashless 0.50 gives 0.30, so there is cash.
            get
            {
                decimal sum = TotalAmount - DiscountAmount;
                if (sum > 0 && sum <= 1)
                {
                    if (sum - CashlessAmount > 0)
                        return true;
                }
                else if (sum - CashlessAmount > 1)
                    return true;
                return false;
            }
        }
        public string CourierName { get; set; }

        /// <summary>
        /// Пункты заказа, информация по цене нужна когда фискальный запрос не прошел. 
        /// Клиент получил еду и он должен знать что напечатать на обычном бланке
        /// В случае если не фискальный печатать в соответствии с этим полем без всяких расчетов,
        /// но при необходимости округлить можно.
        /// </summary>
        public OrderItem[] Items { get; set; }

        /// <summary>
        /// Оплата разными способими
        /// PaymentIntent -  <string , List<OrderItem>> , string это название оплаты  и рассчет по нему 
        /// может быть разный, для примера Кеш  карта сертификаты и т.п.
        /// В таком случае PaymentIntent - нельзя использовать Items
        /// </summary>
        public Dictionary<string, List<OrderItem>> PaymentIntent { get; set; }
        /// <summary>
        /// Фискальный чек  - напечатаный через фискальный принтер или онлайн
        /// </summary>
        public bool IsFiscal { get; set; }
        /// <summary>
        /// Не фискальный чек, 
        /// </summary>
        public bool IsFree => CashlessAmount <= 0 && TenderedAmount <= 0 && !IsFiscal;
        /// <summary>
        /// Id ресторана
        /// </summary>
        public string AgetntId { get; set; }
        //возврат в czekplus
        public bool IsReturn { get; set; }
        public string Inn { get; set; }
        public string PrinterNo { get; set; }
        public long? CheckNo { get; set; }

        /// <summary>
        /// Название кухни на которую делается заявка
        /// </summary>
        public string RouteKey => AgetntId ?? "";
        /// <summary>
        /// Флаг полная предоплата
        /// </summary>
        public bool IsFullPrepayment { get; set; }
        /// <summary>
        /// Общая сумма заказа
        /// </summary>
        public decimal TotalAmount
        {
            // The value set through the setter is returned only when Items is null or empty. A
            // non-fiscal check with a PaymentIntent sums every intent's lines. Otherwise Items is
            // summed. Each line is rounded before summing: 3 × 0.335 = 1.005 counts as 1.01. With
            // no items and nothing set, the total is 0.
            get
            {
                if (_TotalAmount.HasValue && (Items == null || Items.Length == 0))
                    return _TotalAmount.Value;
                if (!IsFiscal && PaymentIntent != null && PaymentIntent.Count > 0)
                {
                    var itemsList = PaymentIntent.SelectMany(x => x.Value).ToList();
                    if (itemsList == null) return 0;
                    return itemsList.Sum(o => (o.Count * o.Price).RoundMoney());
                }
                return (Items?.Sum(o => (o.Count * o.Price).RoundMoney())) ?? 0;
            }
            // Stored only as an override. It is ignored while Items has entries.
            set { _TotalAmount = value; }
        }
        private decimal? _TotalAmount;

        public long OrderId { get; set; }
        /// <summary>
        /// Номер заказа который отоброжается на бланке
        /// </summary>
        public string OrderNo { get; set; }
        /// <summary>
        /// Флаг хотим распечатать как зал
        /// </summary>
        public bool IsZal { get; set; }
        /// <summary>
        /// Емайл адрес клиента для фискального зала(НДС)
        /// </summary>
        public string Email { get; set; }
        /// <summary>
        /// Если есть придет тег 1008 + emal - для того чтобы дублировать чек на почту
        /// </summary>
        public bool? IsElectronicCheck { get; set; }
        /// <summary>
        /// Наименование юридического лица для 5-го тега УФД Наименование юридического лица или фамилия, имя, отчество ИП
        /// Пример Тестовое ООО
        /// </summary>
        public string LegalName { get; set; }
        /// <summary>
        /// Адрес магазина
        /// </summary>
        public string Address { get; set; }
        /// <summary>
        /// Линии с информацией о том как печатать параметры,
        /// линии должны быть по очереди, либо взять из предопределенного набора
        /// </summary>
        public KKmPrintStringLine[] Lines { get; set; }
        /// <summary>
        /// Печать текстом
        /// </summary>
        public bool IsTextMessage => Lines != null && Lines.Length > 0;

        /// <summary>
        /// Печать пречека для кафе/ресторанов
        /// </summary>
        public bool IsPrecheck { get; set; }

        /// <summary>
        /// Название бонусной программы.
        /// </summary>
        public string BonusProgram { get; set; }

        /// <summary>
        /// Количество бонусов.
        /// </summary>
        public int BonusPoints { get; set; }

        /// <summary>
        /// Сообщение выводимое после количества
        /// </summary>
        public string BonusMessage { get; set; }

        /// <summary>
        /// Стоит ли выводить краткое название бонусной информации
        /// </summary>
        public bool BonusInfoShort { get; set; }

        /// <summary>
        /// Данные оплаты онлайн чека.
        /// </summary>
        public CheckFiscalData FD { get; set; }

        /// <summary>
        /// Имя кухни, на которую отправляется задача.
        /// </summary>
        public string WinPrinterName { get; set; }

        /// <summary>
        /// Строка с платежным документом от платежного терминала для встраивания в чек.
        /// </summary>
        public string CashlessPaymentCheck { get; set; }

        /// <summary>
        /// Пробный чек, при печати выводить заголовок "Пробный чек"
        /// </summary>
        public string TestPrint { get; set; }

        public int? FridgeId { get; set; }
        /// <summary>
        /// Both aliases share storage with AgetntId and OrderNo. Setting either name changes the
        /// other, and JSON writes both.
        /// </summary>
        public string KkmId { get => AgetntId; set => AgetntId = value; }
        public string Code { get => OrderNo; set => OrderNo = value; }
        public string CashierName { get; set; }
        public int? MessageID { get; set; }
        public DateTime? CorrectionDate { get; set; }
        public KkmPrintQr QR { get; set; }
        public InfoCheckItem[] InfoCheck { get; set; }
        /// <summary>
        /// JSON uses the lower-case name "additionalPrint" for this property.
        /// </summary>
        [JsonProperty("additionalPrint")]
        public AdditionalPrintInfo AdditionalPrint { get; set; }
        public UtmData utm { get; set; }
        /// <summary>
        /// Время отправки чека (UTC)
        /// </summary>
        public DateTime? SentTime { get; set; }
        public bool IsOnline { get; set; }
        public string Phone { get; set; }
        public string StoreURL { get; set; }
        /// <summary>
        /// Часовой пояс места расчета: смещение от UTC в часах
        /// </summary>
        public int? TimeZone { get; set; }
        public string CorrectionDocNumber { get; set; }

        /// <summary>
        /// A JSON round trip copies only what Json.NET serializes. TotalAmount is written as its
        /// computed value and read back through the setter, so the copy holds an explicit total
        /// even if the source had none.
        /// </summary>
        public KkmPrint FullClone()
        {
            return JsonConvert.DeserializeObject<KkmPrint>(JsonConvert.SerializeObject(this));
        }


        /// <summary>
        /// Every field is listed by hand; a property not listed keeps its default in the copy. The
        /// private _TotalAmount is copied directly so that an unset total stays null instead of
        /// becoming the computed sum. Items and PaymentIntent lines are copied with
        /// OrderItem.Clone.
        /// </summary>
        public KkmPrint Clone()
        {
            return new KkmPrint
            {
                CloseKkmSession = CloseKkmSession,
                PrintXreport = PrintXreport,
                Rrn = Rrn,
                UniqCode = UniqCode,
                CashlessAmount = CashlessAmount,
                TenderedAmount = TenderedAmount,
                DiscountAmount = DiscountAmount,
                PrepaymentAmount = PrepaymentAmount,
                IsFullPrepayment = IsFullPrepayment,
                _TotalAmount = _TotalAmount,
                Items = Items?.Select(item => item.Clone()).ToArray(),
                CourierName = CourierName,
                PaymentIntent = PaymentIntent?.ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value.Select(item => item.Clone()).ToList()
                ),
                IsFiscal = IsFiscal,
                AgetntId = AgetntId,
                IsReturn = IsReturn,
                Inn = Inn,
                PrinterNo = PrinterNo,
                CheckNo = CheckNo,
                OrderId = OrderId,
                OrderNo = OrderNo,
                IsZal = IsZal,
                Email = Email,
                IsElectronicCheck = IsElectronicCheck,
                LegalName = LegalName,
                Address = Address,
                Lines = Lines?.Select(line => new KKmPrintStringLine
                {
                    Text = line.Text,
                    Align = line.Align,
                    Bold = line.Bold,
                    IsLarge = line.IsLarge
                }).ToArray(),
                IsPrecheck = IsPrecheck,
                BonusProgram = BonusProgram,
                BonusPoints = BonusPoints,
                BonusMessage = BonusMessage,
                BonusInfoShort = BonusInfoShort,
                FD = FD == null ? null : new CheckFiscalData
                {
                    RnKkm = FD.RnKkm,
                    FN = FD.FN,
                    FD = FD.FD,
                    FP = FD.FP,
                    ZN = FD.ZN,
                    CheckNo = FD.CheckNo,
                    SessionNo = FD.SessionNo,
                    Amount = FD.Amount,
                    DateTime = FD.DateTime
                },
                WinPrinterName = WinPrinterName,
                CashlessPaymentCheck = CashlessPaymentCheck,
                TestPrint = TestPrint,
                FridgeId = FridgeId,
                KkmId = KkmId,
                Code = Code,
                CashierName = CashierName,
                MessageID = MessageID,
                CorrectionDate = CorrectionDate,
                QR = QR == null ? null : new KkmPrintQr
                {
                    Text = QR.Text,
                    Data = QR.Data
                },
                InfoCheck = InfoCheck?.Select(info => new InfoCheckItem
                {
                    Title = info.Title,
                    Value = info.Value,
                    Header = info.Header
                }).ToArray(),
                AdditionalPrint = AdditionalPrint == null ? null : new AdditionalPrintInfo
                {
                    CustomFields = AdditionalPrint.CustomFields == null
                        ? null
                        : AdditionalPrint.CustomFields.ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
                },
                IsOnline = IsOnline,
                Phone = Phone,
                StoreURL = StoreURL,
                TimeZone = TimeZone,
                CorrectionDocNumber = CorrectionDocNumber
            };
        }
    }
}
