namespace KKMLib.Printer
{
    /// <summary>
    /// Holds a barcode and a flag; NoSuchFoOrder is one shared instance left at its defaults.
    /// </summary>
    public class FOOrderData
    {
        public string Barcode;

        public bool IsJora;

        public static readonly FOOrderData NoSuchFoOrder = new FOOrderData();
    }
}
