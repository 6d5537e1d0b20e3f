/*
 * Exception types raised by the KKM drivers for device failures and for particular device states,
 * so callers can react to a case by catching its type. Only KkmDriverException carries a numeric
 * code. The others carry a fixed message, a message with one appended value, or the default
 * message.
 */
using System;

namespace KKMLib.KKM
{
    public class KkmDriverException : Exception
    {
        /// <summary>
        /// Raw result code from the device driver, kept so callers can branch on it; the Z-report
        /// path in ShtrihmKKMDriver retries when it equals 51.
        /// </summary>
        public readonly int ErrorCode;
        /// <summary>
        /// The message is built as "(code) text", so the code stays visible wherever only the
        /// message is logged.
        /// </summary>
        public KkmDriverException(int code, string message) : base(string.Format("({0}) {1}", code, message))
        {
            ErrorCode = code;

        }
    }

    public class ToLongSessionException : Exception
    {
        public ToLongSessionException()
        {

        }
    }

    public class DeviceIsNotConnected : Exception
    {
        /// <summary>
        /// The fixed Russian message asks the user to check the cash-register connection or contact
        /// the system administrator.
        /// </summary>
        public DeviceIsNotConnected() : base(
             "Проверьте подключение кассового оборудования или обратитесь к системному администратору")
        {
        }
    }

    public class AnotherCheckOpenException : Exception
    {
        public AnotherCheckOpenException(int n)
            : base("AnotherCheckOpenException " + n)
        {
        }
    }

    public class InvalidPasswordException : Exception
    {
        public InvalidPasswordException()
            : base("Неверный пароль")
        {
        }
    }

    public class InvalidModeException : Exception
    {
        public InvalidModeException(string opertion)
            : base("Не  поддерживается  в данном  режиме устройства " + opertion)
        {
        }
    }

    public class ReturnInvaludSumException : Exception
    {
        public ReturnInvaludSumException()
            : base("Сумма возврата превышает сумму пробитых заказов")
        {

        }
    }

    public class InvalidCommandLengthException : Exception
    {
        public InvalidCommandLengthException()
        {

        }
    }

    public class CloseReceiptInterruptedException : Exception
    {
        public CloseReceiptInterruptedException()
        {

        }
    }

    public class SessionNotOpenException : Exception
    {
        public SessionNotOpenException()
        {
        }
    }

    public class MarkingCodeValidationInProcessException : Exception
    {
        public MarkingCodeValidationInProcessException()
        {
        }
    }
}
