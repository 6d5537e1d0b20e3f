/*
 * Base class for one vertical piece of a thermal blank: the height is computed once through
 * CalcHeight and cached, and PageWidth is set before Draw.
 */
using System.Drawing;
using System.Drawing.Printing;

namespace KKMLib.Printer
{
    public abstract class TermoBlankPrinterItem
    {
        private int _Height = -1;
        public float PageWidth;

        public int GetHeight(Graphics grfx)
        {
            if (_Height < 0)
            {
                _Height = CalcHeight(grfx);
            }
            return _Height;
        }

        protected abstract int CalcHeight(Graphics grfx);
        public abstract void Draw(Graphics grfx, int currentY);
    }
}
