namespace KKMCommon.Messages
{
    public class KKmPrintStringLine
    {
        /// <summary>
        /// Текст ограниченный 48 символами
        /// </summary>
        public string Text { get; set; }
        /// <summary>
        /// Выравниевание текста
        /// </summary>
        public KKmPrintStringAlign Align { get; set; }
        /// <summary>
        /// Bold текст
        /// </summary>
        public bool Bold { get; set; }
        /// <summary>
        /// IsLarge defaults to false, like Bold, so a line is not large unless set.
        /// </summary>
        public bool IsLarge { get; set; }
    }
}
