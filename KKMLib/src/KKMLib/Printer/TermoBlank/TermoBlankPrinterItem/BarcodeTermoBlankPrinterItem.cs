/*
 * Draws the order barcode at the left edge by asking BarcodeHelper for a 250 by 50 image, passing
 * the code in a new TemplateValues. A null image draws nothing, and the reserved height of 50
 * matches the image height.
 */
using System.Drawing;

namespace KKMLib.Printer
{
    public class BarcodeTermoBlankPrinterItem : TermoBlankPrinterItem
    {
        private readonly string _Barcode;
        private readonly BarcodeHelper _BarcodeHelper;

        public BarcodeTermoBlankPrinterItem(string barcode, BarcodeHelper barcodeHelper)
        {
            _Barcode = barcode;
            _BarcodeHelper = barcodeHelper;
        }

        public override void Draw(Graphics grfx, int currentY)
        {
            using (var image = _BarcodeHelper.GetBarcodeImage(new TemplateValues{ Barcode = _Barcode }, 250, 50))
            {
                if (image != null)
                {
                    grfx.DrawImage(image, 0, currentY);
                }
            }
        }

        protected override int CalcHeight(Graphics grfx)
        {
            return 50;
        }
    }
}
