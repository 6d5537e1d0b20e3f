/*
 * Renders barcode images from template values. The text comes from a named single value when
 * varName is given, otherwise from values.Barcode. Type "qr" gives a QR code; any other type gives
 * a labelled EAN-13 of the requested size. An empty or null text gives a null image, which callers
 * must check for.
 */
using System.Drawing;
using BarcodeLib;
using QRCoder;

namespace KKMLib.Printer
{
  public class BarcodeHelper
  {
    public Image GetBarcodeImage(TemplateValues values, int width, int height, int fontSize = 7, string varName = null, string type = null)
    {
      var barcode = GetBarcode(values, varName);

      if (string.IsNullOrEmpty(barcode))
      {
        return null;
      }

      if (type == "qr")
      {
        return GetBarcodeQr(barcode);
      }

      return GetBarcodeEan(width, height, fontSize, barcode);
    }

    private Image GetBarcodeQr(string barcode)
    {
      var qrGenerator = new QRCodeGenerator();
      var qrCodeData = qrGenerator.CreateQrCode(barcode, QRCodeGenerator.ECCLevel.Q);
      var qrCode = new QRCode(qrCodeData);
      // 20 pixels per QR module; the QR size does not depend on the width and height arguments.
      var img = qrCode.GetGraphic(20);

      return img;
    }

    private static Image GetBarcodeEan(int width, int height, int fontSize, string barcode)
    {
      using var barcodeControl = new Barcode();

      barcodeControl.BackColor = Color.White;
      barcodeControl.ForeColor = Color.Black;
      barcodeControl.IncludeLabel = true;

      barcodeControl.Width = width;
      barcodeControl.Height = height;

      barcodeControl.LabelFont = new Font("Arial", fontSize);

      return barcodeControl.Encode(TYPE.EAN13, barcode);
    }

    private string GetBarcode(TemplateValues values, string varName)
    {
      if (!string.IsNullOrEmpty(varName))
      {
        return values.SingleValues[varName];
      }

      return values.Barcode;
    }

    /// <summary>
    /// Default pixel size used by BlankPrinter when a template barcode has no positive width or
    /// height.
    /// </summary>
    public const int WIDTH = 120;

    public const int HEIGHT = 70;

    public static string GetFromAutoNumber(long autoNo)
    {
      // Example: autoNo 123 gives "490000000123". The result stays 12 digits for any autoNo from 0
      // to 9999999999.
      long barCodeInt = 490000000000 + autoNo;
      string barCodeString = barCodeInt.ToString();

      return barCodeString;
    }
  }
}
