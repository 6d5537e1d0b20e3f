using System.Collections.Generic;

namespace KKMCommon.Messages
{
    public class OrderStatusChange
    {
        /// <summary>
        /// Флаг на включения закрытия смены после печати. 
        /// </summary>
        public bool CloseKkmSession { get; set; }
        public long OrderId { get; set; }
        public string Code { get; set; }
        public long DepartmentId { get; set; }
        
        /// <summary>
        /// Пункты заказа, информация по цене нужна когда фискальный запрос не прошел. 
        /// Клиент получил еду и он должен знать что напечатать на обычном бланке
        /// В случае если не фискальный печатать в соответствии с этим полем без всяких расчетов,
        /// но при необходимости округлить можно. ObsoleteMethod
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
        /// CashAmount is derived as TotalAmount minus CashlessAmount and is not clamped. Total 1500
        /// with cashless 500 gives cash 1000, and cashless above the total gives negative cash.
        /// IsCashless is true for any positive cashless part, split payments included.
        /// </summary>
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// Сумма наличными
        /// </summary>
        public decimal CashAmount => TotalAmount - CashlessAmount;
        /// <summary>
        /// Сумма идущая по безналу
        /// </summary>
        public decimal CashlessAmount { get; set; }
        /// <summary>
        /// Скидка в монетах
        /// </summary>
        public decimal DiscountAmount { get; set; }
        /// <summary>
        /// Списание бонусов в монетах
        /// </summary>
        public decimal BonusAmount { get; set; }
        /// <summary>
        /// Если == 0 - чек будет состоять только из наличных
        /// </summary>
        public bool IsCashless => CashlessAmount > 0;

        public string CourierName { get; set; }

        /// <summary>Предыдущий статус заказа</summary>
        public OrderStatus OldStatus { get; set; }
        /// <summary>Новый статус заказа</summary>
        public OrderStatus NewStatus { get; set; }

        /// <summary>
        /// Разрешить избыточную печать (при недопечатке). Редко допечатывать больше указанной
        /// </summary>
        public bool ForceFiscal { get; set; }
        /// <summary>
        /// Печать пречека для кафе/ресторанов
        /// </summary>
        public bool IsPrecheck { get; set; }

        /// <summary>
        /// Флаг хотим распечатать как зал
        /// </summary>
        public bool IsZal { get; set; }
        /// <summary>
        /// Емайл адрес клиента для фискального зала(НДС)
        /// </summary>
        public string Email { get; set; }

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
        /// Строка с платежным документом от платежного терминала для встраивания в чек.
        /// </summary>
        public string CashlessPaymentCheck { get; set; }
        /// <summary>
        /// FridgeId is nullable, so an order may carry no fridge at all.
        /// </summary>
        public int? FridgeId { get; set; }
        public string CashierName { get; set; }
    }
}
