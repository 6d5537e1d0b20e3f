// Stand-in for the Sberbank pilot_nt terminal library (PilotNtSharp), written from the calls the
// agent makes: no terminal is attached here. It approves a payment or refund of a positive amount,
// refuses a zero or negative one, keeps the shift's operations for its statistics and shift-close
// report, and writes each operation through KKMStubs.StubOutput.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KKMStubs;

namespace PilotNtSharp
{
    public class PaymentResponse
    {
        public bool IsSuccess { get; set; }
        public int ResponseCode { get; set; }
        public string ErrorMessage { get; set; }
        public string CardHash { get; set; }
        public string RNN { get; set; }
        public string[] Checks { get; set; }
    }

    public class PilotNt
    {
        private const string Device = "SBERBANK";
        private static readonly List<decimal> _Operations = new List<decimal>();
        private static int _Rrn = 100000;

        public string CheckSeparator { get; set; }

        public PaymentResponse Payment(decimal amount, bool isQr) => Operation(amount, "ОПЛАТА", 1);

        public PaymentResponse Return(decimal amount) => Operation(amount, "ВОЗВРАТ", -1);

        private PaymentResponse Operation(decimal amount, string title, int sign)
        {
            if (amount <= 0)
            {
                StubOutput.Write(Device, $"{title}: ОТКАЗ, неверная сумма");
                return new PaymentResponse { ResponseCode = 4, ErrorMessage = "Неверная сумма" };
            }
            lock (_Operations)
            {
                _Operations.Add(sign * amount);
                var rrn = (++_Rrn).ToString("000000000000");
                // CheckSeparator separates the slip's copies; a copy's lines are separated by \n
                var slip = $"СБЕРБАНК\n{title}\nСУММА: {F(amount)}\nRRN: {rrn}\nОДОБРЕНО";
                StubOutput.Write(Device, $"{title}: {F(amount)}, RRN {rrn}");
                return new PaymentResponse { IsSuccess = true, CardHash = "HASH" + rrn.Substring(6), RNN = rrn, Checks = new[] { "\x01" + slip } };
            }
        }

        public PaymentResponse GetStatistics(bool detailed) => Report(detailed ? "СВЕРКА ИТОГОВ (ПОЛНЫЙ ОТЧЕТ)" : "СВЕРКА ИТОГОВ (КРАТКИЙ ОТЧЕТ)", false);

        public PaymentResponse CloseShift() => Report("ЗАКРЫТИЕ СМЕНЫ ТЕРМИНАЛА", true);

        public PaymentResponse ServiceMenu() => Report("СЕРВИСНОЕ МЕНЮ: КОНТРОЛЬНАЯ ЛЕНТА", false);

        private PaymentResponse Report(string title, bool clear)
        {
            lock (_Operations)
            {
                var text = $"{title}\nОПЕРАЦИЙ: {_Operations.Count}\nИТОГО: {F(_Operations.Sum())}";
                if (clear) _Operations.Clear();
                StubOutput.Write(Device, text.Replace("\n", " | "));
                return new PaymentResponse { IsSuccess = true, Checks = new[] { text } };
            }
        }

        private static string F(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
