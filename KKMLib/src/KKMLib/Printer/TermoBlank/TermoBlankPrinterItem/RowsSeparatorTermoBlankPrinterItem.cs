/*
 * Draws a dashed rule: ten 16-by-3 bars spaced 26 apart, 15 below the item's top, spanning x 0 to
 * 250 within 33 units of height.
 */
using System.Drawing;
using System.Linq;

namespace KKMLib.Printer
{
    public class RowsSeparatorTermoBlankPrinterItem : TermoBlankPrinterItem
    {
        public override void Draw(Graphics grfx, int currentY)
        {
            grfx.FillRectangles(Brushes.Black, Enumerable.Range(0, 10)
                .Select(i => new Rectangle(26 * i, currentY + 15, 16, 3)).ToArray());
        }

        protected override int CalcHeight(Graphics grfx)
        {
            return 33;
        }
    }
}
