namespace KKMLib.KKM
{
    /// <summary>
    /// Тип чека ШТРИХ-М: 0 - приход, 2 - возврат прихода
    /// </summary>
    public enum CheckTypeShtiH
    {
        /// <summary>
        /// Written as-is to DrvFR.CheckType, so the numbers must match the device codes.
        /// </summary>
        Buy = 0,
        ReturnBuy = 2
    }

    /// <summary>
    /// Признак способа расчета (тег 1214)
    /// </summary>
    public enum PaymentTypeSign
    {
        FullPrepayment = 1,
        Full = 4
    }

    /// <summary>
    /// Признак предмета расчета (тег 1212)
    /// </summary>
    public enum PaymentObject
    {
        Tovar = 1,
        Podaksizi = 2,
        Tovarmarkir = 33
    }

    /// <summary>
    /// Версия ФФД (тег 1209)
    /// </summary>
    public enum ShtrihFfdVersion
    {
        Ffd120 = 120
    }

    /// <summary>
    /// Мера количества предмета расчета (тег 2108)
    /// </summary>
    public enum MeasureUnit
    {
        NotSet = 0,
        WeightKg = 11
    }

    /// <summary>
    /// Мера количества при проверке кода маркировки (тег 2108)
    /// </summary>
    public enum ShtihMMeasureUnit
    {
        NotSet = 0,
        WeightKg = 11
    }

    /// <summary>
    /// Часовая зона места расчета (тег 1011)
    /// </summary>
    public enum TimeZone
    {
        Kaliningradsk = 1,
        Moscow = 2,
        Samara = 3,
        Ekaterinburg = 4,
        Omsk = 5,
        Krasnoyarsk = 6,
        Irkutsk = 7,
        Jakutsk = 8,
        Vladivostok = 9,
        Srednekanlysk = 10,
        Camchatka = 11,
        /// <summary>
        /// Same value as Kaliningradsk, so both names give device code 1.
        /// </summary>
        Kali = 1
    }

    /// <summary>
    /// Коды ошибок ШТРИХ-М
    /// </summary>
    public enum ErroShtihM
    {
        /// <summary>
        /// Compared against raw command results in ExecuteCommand.
        /// </summary>
        ReturnInvaludSum = 0x46,
        PrintingPreviousDocument = 0x50
    }

    /// <summary>
    /// Результат проверки кода маркировки (тег 2106): 15 - код проверен, сведения корректны
    /// </summary>
    public enum ShtihMKMServerCheckingStatus
    {
        ItemAccepted = 15
    }

    /// <summary>
    /// Расчетные ставки НДС (тег 1199)
    /// </summary>
    public enum Tax
    {
        Nds20p100 = 3,
        /// <summary>
        /// Shares code 3 with Nds20p100, so the device gets the same code for either rate.
        /// </summary>
        Nds22p100 = 3,
        Nds10p100 = 4,
        Nds0p100 = 5,
        NdsNo = 6,
        Nds5p100 = 9,
        Nds7p100 = 10
    }

    /// <summary>
    /// Ставки НДС (тег 1199)
    /// </summary>
    public enum TaxPreliminary
    {
        Nds20p100 = 1,
        /// <summary>
        /// Shares code 1 with Nds20p100, so both rates give the same code.
        /// </summary>
        Nds22p100 = 1,
        Nds10p100 = 2,
        Nds5p100 = 7,
        Nds7p100 = 8
    }
}
