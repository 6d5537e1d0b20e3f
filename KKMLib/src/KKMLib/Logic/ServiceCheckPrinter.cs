namespace KKMLib.Logic
{
    /// <summary>
    /// Печать служебных чеков в параллельном потоке
    /// </summary>
    public class ServiceCheckPrinter
    {
    }
}
