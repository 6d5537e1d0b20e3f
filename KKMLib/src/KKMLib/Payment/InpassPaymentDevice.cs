/*
 * Drives a card terminal through the DualConnector library, sending the terminal id from settings
 * with every request. Each operation builds an SAPacket and passes it through DoExchange, which
 * opens a DCLink per call and retries once when the terminal reports a different id. The reply is
 * then mapped: status 1 means success, and ParseReceiptData pulls the receipt text out of
 * ReceiptData. Link failures become packets with status -1, so callers handle them the same way as
 * terminal refusals.
 */
using KKMCommon.Messages;
using System;
using System.Threading;

namespace KKMLib.Payment
{
    public class InpassPaymentDevice : IPaymentDevice
    {
        /// <summary>
        /// Loaded from global settings. When a status 0 reply reports another terminal id, it is
        /// replaced both in memory and in the saved settings.
        /// </summary>
        private string _TerminalId;

        public bool HasDriver
        {
            get
            {
                return true;
            }
        }
        public event EventHandler ReinitializationRequired;

        public InpassPaymentDevice()
        {
            _TerminalId = AppSettings.GlobalParameters.InpassTerminalId;
        }

        public ProcessPaymentResponse ProcessPayment(ProcessPaymentRequest req)
        {
            var query = new DualConnector.SAPacket();
            query.Amount = ((int)(req.Amount * 100)).ToString();
            query.CurrencyCode = "643"; // RUB
            query.OperationCode = 1; // operation code (Purchase)

            var response = ProcessResponse(DoExchange(query));
            KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, string.Format("Драйвер Inpass - процесс оплаты {0}, номер (RNN): {1}", req.Amount, response.RNN), "");
            response.Amount = req.Amount;
            return response;
        }

        /// <summary>
        /// Only status 1 counts as success. Any other status, including -1 from DoExchangeIn,
        /// produces a message such as "-1: НЕТ СВЯЗИ С ТЕРМИНАЛОМ".
        /// </summary>
        static ProcessPaymentResponse ProcessResponse(DualConnector.ISAPacket resp)
        {
            if (resp.Status == 1)
            {
                return new ProcessPaymentResponse
                {
                    IsSuccess = true,
                    Check = ParseReceiptData(resp),
                    RNN = resp.ReferenceNumber
                };
            }
            return new ProcessPaymentResponse
            {
                IsSuccess = false,
                ErrorMessage = String.Format("{0}: {1}", resp.Status, resp.TextResponse)
            };
        }

        /// <summary>
        /// A status 0 reply with a terminal id other than the stored one triggers a 5 second wait.
        /// The reported id is then stored and saved, and the same query is sent again. The second
        /// reply is returned as it is, so there is at most one retry.
        /// </summary>
        DualConnector.ISAPacket DoExchange(DualConnector.ISAPacket query)
        {
            var resp = DoExchangeIn(query);

            if (resp.Status == 0 && resp.TerminalID != _TerminalId)
            {
                Thread.Sleep(5000);
                _TerminalId = resp.TerminalID;
                AppSettings.SetInpassTerminalId(_TerminalId);
                AppSettings.SaveGlobalParameters();
                resp = DoExchangeIn(query);
            }
            return resp;
        }

        DualConnector.ISAPacket DoExchangeIn(DualConnector.ISAPacket query)
        {
            // The query is stamped here, so a retry from DoExchange carries the newly adopted id.
            query.TerminalID = _TerminalId;
            using (DualConnector.DCLink dclink = new DualConnector.DCLink())
            {
                // A nonzero result from InitResources or Exchange becomes a status -1 packet with
                // a readable message instead of an exception.
                if (dclink.InitResources() != 0)
                {
                    return new DualConnector.SAPacket
                    {
                        Status = -1,
                        TextResponse = "Ошибка инициализции: " + dclink.ErrorDescription
                    };
                }

                DualConnector.ISAPacket response = new DualConnector.SAPacket();
                // 180 * 1000 is passed as the library's timeout argument.
                if (dclink.Exchange(ref query, ref response, 180 * 1000) != 0) 
                {
                    return new DualConnector.SAPacket
                    {
                        Status = -1,
                        TextResponse = FormatExchangeError(dclink)
                    };
                }
                dclink.Dispose();

                return response;
            }
        }

        /// <summary>
        /// An empty description gives a generic text, and a description that reads exactly
        /// "Connection error." after trimming gives a no-connection text. Any other description is
        /// quoted in the message.
        /// </summary>
        private static String FormatExchangeError(DualConnector.DCLink dclink)
        {
            if (String.IsNullOrEmpty(dclink.ErrorDescription))
                return "Неизвестная ошибка";
            if (dclink.ErrorDescription.Trim() == "Connection error.")
                return "НЕТ СВЯЗИ С ТЕРМИНАЛОМ";
            return "Ошибка получения ответа от терминала: '" + dclink.ErrorDescription + "'";
        }

        /// <summary>
        /// Unlike ProcessPayment, this does not fill in the response Amount.
        /// </summary>
        public ProcessPaymentResponse ProcessReturn(decimal amount)
        {
            var query = new DualConnector.SAPacket();
            query.Amount = ((int)(amount * 100)).ToString();
            query.CurrencyCode = "643"; // RUB
            query.OperationCode = 29; // operation code (Refund)

            var response = ProcessResponse(DoExchange(query));
            KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, string.Format("Драйвер Inpass - процесс возврата {0}", amount), "");
            return response;
        }

        public string CloseShift()
        {
            var query = new DualConnector.SAPacket();
            query.OperationCode = 59; // Close Day
            query.CurrencyCode = "643";
            var resp = DoExchange(query);
            KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, "Драйвер Inpass - закрытие смены, отчет: " + ParseReceiptData(resp), "");
            return ParseReceiptData(resp);
        }

        public string PrintStatistic(bool detailed = false)
        {
            var query = new DualConnector.SAPacket();
            query.OperationCode = 63;
            // Sends operation 63 with CommandMode2 set to 21 when detailed is true and 20
            // otherwise.
            query.CommandMode2 = detailed ? 21 : 20;
            var resp = DoExchange(query);
            KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, "Драйвер Inpass - сверка: " + ParseReceiptData(resp), "");
            return ParseReceiptData(resp);
        }

        /// <summary>
        /// Returns the text between the first 0xDF^^ marker and the next ~, and the match may span
        /// line breaks; for a0xDF^^TOTAL~rest that is TOTAL. Without the marker, the whole
        /// ReceiptData is returned.
        /// </summary>
        static string ParseReceiptData(DualConnector.ISAPacket resp)
        {
            var data = resp.ReceiptData;
            var regex = new System.Text.RegularExpressions.Regex(@"0xDF\^\^(.+?)~", System.Text.RegularExpressions.RegexOptions.Singleline);
            var match = regex.Match(data);
            if(match.Success)
            {
                return match.Groups[1].Value;
            }
            return data;
        }

        /// <summary>
        /// This terminal has no service menu here, so callers always get NotSupportedException.
        /// </summary>
        public string ServiceMenu()
        {
            throw new NotSupportedException();
        }
    }
}
