/*
 * Drives a card terminal through the PilotNtSharp wrapper, which is created only when the fixed
 * folder c:\sc552\ exists; HasDriver reports whether it was. Each operation checks HasDriver
 * first. Without it, payment and return give a response carrying only an error message, while
 * shift close, statistics and service menu queue a user notification and return null. Payment and
 * return turn exceptions into error responses, but the other three let them propagate. A payment
 * that fails with code 99 and the text Ошибка иниц. raises ReinitializationRequired.
 */
using KKMCommon.Messages;
using NLog;
using PilotNtSharp;
using System;
using System.IO;
using System.Linq;

namespace KKMLib.Payment
{
    public class SberbankPaymentDevice : IPaymentDevice
    {
        /// <summary>
        /// The wrapper runs from this folder, and whether it exists decides whether the driver is
        /// created.
        /// </summary>
        const string DirName = @"c:\sc552\";
        public event EventHandler ReinitializationRequired;
        /// <summary>
        /// Null when DirName was missing at construction; each public method checks it through
        /// HasDriver before use.
        /// </summary>
        private readonly PilotNt _Pilot;
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public SberbankPaymentDevice()
        {
            if (Directory.Exists(DirName))
            {
                // SetCurrentDirectory changes the working directory of the whole process, not only
                // of this object, and it is done before the wrapper is created.
                Directory.SetCurrentDirectory(DirName);
                _Pilot = new PilotNt() { CheckSeparator = "~S" };
                KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, "Драйвер Сбербанка - инициализирован", "");
            }
        }
        public bool HasDriver
        {
            get
            {
                return _Pilot != null;
            }
        }  

        #region IPaymentDevice

        public ProcessPaymentResponse ProcessPayment(ProcessPaymentRequest req)
        {
            if (!HasDriver)
            {
                KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, "Драйвер Сбербанка - отсутствует библиотека для связи со Сбербанком", "");
                // IsSuccess is not set here or in the other error responses, so the message alone
                // tells the caller what went wrong.
                return new ProcessPaymentResponse { ErrorMessage = "Отсутствует библиотека для связи со Сбербанком" };
            }
            try
            {
                // Оплата Pilot.DLL.
                var response = _Pilot.Payment(req.Amount, false);
                // On failure, the response code and message are combined; code 99 with Ошибка
                // иниц. gives "Код 99: Ошибка иниц.".
                if (response.IsSuccess == false)
                {
                    KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, string.Format("Драйвер Сбербанка - Оплата {0} потерпела неудачу, код ошибки: {1}, описание: {2}", req.Amount, response.ResponseCode, response.ErrorMessage), "");
                    if (response.ResponseCode == 99 && response.ErrorMessage == "Ошибка иниц.")
                    {
                        // если возникла ошибка при печати - обратно возвращаем байт-код 99 "ошибка инициализации"
                        // ошибка инициализации может возникнуть, например, при отсутствии бумаги в АТОЛе
                        // в данном случае выполняем инициализацию терминала заново
                        ReinitializationRequired?.Invoke(this, null);
                    }

                    return new ProcessPaymentResponse { ErrorMessage = String.Format("Код {0}: {1}", response.ResponseCode, response.ErrorMessage) };
                }
                KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, string.Format("Драйвер Сбербанка - Оплата {0} завершилась успешно, хэш карты: {1}, RNN: {2}", req.Amount, response.CardHash, response.RNN), "");
                // Only a successful payment carries the slip, amount, card hash and reference
                // number.
                return new ProcessPaymentResponse { IsSuccess = true, Check = GetSpipCheck(response), Amount = req.Amount, CardHash = response.CardHash, RNN = response.RNN };
            }
            catch (Exception exc)
            {
                // The full exception and its inner exception are logged, but the caller sees only
                // the top-level message.
                KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Error, string.Format("Драйвер Сбербанка - Процедура оплаты {0} потерпела неудачу, в связи с ошибкой: {1} {2}", req.Amount, exc, exc.InnerException), "");
                return new ProcessPaymentResponse { ErrorMessage = exc.Message };
            }
        }

        /// <summary>
        /// Takes the first check text and removes every character with code 1. It returns null when
        /// Checks is null or empty.
        /// </summary>
        private static String GetSpipCheck(PaymentResponse paymentRes)
        {
            var checks = paymentRes.Checks;
            if (checks == null)
                return null;

            return checks.FirstOrDefault()?.Replace("\x01", "");
        }

        public ProcessPaymentResponse ProcessReturn(decimal amount)
        {
            if (!HasDriver)
            {
                KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, "Драйвер Сбербанка - отсутствует библиотека для связи со Сбербанком", "");
                return new ProcessPaymentResponse { ErrorMessage = "Отсутствует библиотека для связи со Сбербанком" };
            }
            try {
                // Возврат Pilot.dll.
                var response = _Pilot.Return(amount);

                if (response.IsSuccess == false)
                {
                    KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, string.Format("Драйвер Сбербанка - возврат {0} закончился неудачей, код ошибки: {1}, описание: {2}", amount, response.ResponseCode, response.ErrorMessage), "");
                    return new ProcessPaymentResponse { ErrorMessage = String.Format("Код {0}: {1}", response.ResponseCode, response.ErrorMessage) };
                }
                KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, string.Format("Драйвер Сбербанка - возврат {0} завершился успехом", amount), "");
                // A successful return carries only the success flag and the slip, with no amount,
                // card hash or reference number.
                return new ProcessPaymentResponse { IsSuccess = true, Check = GetSpipCheck(response) };
            }
            catch (Exception exc)
            {
                KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Error, string.Format("Драйвер Сбербанка - процесс возврата {0} закончился неудачей, в связи с ошибкой: {1} {2}", amount, exc, exc.InnerException), "");
                return new ProcessPaymentResponse { ErrorMessage = exc.Message };
            }
        }

        /// <summary>
        /// Returns the first check of the close-shift reply, or null when the reply has no checks.
        /// Exceptions from the wrapper are not caught here.
        /// </summary>
        public string CloseShift()
        {
            if (!HasDriver)
            {
                KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, "Драйвер Сбербанка - отсутствует библиотека для связи со Сбербанком", "");
                AppSettings.QueueNotifyHandler("Отсутствует библиотека для связи со Сбербанком");
                return null;
            }
            KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, "Драйвер Сбербанка - закрытие смены и формирование сверки (z-report)", "");
            var resp = _Pilot.CloseShift();
            KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, "Драйвер Сбербанка - закрытие смены, отчет: " + resp.Checks?.FirstOrDefault(), "");
            return resp.Checks?.FirstOrDefault();
        }

        /// <summary>
        /// Passes detailed straight to the wrapper and returns the first check of its reply, or
        /// null if there is none.
        /// </summary>
        public string PrintStatistic(bool detailed = false)
        {
            if (!HasDriver)
            {
                KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, "Драйвер Сбербанка - отсутствует библиотека для связи со Сбербанком", "");
                AppSettings.QueueNotifyHandler("Отсутствует библиотека для связи со Сбербанком");
                return null;
            }
            KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, string.Format("Драйвер Сбербанка - печать статистики, детально: {0}", detailed), "");
            var resp = _Pilot.GetStatistics(detailed);
            KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, "Драйвер Сбербанка - сверка: " + resp.Checks?.FirstOrDefault(), "");
            return resp.Checks?.FirstOrDefault();
        }

        /// <summary>
        /// Follows the same pattern as CloseShift and returns the first check of the service menu
        /// reply.
        /// </summary>
        public string ServiceMenu()
        {
            if (!HasDriver)
            {
                KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, "Драйвер Сбербанка - отсутствует библиотека для связи со Сбербанком", "");
                AppSettings.QueueNotifyHandler("Отсутствует библиотека для связи со Сбербанком");
                return null;
            }
            KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, "Драйвер Сбербанка - запуск сервисного меню", "");
            var response = _Pilot.ServiceMenu();
            KKMCommon.Models.LoggerModel.Create(NLog.LogLevel.Debug, "Драйвер Сбербанка - сервисное меню, сверка: " + response.Checks?.FirstOrDefault(), "");
            return response.Checks?.FirstOrDefault();
        }
        #endregion
    }
}
