/*
 * Drives a card terminal through the ArcCom COM library. DoOperation creates the packet and
 * connector objects from their ProgIDs, lets a callback fill the request, and runs one synchronous
 * exchange; every public operation goes through it. Payment and return send the amount in
 * hundredths as text with currency 643, then read success from the host response code. Shift
 * close, statistics and service menu only set an operation code and return the slip text.
 */
using NLog;
using System;
using System.Linq;
using KKMCommon.Messages;
using KKMLib;

namespace KKMLib.Payment
{
    public class ArcusPaymentDevice : IPaymentDevice
    {
        public bool HasDriver
        {
            get
            {
                return true;
            }
        }
        public event EventHandler ReinitializationRequired;

        static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        
        /// <summary>
        /// Success requires ResponseCodeHost to parse as the integer 0, so an empty or non-numeric
        /// code is a failure. A zero code still becomes a failure when the reference number is
        /// empty and the slip contains ОТКАЗ; a message is filled in if the terminal gave none.
        /// </summary>
        public ProcessPaymentResponse ProcessPayment(ProcessPaymentRequest req)
        {
            var resp = DoOperation(request =>
            {
                // The cast truncates rather than rounds: 12.345 becomes 1234, which is sent as
                // "1234".
                request.Amount = ((int)(req.Amount * 100)).ToString();
                request.OperationCode = 1;
                request.CurrencyCode = "643"; // RUB
            });
            KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, string.Format("Драйвер Arcus - процесс оплаты {0}, код ответа: {1}, номер: {2}, хэш: {3}", req.Amount, resp.ResponseCodeHost, resp.ReferenceNumber, resp.Hash), "");
            int code;
            var isSuccess = int.TryParse(resp.ResponseCodeHost, out code) && code == 0;
            var textResponse = resp.TextResponse;
            if(isSuccess && string.IsNullOrEmpty(resp.ReferenceNumber) && !string.IsNullOrEmpty(resp.Slip) && resp.Slip.Contains("ОТКАЗ"))
            {
                isSuccess = false;
                if (String.IsNullOrEmpty(textResponse))
                {
                    textResponse = "ОТКАЗ (пустой RNN)";
                    KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, string.Format("Драйвер Arcus - при оплате {0}, произошел отказ: пустой RNN", req.Amount), "");
                }
                else
                {
                    KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, string.Format("Драйвер Arcus - при оплате {0}, произошел отказ: {1}", req.Amount, textResponse), "");
                }
            }

            return new ProcessPaymentResponse
            {
                IsSuccess = isSuccess,
                ErrorMessage = textResponse,
                Check = GetSlipCheck(resp.Slip),
                CardHash = resp.Hash,
                Amount = req.Amount,
                RNN = resp.ReferenceNumber
            };
        }

        /// <summary>
        /// Keeps the slip text before the first run of ten '=' characters. A slip that starts with
        /// that run, or lacks it, is returned whole, and a null slip becomes an empty string.
        /// </summary>
        string GetSlipCheck(string slip)
        {
            if (slip == null)
                return "";
            int signPlace = slip.IndexOf("==========");
            if (signPlace > 0)
                return slip.Substring(0, signPlace);
            return slip;
        }

        /// <summary>
        /// Runs the same exchange with operation code 3. The response carries only the success flag
        /// and the terminal's text, with no slip, amount or reference number.
        /// </summary>
        public ProcessPaymentResponse ProcessReturn(decimal amount)
        {
            var resp = DoOperation(request =>
            {
                request.Amount = ((int)(amount * 100)).ToString();
                request.OperationCode = 3;
                request.CurrencyCode = "643"; // RUB
            });
            KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, string.Format("Драйвер Arcus - процесс возврата {0}, код ответа: {1}", amount, resp.ResponseCodeHost), "");
            int code;
            return new ProcessPaymentResponse
            {
                IsSuccess = int.TryParse(resp.ResponseCodeHost, out code) && code == 0,
                ErrorMessage = resp.TextResponse,
            };
        }

        /// <summary>
        /// New packet and connector objects are created on each call, so no COM object is reused
        /// between operations. The 60 passed to Exchange is the library's timeout argument.
        /// </summary>
        ARCCOMLib.ISAPacketObj DoOperation(Action<ARCCOMLib.SAPacketObj> fn)
        {
            var packetType = Type.GetTypeFromProgID("ArcCom.SAPacketObj.1");
            var connType = Type.GetTypeFromProgID("ArcCom.PCPOSTConnectorObj.1");
            var request = (ARCCOMLib.SAPacketObj)Activator.CreateInstance(packetType); // SAPacket
            var response = (ARCCOMLib.SAPacketObj)Activator.CreateInstance(packetType);
            fn(request);
            var posLink = (ARCCOMLib.IPCPOSTConnectorObj)Activator.CreateInstance(connType); //SALink
            posLink.Exchange(ref request, ref response, 60);
            return response;
        }

        public string CloseShift()
        {
            var resp = DoOperation(request => { request.OperationCode = 11; });
            KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, "Драйвер Arcus - закрытие смены, отчет: " + resp.Slip, "");
            return resp.Slip;
        }

        public string PrintStatistic(bool detailed = false)
        {
            // Sends operation code 7 when detailed is true and 8 otherwise.
            var resp = DoOperation(request => { request.OperationCode = detailed ? 7 : 8; });
            KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, "Драйвер Arcus - сверка: " + resp.Slip, "");
            return resp.Slip;
        }

        public string ServiceMenu()
        {
            var resp = DoOperation(request => { request.OperationCode = 98; });
            return resp.Slip;
        }
    }
}
