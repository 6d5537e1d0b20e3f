namespace KKMLib.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Класс данных форматированных для передачи по сокету
    /// </summary>
    public class SocketFormatData
    {
    }
}
