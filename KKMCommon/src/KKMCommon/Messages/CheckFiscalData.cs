using System;

namespace KKMCommon.Messages
{
    /// <summary>
    /// Fiscal identifiers of one check. FD is numeric while FN and FP are strings, so their leading
    /// zeros survive.
    /// </summary>
    public class CheckFiscalData
    {
        /// <summary>
        /// Регистрационный номер ККТ
        /// </summary>
        public string RnKkm { get; set; }
        /// <summary>
        /// ФН
        /// </summary>
        public string FN { get; set; }
        /// <summary>
        /// ФД
        /// </summary>
        public int FD { get; set; }
        /// <summary>
        /// ФП
        /// </summary>
        public string FP { get; set; }
        /// <summary>
        /// Заводской номер ККТ
        /// </summary>
        public string ZN { get; set; }
        /// <summary>
        /// Порядковый номер чека в смене
        /// </summary>
        public int CheckNo { get; set; }
        /// <summary>
        /// Номер смены
        /// </summary>
        public int SessionNo { get; set; }
        /// <summary>
        /// Сумма чека
        /// </summary>
        public decimal Amount { get; set; }
        public DateTime DateTime { get; set; }
    }
}
