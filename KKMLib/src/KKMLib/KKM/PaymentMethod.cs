/*
 * Numbers seven payment methods from 1 to 7, so the default value 0 matches no member.
 */
namespace KKMLib.KKM;

public enum PaymentMethod
{
    FullPrepayment = 1,
    Prepayment = 2,
    Advance = 3,
    FullPayment = 4,
    PartialPayment = 5,
    Credit = 6,
    CreditPayment = 7
}
