/*
 * Lists the kinds of payment object, each with an explicit integer value, running without gaps
 * from 0 to 33.
 */
namespace KKMCommon.Messages
{
    /// <summary>
    /// Because every member has an explicit value, renumbering one changes what any integer that
    /// was stored or sent maps back to.
    /// </summary>
    public enum EnPaymentObject
    {
        /// <summary>
        /// An unset field of this enum type holds zero, so it reads as Default.
        /// </summary>
        Default = 0,

        Product = 1,

        ExcisableProduct = 2,

        Work = 3,

        Service = 4,

        GamblingBet = 5,

        WinningGame = 6,

        LotteryTicket = 7,

        LotteryWin = 8,

        ProvisionRID = 9,

        Payment = 10,

        AgentsFee = 11,

        CompositeSubjectCalculation = 12,

        OtherSubjectCalculation = 13,

        PropertyLaw = 14,

        NonOperatingIncome = 15,

        OtherPaymentsAndContributions = 16,

        TradeFee = 17,

        ResortFee = 18,

        Deposit = 19,

        Expense = 20,

        ContributionsMandatoryPensionIE = 21,

        ContributionsCompulsoryPensionInsurance = 22,

        ContributionsCompulsoryHealthInsuranceIE = 23,

        ContributionsCompulsoryHealthInsurance = 24,

        ContributionsCompulsorySocialInsurance = 25,

        CasinoPayment = 26,

        IssuanceFunds = 27,

        /// <summary>
        /// Fills value 28, so the values stay contiguous and Undefined sits at 29.
        /// </summary>
        Undefined28 = 28,

        Undefined = 29,

        ATNMExcisableProductSubject = 30,

        ATMExcisableProduct = 31,

        THMProduct = 32,

        TMProduct = 33,
    }
}
