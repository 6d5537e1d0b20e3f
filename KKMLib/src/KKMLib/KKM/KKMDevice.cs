/*
 * KKMDevice turns print tasks into ordered calls on a fiscal-register driver that is picked from
 * global settings. A fiscal sale runs PrintFiscalOrder, then CheckCountMarkingCode (which may
 * print zero-price sub-checks first), OpenCheck, item registration, extra tags and CloseCheck.
 * FiscalOrderPrinted then collects the fiscal data and raises CheckPrintComplete. Non-fiscal
 * output, such as prechecks, text messages and write-off slips, goes through TextPrinter, which
 * shares the same driver. The driver, the KkmInfo read once at construction and the jm flag are
 * shared by every operation, and each fiscal operation cancels any check still open before it
 * starts its own.
 */
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System;
using KKMCommon;
using KKMCommon.Messages;
using Newtonsoft.Json;
using System.Net.Http;
using KKMCommon.Models;
using NLog;
using KKMLib.Logic;
using System.Configuration;
using KKMLib.Helper;

namespace KKMLib.KKM
{
    public class KKMDevice : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Raised by FiscalOrderPrinted after each fiscal sale or return, carrying the task and the
        /// fiscal data the driver collected.
        /// </summary>
        public event EventHandler<PrintArgs> CheckPrintComplete;
        public const int CONNECTION_USB = 0;
        public const int CONNECTION_ETHERNET = 1;

        private readonly Random _Rnd = new Random();

        /// <summary>
        /// Set once from the LoggerRabbitPartnerName setting being exactly "jm". When true,
        /// PrintFiscalOrder prints a large order number at the top and PrintFullOrderNo prints
        /// nothing.
        /// </summary>
        private readonly bool _IsJm;

        /// <summary>
        /// Captured once in the constructor and never refreshed. It is passed to the driver when
        /// opening checks, writing marking codes and registering items.
        /// </summary>
        private readonly KkmInfo KkmInfo;
        private readonly IKKMDriver _Driver;
        /// <summary>
        /// OldRegisterCheckItems gives no share of the order discount to items with these payment
        /// objects. It also treats them as unable to absorb the discount when deciding whether an
        /// item is the last one that can.
        /// </summary>
        internal static readonly EnPaymentObject[] ExcludedFromDiscountPaymentObjects = new[] {
                    EnPaymentObject.ExcisableProduct,
                    EnPaymentObject.Product,
                    EnPaymentObject.LotteryTicket,
                    EnPaymentObject.GamblingBet,
                    EnPaymentObject.GamblingBet,
                    EnPaymentObject.WinningGame,
                    EnPaymentObject.PropertyLaw
        };

        /// <summary>
        /// The order matters: the driver must connect before TextPrinter and DeviceInfo can use it.
        /// A failed connection throws, so no instance exists without a connected register. The
        /// final cancel discards any check left open by an earlier session.
        /// </summary>
        public KKMDevice()
        {
            _IsJm = (ConfigurationManager.AppSettings["LoggerRabbitPartnerName"] ?? "") == "jm";

            _Driver = CreateKKMDriver();

            FindPort();
            TextPrinter = new KKMTextPrinter(_Driver, CancelCurrentCheck);
            KkmInfo = DeviceInfo();
            CancelCurrentCheck();
        }

        /// <summary>
        /// The integer setting is cast to KKMDriverType; any value outside the three handled types
        /// throws, which makes construction fail.
        /// </summary>
        private static IKKMDriver CreateKKMDriver()
        {
            switch ((KKMDriverType)AppSettings.GlobalParameters.KkmDriver)
            {
                case KKMDriverType.Atol:
                    return new AtolKKMDriver();
                case KKMDriverType.ShtrihM:
                    return new ShtrihmKKMDriver();
                case KKMDriverType.Termoprinter:
                    return new TermoprinterKKMDriver();
                default:
                    throw new Exception("Invalid driver type");
            }
        }

        private void FindPort()
        {
            // Construction stops here with an exception when the driver cannot connect.
            if (!_Driver.TryConnect())
                throw new Exception("Фискальный регистратор не подключен");
        }

        public bool IsConnected()
        {
            return _Driver.IsConnected();
        }

        /// <summary>
        /// Принудительный сброс текущего чека
        /// </summary>
        public void CancelCurrentCheck()
        {
            // The cancel is only sent when a check is open, so this can run before every operation
            // even when nothing is pending.
            if (_Driver.IsCheckOpen())
                _Driver.CancelCheck();
        }

        public void Dispose()
        {
            _Driver.Close();
        }

        public void PrintTermoprinterOrderProcess(KkmPrint task)
        {
            // Only opens the drawer, and only when drawer control is enabled and the task includes
            // cash; nothing is printed.
            if (CashDrawerControl && task.HasCash)
            {
                CaseOpenDrawer();
            }
        }

        /// <summary>
        /// Changes the task before fiscal printing. Items sent more than 24 hours ago lose their
        /// marking codes and Uuid, and this mutates the task's own items. If more than 128 marked
        /// items remain, each chunk of up to 128 is printed as a separate zero-price check, and a
        /// clone with blanked codes is returned for the main check. Example: 300 marked items give
        /// sub-checks of 128, 128 and 44 items.
        /// </summary>
        public KkmPrint CheckCountMarkingCode(KkmPrint task)
        {
            if (task.Items != null && task.Items.Count() > 0)
            {
                if (task.SentTime != null)
                {
                    if (task.SentTime.Value.AddHours(24) < DateTime.UtcNow)
                    {
                        LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ устройство - чек пришел спустя 24 часа и более, удаляем КМ из чека", "");
                        foreach (var pd in task.Items)
                        {
                            pd.MarkingCode = null;
                            pd.Uuid = null;
                        }

                        LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ устройство - товары в чеке: {JsonConvert.SerializeObject(task.Items)}", "");
                    }
                }
                // Counts only non-empty marking codes, after any removal above, so a stale task
                // never reaches the split.
                var count = task.Items.Select(x => x.MarkingCode).Where(x => !string.IsNullOrEmpty(x)).Count();
                if (count > 128)
                {
                    LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ устройство - разбиение чека из-за большого количества кодов маркировки: {count}", "");
                    LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ устройство - вызов функции очистки данных кодов маркировки", "");

                    // Marking-code tables in the fiscal storage are cleared before any sub-check
                    // registers new codes.
                    _Driver.ClearMarkingCodesForTablesFN();

                    // This clone keeps prices and amounts but has every code blanked. It becomes
                    // the main check, so no code is registered twice.
                    var task2 = task.FullClone();

                    foreach(var pd in task2.Items)
                    {
                        pd.MarkingCode = "";
                    }

                    // This clone has its amounts zeroed and, below, its marked items stripped of
                    // price, VAT and excise. The sub-checks therefore carry codes but no money.
                    var task3 = task.FullClone();

                    task3.DiscountAmount = 0;
                    task3.TotalAmount = 0;
                    task3.CashlessAmount = 0;
                    task3.TenderedAmount = 0;

                    var items = new List<KkmPrint>();

                    var currItems = new List<OrderItem>();

                    foreach (var pd in task3.Items)
                    {
                        if (!string.IsNullOrEmpty(pd.MarkingCode))
                        {
                            pd.IsExcisable = false;
                            pd.Nds = null;
                            pd.Price = 0;

                            currItems.Add(pd);

                            // Flushes a full chunk at 128 items. Unmarked items are never copied
                            // into sub-checks.
                            if (currItems.Count >= 128)
                            {
                                items.Add(new KkmPrint()
                                {
                                    Items = currItems.ToArray()
                                });
                                currItems = new List<OrderItem>();
                            }
                        }
                    }

                    // Adds the last partial chunk, if any.
                    if (currItems.Count() > 0)
                    {
                        items.Add(new KkmPrint()
                        {
                            Items = currItems.ToArray()
                        });
                        currItems = new List<OrderItem>();
                    }

                    var num = 1;

                    foreach (var item in items)
                    {
                        // A serialization failure here only loses the log line; the sub-check is
                        // still printed.
                        try
                        {
                            var json = JsonConvert.SerializeObject(item, Newtonsoft.Json.Formatting.Indented);

                            LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ устройство - пробитие субчека чека #{num}. Данные: {json}", "");
                        }
                        catch (Exception)
                        {
                        }

                        // Sub-checks are always paper checks. They are built with only Items set,
                        // so every other field keeps its default value.
                        OpenCheck(CheckType.Income, item, false);
                        decimal currTotalAmount;
                        RegisterCheckItems(item, "Registration", out currTotalAmount);
                        CloseCheck(item, currTotalAmount);

                        num++;
                    }

                    // The original task is returned unchanged when 128 or fewer marked items
                    // remain.
                    return task2;
                }
            }

            return task;
        }

        /// <summary>
        /// Пробивает чек на ккм.
        /// </summary>
        public CheckFiscalData PrintFiscalOrder(KkmPrint task)
        {
            // An explicit IsElectronicCheck wins; otherwise a non-empty email makes the check
            // electronic. IsZal then forces a paper check.
            var IsElectronicCheck = task.IsElectronicCheck == null ? !string.IsNullOrEmpty(task.Email) : task.IsElectronicCheck.Value;

            if (task.IsZal)
                IsElectronicCheck = false;

            LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ устройство - электронный чек: {IsElectronicCheck}", "");

            // Must run before OpenCheck, because the sub-checks open and close checks of their
            // own.
            task = CheckCountMarkingCode(task);

            OpenCheck(CheckType.Income, task, IsElectronicCheck);

            // Printed right after opening, so the large number appears above the items.
            if (task.IsZal || _IsJm)
            {
                PrintLargeOrderNo(task);
            }

            decimal totalAmount;
            RegisterCheckItems(task, "Registration", out totalAmount);

            // Tags are set after all items are registered and before totals and closing.
            SetAdditionalTags(task);

            CloseCheck(task, totalAmount);

            LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ устройство - закрытие чека: { task.OrderId}", "");

            return FiscalOrderPrinted(task);
        }

        private CheckFiscalData FiscalOrderPrinted(KkmPrint task)
        {
            var fd = _Driver.CollectFiscalData();
            // The amount comes from the task, not from the driver's sum. Example: TotalAmount 1000
            // and DiscountAmount 150 give 850.
            fd.Amount = task.TotalAmount - task.DiscountAmount;

            if (CheckPrintComplete != null)
            {
                var args = new PrintArgs() { Order = task, FD = fd };
                CheckPrintComplete(this, args);
            }

            return fd;
        }

        /// <summary>
        /// Unlike a sale, a return keeps an electronic check even for IsZal and skips the
        /// marking-code split and additional tags. It always uses the proportional-discount
        /// registration, never FiscalItemsCalculator.
        /// </summary>
        public CheckFiscalData ReturnOrder(KkmPrint task)
        {
            var IsElectronicCheck = task.IsElectronicCheck == null ? !string.IsNullOrEmpty(task.Email) : task.IsElectronicCheck.Value;

            LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ устройство - электронный чек (возврат): {IsElectronicCheck}", "");

            OpenCheck(CheckType.Return, task, IsElectronicCheck);

            decimal totalAmount;
            OldRegisterCheckItems(task, "Return", out totalAmount);

            CloseCheck(task, totalAmount);

            LoggerModel.Create(NLog.LogLevel.Debug, $"ККМ устройство - закрытие чека (возврат): {task.OrderId}", "");

            return FiscalOrderPrinted(task);
        }

        private void CloseCheck(KkmPrint task, decimal totalAmount)
        {
            // The driver may adjust the total. The adjusted value drives both rounding and the
            // payment split.
            totalAmount = _Driver.ValidateCheckSum(totalAmount);
            _Driver.SetRoundSum(totalAmount);

            // Payment totals come first; courier, order number, bonus, bank slip, QR and RRN text
            // are printed before the check is closed.
            PrintOrderTotals(task, totalAmount);

            PrintCourier(task);
            PrintFullOrderNo(task);

            PrintBonusInfo(task);

            // Печать банковских чеков при оплате по карте
            if (string.IsNullOrEmpty(task.CashlessPaymentCheck) == false)
                TextPrinter.PrintTextMultiline(task.CashlessPaymentCheck.Trim(), KKmPrintStringAlign.Left);
            // Печать собственного QR-кода, если есть
            PrintCustomQrCode(task);
            // The RRN block is framed by empty large-text lines above and below.
            if (!string.IsNullOrEmpty(task.Rrn))
            {
                TextPrinter.PrintLargeText("");
                TextPrinter.PrintTextMultiline("\n" + "RRN: " + task.Rrn + "\n", KKmPrintStringAlign.Center);
                TextPrinter.PrintLargeText("");
            }

            _Driver.CloseCheck(task.IsOnline);

            // The drawer opens only after the check has been closed successfully.
            if (CashDrawerControl && task.HasCash)
            {
                CaseOpenDrawer();
            }            
        }

        /// <summary>
        /// Writes a single byte to the serial port named by the drawer setting. Errors are logged
        /// and swallowed, and the port is closed in finally whether or not the write succeeded.
        /// </summary>
        private void OpenDrawerCOMSignal()
        {
            var port = CashDrawerPort();
            LoggerModel.Create(LogLevel.Debug, "ККМ устройство - запуск процесса открытия денежного ящика, имя порта: " + port, "");

            var com = new System.IO.Ports.SerialPort(port);

            try
            {
                com.Open();
                com.Write(new byte[1] { 0xFF }, 0, 1);
            }
            catch (Exception ex)
            {
                LoggerModel.Create(LogLevel.Error, "ККМ устройство - возникла проблема при отправке сигнала на открытие денежного ящика, имя порта: " + port + ", ошибка: " + ex.Message, "");
            }
            finally
            {
                if (com.IsOpen)
                    com.Close();
            }
        }

        void PrintCustomQrCode(KkmPrint task)
        {
            // Returns when QR is null or both Data and Text are empty; otherwise prints the
            // caption and then the code.
            if (string.IsNullOrEmpty(task.QR?.Data) && string.IsNullOrEmpty(task.QR?.Text)) return;

            TextPrinter.PrintLargeText("");
            TextPrinter.PrintTextMultiline("\n" + task.QR.Text + "\n", KKmPrintStringAlign.Center);
            TextPrinter.PrintLargeText("");

            PrintQrCode(task.QR.Data);

            TextPrinter.PrintLargeText("");
        }

        public void PrintQrCode(string qr)
        {
            _Driver.PrintQrCode(qr);     
        }

        /// <summary>
        /// Floors the total to whole units, then fills cashless first, prepayment second and cash
        /// with the rest. Example: 1234.56 becomes 1234; cashless 1000 and prepayment 200 leave
        /// cash 34. Each part is capped by what remains, so cash is never negative.
        /// </summary>
        private void PrintOrderTotals(KkmPrint task, decimal totalAmount)
        {
            totalAmount = Math.Floor(totalAmount);

            decimal cash = 0;
            decimal cashless = 0;
            decimal prepayment = 0;

            if (task.CashlessAmount > 0)
            {
                cashless = Math.Min(task.CashlessAmount, totalAmount);
                totalAmount -= cashless;
            }

            if (task.PrepaymentAmount > 0)
            {
                prepayment = Math.Min(task.PrepaymentAmount, totalAmount);
                totalAmount -= prepayment;
            }

            if (totalAmount > 0)
            {
                cash = totalAmount;
            }

            _Driver.WriteCheckTotals(cash, cashless, prepayment);
        }

        public void LoadClicheImage(string clicheFullPath)
        {
            _Driver.LoadClicheImage(clicheFullPath);
        }

        public void cashOutcome(decimal paymentAmount)
        {
            _Driver.cashOutcome(paymentAmount);
        }

        public void cashIncome(decimal paymentAmount)
        {
            _Driver.cashIncome(paymentAmount);
        }

        private void SetAdditionalTags(KkmPrint task)
        {
            _Driver.AdditionalTags(task);
        }

        /// <summary>
        /// The list prepared by FiscalItemsCalculator is used when it is non-empty; an empty list
        /// falls back to OldRegisterCheckItems, which is the only place cmd is used. The total is
        /// the sum of rounded price times count over registered items. A marked item gets
        /// permissive-mode bytes and has its code written before registration.
        /// </summary>
        private void RegisterCheckItems(KkmPrint task, string cmd, out decimal totalAmount)
        {
            totalAmount = 0;
            var fiscalItems = FiscalItemsCalculator.PrepareItems(task);
            if(fiscalItems.Count == 0)
            {
                OldRegisterCheckItems(task, cmd, out totalAmount);
                return;
            }
            foreach (var item in fiscalItems)
            {
                if (item.Count == 0)
                    continue;

                totalAmount += Helpers.RoundMoney(item.Price * item.Count);
                byte[]  pmCmd = null;
                if (!string.IsNullOrEmpty(item.MarkingCode))
                {
                    pmCmd = _Driver.PermissiveMode(item);
                    _Driver.WriteMarkingCode(item, KkmInfo);
                }

                try
                {
                    _Driver.RegiesterCheckItem(KkmInfo, item, item.Price, item.Count, task.IsFullPrepayment, pmCmd);
                }
                catch
                {
                    // A registration failure is ignored only for an item with no price and no
                    // marking code; any other failure propagates and leaves the check open.
                    if (item.Price > 0 || !string.IsNullOrEmpty(item.MarkingCode))
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Spreads the order discount over eligible items by lowering their prices, aiming for a
        /// registered sum of floor(TotalAmount) minus the floored discount. The returned total is
        /// the sum of rounded line amounts. Names of task items may be rewritten with " x count".
        /// </summary>
        private void OldRegisterCheckItems(KkmPrint task, string cmd, out decimal totalAmount)
        {
            // The discount is capped at the order total and floored to whole units before it is
            // spread.
            var discount = task.DiscountAmount;
            if (discount > task.TotalAmount)
                discount = task.TotalAmount;

            discount = Math.Floor(discount);

            // Fraction of the total being discounted, rounded up at five decimals. Example: a
            // discount of 150 on a total of 1000 gives 0.15; a total of zero gives 0.
            var discountPercent = task.TotalAmount > 0
                ? Math.Ceiling(100000 * discount / task.TotalAmount) / 100000
                : 0;

            var totalAmountWithDiscount = Math.Floor(task.TotalAmount) - discount;

            totalAmount = 0;

            for (var i = 0; i < task.Items.Length; i++)
            {
                var item = task.Items[i];
                var price = item.Price;
                var count = item.Count;

                if (count == 0)
                    continue;

                if (discount > 0 && !ExcludedFromDiscountPaymentObjects.Contains(item.PaymentObject))
                {
                    // An item counts as last when every later item is free or excluded, since none
                    // of those can take the remaining discount.
                    var lastItemInCheck = i == task.Items.Length - 1 || task.Items.Skip(i + 1).All(x => x.Price == 0 || ExcludedFromDiscountPaymentObjects.Contains(x.PaymentObject));
                    // The whole remaining discount goes on this item when it is last, or when the
                    // remainder is smaller than its proportional share.
                    var currDiscount = lastItemInCheck
                        ? true
                        : discount < (price * count - Helpers.RoundMoney(price * (1 - discountPercent) * count));
                    // Per-unit reduction: the remaining discount divided by count, or the unit
                    // price times the percentage.
                    decimal newPrice = currDiscount ? discount / count : price * discountPercent;
                    // Floors the reduction to two decimals so the registered price stays whole
                    // kopecks.
                    decimal newPriceRound = Math.Floor(newPrice * 100) / 100m;

                    /* Печатаем 1 позицию на полную сумму заказа чтобы не терялась точность */
                    if (currDiscount && newPriceRound != newPrice)
                    {
                        price = Helpers.RoundMoney(count * item.Price - discount);
                        item.Name = $"{item.Name} x {count}";
                        count = 1;
                        discount = 0;
                    }
                    else
                    {
                        // Example: price 200, count 2, percentage 0.15 gives a reduction of 30 and
                        // a price of 170. The remaining discount drops by 400 − 340 = 60.
                        price -= newPriceRound;
                        discount = discount - item.Price * item.Count + Helpers.RoundMoney(price * count);
                    }
                }

                // If this line would push the sum past the target, it is registered as a single
                // unit priced at the remaining difference.
                if (totalAmount + Helpers.RoundMoney(price * count) > totalAmountWithDiscount)
                {
                    if (item.Count != 1)
                        item.Name = $"{item.Name} x {item.Count}";

                    price = totalAmountWithDiscount - totalAmount;
                    count = 1;
                    discount = 0;
                }

                // The same cap applied with Math.Round to two decimals for the line sum.
                if (totalAmount + Math.Round(price * count, 2) > totalAmountWithDiscount)
                {
                    if (item.Count != 1)
                        item.Name = $"{item.Name} x {item.Count}";

                    price = totalAmountWithDiscount - totalAmount;
                    count = 1;
                    discount = 0;
                }

                totalAmount = totalAmount + Helpers.RoundMoney(price * count);

                byte[]  pmCmd = null;
                if (!string.IsNullOrEmpty(item.MarkingCode))
                {
                    pmCmd = _Driver.PermissiveMode(item);
                    _Driver.WriteMarkingCode(item, KkmInfo);
                }

                try
                {
                    // Registers the adjusted price and count, not the item's own values.
                    _Driver.RegiesterCheckItem(KkmInfo, item, price, count, task.IsFullPrepayment, pmCmd);
                }
                catch
                {
                    if (price > 0 || !string.IsNullOrEmpty(item.MarkingCode))
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Clears any open check first, then sets the cashier before the driver opens the new
        /// check.
        /// </summary>
        private void OpenCheck(CheckType checkType, KkmPrint kkmPrint, bool IsElectronicCheck)
        {
            CancelCurrentCheck();

            _Driver.SetCachierName(kkmPrint.CashierName);        
            _Driver.OpenCheck(checkType, kkmPrint, IsElectronicCheck, KkmInfo);
        }

        /// <summary>
        /// Renders a non-fiscal copy through TextPrinter with one header: return, precheck or sale.
        /// Non-fiscal tasks with payment intents list items grouped under each intent key.
        /// Prechecks omit the payment blocks and may print the custom QR code.
        /// </summary>
        public void PrintOrderAsText(KkmPrint task)
        {
            var isPrecheck = task.IsPrecheck;

            TextPrinter.OpenCheck(task);

            if (task.IsZal || isPrecheck)
            {
                PrintLargeOrderNo(task);
            }

            if (task.IsReturn)
            {
                PrintReturnHeader();
            }
            else if (isPrecheck)
            {
                TextPrinter.PrintString("ПРЕЧЕК", align: KKmPrintStringAlign.Center);
            }
            else
            {
                TextPrinter.PrintString("КАССОВЫЙ ЧЕК", align: KKmPrintStringAlign.Center);
                TextPrinter.PrintString("ПРИХОД");
            }

            if (!task.IsFiscal && task.PaymentIntent != null)
            {
                foreach (KeyValuePair<string, List<OrderItem>> payment in task.PaymentIntent)
                {
                    TextPrinter.PrintString(payment.Key);
                    foreach (OrderItem item in payment.Value)
                        PrintOrderItemAsText(item.Name, item.Count, item.Price);
                    PrintTextMessageLine(new KKmPrintStringLine { Text = " " });
                }
            }
            else
            {
                foreach (OrderItem item in task.Items)
                    PrintOrderItemAsText(item.Name, item.Count, item.Price);
            }

            if (task.DiscountAmount > 0)
            {
                PrintDiscount(task);
            }

            PrintTotalAmount(task);

            PrintBonusInfo(task);

            if (!isPrecheck)
            {
                PrintPaymentInfo(task, "ОПЛАТА");

                PrintCourier(task);
                PrintFullOrderNo(task);
                PrintPaymentInfo(task, "ВСЕГО ОПЛАЧЕНО");
            }
            else if(task.QR != null)
            {
                PrintCustomQrCode(task);
            }

            TextPrinter.CloseCheck(task);
        }

        /// <summary>
        /// Возвращает последний документ
        /// </summary>
        public string GetLastDocument()
        {
            return _Driver.GetLastDocument();
        }

        /// <summary>
        /// Short mode prints only a positive balance in normal size. Full mode prints status and
        /// balance in large text, then each line of the bonus message centered between blank lines.
        /// </summary>
        private void PrintBonusInfo(KkmPrint task)
        {
            if (task.BonusInfoShort)
            {
                if (task.BonusPoints > 0)
                    TextPrinter.PrintString(@"Баланс: " + task.BonusPoints.ToString() + @" бонусов", isLarge: false);
            }
            else
            {
                if (!string.IsNullOrEmpty(task.BonusProgram))
                {
                    TextPrinter.PrintLargeText(@"Статус: " + task.BonusProgram);
                }
                if (task.BonusPoints > 0)
                    TextPrinter.PrintLargeText(@"Баланс: " + task.BonusPoints.ToString() + @" бонусов");
                if (!string.IsNullOrEmpty(task.BonusMessage))
                {
                    TextPrinter.PrintString(" ");
                    foreach (var msg in task.BonusMessage.Split('\n'))
                        TextPrinter.PrintString(msg, align: KKmPrintStringAlign.Center);
                    TextPrinter.PrintString(" ");
                }
            }
        }

        private void PrintLargeOrderNo(KkmPrint task)
        {
            var text = "Заказ " + task.OrderNo;
            TextPrinter.PrintLargeText(text, KKmPrintStringAlign.Center);
        }

        private void PrintPaymentInfo(KkmPrint task, string header)
        {
            TextPrinter.PrintString(header);
            TextPrinter.PrintLeftAndRigth(" ЭЛЕКТРОННЫМИ", FormatMoney(task.CashlessAmount));
            // Сумма наличными = общая сумма - только электронные платежи (другие типы не учитываются) - скидки
            var amount = task.TotalAmount - task.DiscountAmount - task.CashlessAmount;
            TextPrinter.PrintLeftAndRigth(" НАЛИЧНЫМИ", FormatMoney(amount));
        }

        private void PrintReturnHeader()
        {
            TextPrinter.PrintString("ВОЗВРАТ");
            TextPrinter.PrintString(" ");
        }

        /// <summary>
        /// Prefers the session number already stored in the task's fiscal data and only asks the
        /// driver when that is absent.
        /// </summary>
        private int? GetSessionNumber(KkmPrint task)
        {
            if (task.FD != null)
                return task.FD.SessionNo;

            return _Driver.GetSessionNumber();
        }

        private void PrintFullOrderNo(KkmPrint task)
        {
            if (string.IsNullOrEmpty(task.OrderNo))
                return;

            // In jm mode this line is omitted; PrintFiscalOrder prints the number in large text
            // instead.
            if (_IsJm)
                return;

            TextPrinter.PrintString("ЗАКАЗ № " + task.OrderNo);
        }

        private void PrintFullDocNo(KkmPrint task)
        {
            if (!task.CheckNo.HasValue)
                return;

            // The all-# format prints the number without padding, and a zero prints as an empty
            // string.
            TextPrinter.PrintString($"ДОК. {task.CheckNo.Value:########}");
        }

        private void PrintCourier(KkmPrint task)
        {
            if (!string.IsNullOrWhiteSpace(task.CourierName))
            {
                TextPrinter.PrintString("Курьер: " + task.CourierName, align: KKmPrintStringAlign.Center);
            }
        }

        /// <summary>
        /// Prints a pseudo-random key and the local time. With a check number, the key is the check
        /// number minus a random 5–19, taken modulo 10000; otherwise it is random below 9999.
        /// Example: CheckNo 12345 and random 7 give 2338, printed as "#2338".
        /// </summary>
        private void PrintDateTime(KkmPrint task)
        {
            int rndkey;

            if (task.CheckNo.HasValue)
                rndkey = (int)((task.CheckNo.Value - _Rnd.Next(5, 20)) % 10000);
            else
                rndkey = _Rnd.Next(9999);

            var key = string.Format("#{0:####}", rndkey);
            var info = string.Format("K01 {0:dd-MM-yy HH:mm}", DateTime.Now);

            TextPrinter.PrintLeftAndRigth(key, info);
        }

        private void PrintTotalAmount(KkmPrint task)
        {
            // Clamped at zero, so a discount larger than the total prints 0.
            var amount = FormatMoney(Math.Max(task.TotalAmount - task.DiscountAmount, 0));

            TextPrinter.PrintLargeTextLeftAndRight("ИТОГ", amount);
        }

        private void PrintOrderItemAsText(string name, decimal count, decimal price)
        {
            TextPrinter.PrintString(name);
            TextPrinter.PrintLeftAndRigth("01", GetOrderItemPriceDescription(count, price));
        }

        /// <summary>
        /// A count of 1 prints only "price =price". The ".00" format drops a leading zero, so 0.5
        /// prints as ".50".
        /// </summary>
        private string GetOrderItemPriceDescription(decimal count, decimal price)
        {
            if (count == 1)
                return $"{price.ToString(".00", CultureInfo.InvariantCulture)} ={price.ToString(".00", CultureInfo.InvariantCulture)}";

            return $"{count.ToString(".00", CultureInfo.InvariantCulture)} X {price.ToString(".00", CultureInfo.InvariantCulture)} ={(count*price).ToString(".00", CultureInfo.InvariantCulture)}";
        }

        private static string FormatMoney(decimal amount)
        {
            // Invariant culture keeps the decimal point a dot regardless of machine locale.
            return $"={amount.ToString(".00", CultureInfo.InvariantCulture)}";
        }

        private void PrintDiscount(KkmPrint task)
        {
            TextPrinter.PrintLeftAndRigth("ВСЕГО", FormatMoney(task.TotalAmount));
            TextPrinter.PrintLeftAndRigth("СКИДКА", FormatMoney(task.DiscountAmount));
        }

        /// <summary>
        /// closeSession true prints a Z-report, which may be electronic; false prints an X-report.
        /// The drawer opens only after an X-report. The method always returns true, and driver
        /// failures surface as exceptions.
        /// </summary>
        public bool PrintReport(bool closeSession, string cashierName)
        {
            if (closeSession)
            {
                LoggerModel.Create(LogLevel.Debug, "ККМ устройство - печать Z-report", "");
            }
            else
            {
                LoggerModel.Create(LogLevel.Debug, "ККМ устройство - печать X-report", "");
            }
            CancelCurrentCheck();
            _Driver.SetCachierName(cashierName);
            _Driver.PrintReport(closeSession, IsElectrincZReport);

            if (CashDrawerControl && !closeSession)
            {
                CaseOpenDrawer();
            }

            return true;
        }

        public void RepeatCheckByNumber(int fd)
        {
            // A failed repeat is reported through the notification queue, not as an exception.
            if(!_Driver.RepeatCheckByNumber(fd))
                AppSettings.QueueNotifyHandler("Ошибка печати чека.");
        }

        private bool IsElectrincZReport
        {
            // A Z-report is electronic only when AgentId equals "fridge".
            get { return AppSettings.GlobalParameters.AgentId == "fridge"; }
        }

        /// <summary>
        /// Lines go through TextPrinter first; the driver then opens a non-fiscal document, cuts it
        /// and closes it.
        /// </summary>
        public void PrintTextMessage(KkmPrint message)
        {
            foreach (var line in message.Lines)
            {
                PrintTextMessageLine(line);
            }
            _Driver.OpenNonFiscal();
            _Driver.CutCheck();
            _Driver.CloseNonFiscal();
        }

        private void PrintTextMessageLine(KKmPrintStringLine line)
        {
            TextPrinter.PrintString(line.Text, line.Align, line.Bold, line.IsLarge);
        }

        /// <summary>
        /// Prints a write-off slip: products with counts, a separator, time, order, an optional
        /// table and the user, then two blank lines and a cut.
        /// </summary>
        public void PrintDeleteProducts(KKMCommon.Messages.ServiceCheckPrintTask message)
        {
            TextPrinter.PrintLargeText("СПИСАНИЕ БЛЮД");
            TextPrinter.PrintString(" ");

            foreach (var item in message.Products)
                TextPrinter.PrintLeftAndRigth(item.Name, $"x {item.Count}");

            TextPrinter.FillChar('-');
            TextPrinter.PrintLeftAndRigth("Время", message.Time);
            TextPrinter.PrintLeftAndRigth("Заказ", message.OrderCode);
            if (!string.IsNullOrEmpty(message.Table))
                TextPrinter.PrintLeftAndRigth("Стол", message.Table);
            TextPrinter.PrintLeftAndRigth("Пользователь", message.User);

            TextPrinter.PrintString(" ");
            TextPrinter.PrintString(" ");

            _Driver.CutCheck();
        }

        public void OpenDrawer()
        {
            CaseOpenDrawer();
        }

        /// <summary>
        /// Chooses one of three routes from the same setting. The literal "По умолчанию" uses the
        /// driver's own drawer command. A name matching an installed Windows printer gets raw bytes
        /// sent to that printer. Any other value is treated as a serial port name.
        /// </summary>
        private void CaseOpenDrawer()
        {
            LoggerModel.Create(LogLevel.Debug, $"ККМ устройство - открытие денежного ящика", "");
            
            if (CashDrawerPort() == "По умолчанию")
            {
                _Driver.OpenDrawer();
            }
            else
            {
                if (PrinterOpenDrawer())
                {
                    SendCommandPrinterDrawer(CashDrawerPort());
                }
                else
                {
                    OpenDrawerCOMSignal();
                }
            }
        }

        /// <summary>
        /// Copies a fixed byte sequence into unmanaged memory and sends it to the named printer
        /// through RawPrinterHelper. A failure or exception is logged and never thrown.
        /// </summary>
        private void SendCommandPrinterDrawer(string namePrinter)
        {
            try
            {
                var bytes = new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA };
                string printerName = namePrinter;

                IntPtr pBytes = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length);
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, pBytes, bytes.Length);

                bool success = RawPrinterHelper.SendBytesToPrinter(printerName, pBytes, bytes.Length);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pBytes);

                if (success)
                {
                    Console.WriteLine("Команда успешно отправлена на принтер");
                    LoggerModel.Create(LogLevel.Debug, $"ККМ устройство - команда для открытия ящика успешно отправлена на принтер", "");
                }
                else
                {
                    LoggerModel.Create(LogLevel.Debug, $"ККМ устройство - ошибка отправки команды на принтер", "");
                }
            }
            catch (Exception ex)
            {
                LoggerModel.Create(LogLevel.Error, $"ККМ устройство - ошибка при отправке команды на денежный ящик: {ex}", "");
            }
        }

        private bool PrinterOpenDrawer()
        {
            Boolean flag = false;
            // Linear scan for an exact, case-sensitive match between the drawer setting and an
            // installed printer name.
            for (int i = 0; i < System.Drawing.Printing.PrinterSettings.InstalledPrinters.Count; ++i)
            {
                string strPrint;
                strPrint = System.Drawing.Printing.PrinterSettings.InstalledPrinters[i];
                if (CashDrawerPort() == strPrint)
                {
                    flag = true;
                    break;
                }
            }
            return (flag);
        }

        /// <summary>
        /// Assigned once in the constructor with the same driver and CancelCurrentCheck as its
        /// cancel callback.
        /// </summary>
        public ITextPrinter TextPrinter { get; }

        private bool CashDrawerControl
        {
            get { return AppSettings.GlobalParameters.CashDrawerControl; }
        }

        private String CashDrawerPort()
        {
            return AppSettings.GlobalParameters.ComPortCashDrawer;
        }

        /// <summary>
        /// The driver starts the correction itself, so OpenCheck is not used. Items and totals go
        /// through the same paths as a sale, and the end call is told whether the order had a
        /// discount.
        /// </summary>
        public void PrintCheckCorrection(KkmPrint order)
        {
            CancelCurrentCheck();
            _Driver.StartPrintCheckCorrection(order);

            decimal totalAmount;
            RegisterCheckItems(order, "Correction", out totalAmount);

            PrintOrderTotals(order, totalAmount);
            _Driver.EndCheckCorrection(totalAmount, order.DiscountAmount > 0);
        }

        public KkmInfo DeviceInfo()
        {
            // Queried live on every call; the constructor caches its result in KkmInfo.
            return _Driver.DeviceInfo();
        }
    }
}
