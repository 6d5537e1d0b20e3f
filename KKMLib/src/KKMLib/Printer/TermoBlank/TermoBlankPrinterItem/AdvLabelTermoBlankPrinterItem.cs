/*
 * Draws one line of text in 18-point Arial at a fixed x offset and reserves a fixed 25 units of
 * height, whatever the text measures; the font is disposed after each draw.
 */
using System.Drawing;

namespace KKMLib.Printer
{
    public class AdvLabelTermoBlankPrinterItem : TermoBlankPrinterItem
    {
        private readonly string _Text;
        private readonly int _X;

        public AdvLabelTermoBlankPrinterItem(string text, int x = 0)
        {
            _Text = text;
            _X = x;
        }

        public override void Draw(Graphics grfx, int currentY)
        {
            using var font = new Font("Arial", 18);
            grfx.DrawString(_Text, font, Brushes.Black, _X, currentY);
        }

        protected override int CalcHeight(Graphics grfx)
        {
            return 25;
        }
    }
}
