/*
 * Declares a payment terminal contract with payment and refund calls, shift closing and report
 * calls that return strings, a driver flag and a ReinitializationRequired event.
 */
using KKMCommon.Messages;
using System;

namespace KKMLib.Payment;

public interface IPaymentDevice
{
    event EventHandler ReinitializationRequired;
    bool HasDriver { get; }

    ProcessPaymentResponse ProcessPayment(ProcessPaymentRequest req);
    ProcessPaymentResponse ProcessReturn(decimal amount);
    string CloseShift();
    string PrintStatistic(bool detailed = false);
    string ServiceMenu();
}
