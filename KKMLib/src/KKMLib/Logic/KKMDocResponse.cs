namespace KKMLib.Logic
{
    /// <summary>
    /// Последний документ из памяти ФН
    /// </summary>
    public class KKMDocResponse
    {
        public string Document { get; set; }
        /// <summary>
        /// Success tells the caller whether Document holds a result to use.
        /// </summary>
        public bool Success { get; set; }
    }
}
