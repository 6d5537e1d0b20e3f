namespace KKMLib.Logic
{
    /// <summary>
    /// This is separate from KKMLib.Models.SendState, which adds Object and numbers Connection 2
    /// instead of 1.
    /// </summary>
    public enum SendState
    {
        Success,  // Успешно отправлено
        Connection  // Ошибка подключения
    }
}
