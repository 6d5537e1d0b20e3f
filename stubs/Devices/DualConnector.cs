// Stand-in for the Inpass terminal library (DualConnector), written from the calls the agent
// makes: no terminal is attached here. The terminal has the fixed id 10000001: a request for
// another id is answered with status 0 and its own id; a purchase (1) or refund (29) of a positive
// amount is approved (status 1, slip in ReceiptData), any other amount is refused; close day (59)
// and statistics (63) report the shift's operations.
using System;
using System.Collections.Generic;
using System.Linq;
using KKMStubs;

namespace DualConnector
{
    public interface ISAPacket
    {
        string Amount { get; set; }
        string CurrencyCode { get; set; }
        int OperationCode { get; set; }
        int CommandMode2 { get; set; }
        string TerminalID { get; set; }
        int Status { get; set; }
        string TextResponse { get; set; }
        string ReferenceNumber { get; set; }
        string ReceiptData { get; set; }
    }

    public class SAPacket : ISAPacket
    {
        public string Amount { get; set; }
        public string CurrencyCode { get; set; }
        public int OperationCode { get; set; }
        public int CommandMode2 { get; set; }
        public string TerminalID { get; set; }
        public int Status { get; set; }
        public string TextResponse { get; set; }
        public string ReferenceNumber { get; set; }
        public string ReceiptData { get; set; } = "";
    }

    public class DCLink : IDisposable
    {
        private const string Device = "INPASS";
        private static readonly List<int> _Operations = new List<int>();
        private static int _Rrn = 200000;

        public string ErrorDescription { get; private set; } = "";

        private const string TerminalId = "10000001";

        public int InitResources() => 0;

        /// <summary>
        /// timeout is ignored and the answer comes at once, while the terminal library waits up to
        /// timeout for the terminal.
        /// </summary>
        public int Exchange(ref ISAPacket query, ref ISAPacket response, int timeout)
        {
            response = new SAPacket { TerminalID = TerminalId };
            if (query.TerminalID != TerminalId)
            {
                StubOutput.Write(Device, $"ЗАПРОС ДЛЯ ТЕРМИНАЛА {query.TerminalID}: ОТВЕТ ТЕРМИНАЛА {TerminalId}");
                return 0;
            }
            lock (_Operations)
            {
                switch (query.OperationCode)
                {
                    case 1:
                    case 29:
                        var title = query.OperationCode == 1 ? "ОПЛАТА" : "ВОЗВРАТ";
                        int.TryParse(query.Amount, out var amount);
                        if (amount <= 0)
                        {
                            response.Status = 16;
                            response.TextResponse = "ОТКАЗ: НЕВЕРНАЯ СУММА";
                            StubOutput.Write(Device, $"{title}: ОТКАЗ, неверная сумма");
                            return 0;
                        }
                        _Operations.Add(query.OperationCode == 1 ? amount : -amount);
                        response.Status = 1;
                        response.ReferenceNumber = (++_Rrn).ToString("000000000000");
                        response.ReceiptData = $"0xDF^^INPASS {title}\nСУММА: {amount / 100m:0.00}\nRRN: {response.ReferenceNumber}\nОДОБРЕНО~";
                        StubOutput.Write(Device, $"{title}: {amount / 100m:0.00}, RRN {response.ReferenceNumber}");
                        return 0;
                    case 59:
                    case 63:
                        var header = query.OperationCode == 59 ? "ЗАКРЫТИЕ ДНЯ" : (query.CommandMode2 == 21 ? "ПОЛНЫЙ ОТЧЕТ" : "КРАТКИЙ ОТЧЕТ");
                        response.Status = 1;
                        response.ReceiptData = $"0xDF^^INPASS {header}\nОПЕРАЦИЙ: {_Operations.Count}\nИТОГО: {_Operations.Sum() / 100m:0.00}~";
                        if (query.OperationCode == 59) _Operations.Clear();
                        StubOutput.Write(Device, header);
                        return 0;
                    default:
                        ErrorDescription = "Unsupported operation.";
                        return 1;
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
