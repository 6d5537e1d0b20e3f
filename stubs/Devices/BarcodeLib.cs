// Replacement for BarcodeLib (not served by NuGet), written from the calls BarcodeHelper makes:
// the EAN-13 drawing is handed to the served ZXing.Net (ZXing.BarcodeWriter), label included.
using System;
using System.Drawing;
using ZXing;
using ZXing.Common;

namespace BarcodeLib
{
    public enum TYPE
    {
        EAN13
    }

    public class Barcode : IDisposable
    {
        public Color BackColor { get; set; } = Color.White;
        public Color ForeColor { get; set; } = Color.Black;
        public bool IncludeLabel { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public Font LabelFont { get; set; }

        public Image Encode(TYPE type, string data)
        {
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.EAN_13,
                Options = new EncodingOptions { Width = Width, Height = Height, PureBarcode = !IncludeLabel, Margin = 0 },
            };
            writer.Renderer = new ZXing.Rendering.BitmapRenderer { Background = BackColor, Foreground = ForeColor, TextFont = LabelFont ?? new Font("Arial", 7) };
            return writer.Write(data);
        }

        public void Dispose()
        {
            LabelFont?.Dispose();
        }
    }
}
