namespace KKMLib.Printer
{
    /// <summary>
    /// Holds a barcode and three flags; NoSuchKitchenOrder is one shared instance with all fields
    /// at their defaults.
    /// </summary>
    public class FOKitchenOrderData
    {
        public string Barcode;

        public bool IsSelfDelivery;

        public bool IsJora;

        public bool ReplaceBlank;

        public static readonly FOKitchenOrderData NoSuchKitchenOrder = new FOKitchenOrderData();
    }
}
