/*
 * Renders one row of a thermal blank. Each text of the row is drawn at its own offset below
 * currentY, either plainly in Arial or word by word with matching words in bold, and an optional
 * black rule follows. The text comes either from the row definition or from the values dictionary
 * by variable name, and the same dictionary can make a text bold. CalcHeight measures with the
 * same helpers used for drawing, so a highlighted text is measured by running
 * DrawStringHighlighted with drawing turned off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace KKMLib.Printer
{
    public class RowTermoBlankPrinterItem : TermoBlankPrinterItem
    {
        readonly TermoRow _Row;
        readonly Dictionary<string, string> _Values;

        public RowTermoBlankPrinterItem(TermoRow row, Dictionary<string, string> vals)
        {
            _Row = row;
            _Values = vals;
        }

        /// <summary>
        /// The rule spans PageWidth, is HrHeight thick, and sits at currentY plus the value
        /// returned by GetHeight.
        /// </summary>
        public override void Draw(System.Drawing.Graphics grfx, int currentY)
        {
            foreach (TermoRowText text in _Row.Texts)
            {
                string str = GetStr(text);
                if (!IsHighlight(text, str))
                    DrawString(grfx, str, text.X, currentY + text.Y, text.FontSize, IsBold(text), text.Width);
                else
                    DrawStringHighlighted(grfx, str, text.X, currentY + text.Y, text.FontSize, text.Width, text.Highlight, true);
            }
            if (_Row.HrHeight > 0)
                grfx.FillRectangle(Brushes.Black, new RectangleF(0, currentY + GetHeight(grfx), PageWidth, _Row.HrHeight));
        }

        /// <summary>
        /// A width of 0 draws on one line from the given point. Any other width wraps the text into
        /// a rectangle of that width and 200 high. Draw does not use the measured height this
        /// returns.
        /// </summary>
        private int DrawString(Graphics grfx, string text, int x, int y, int fontSize, bool isBold, int width)
        {
            FontStyle style = isBold ? FontStyle.Bold : FontStyle.Regular;
            using Font fnt = new Font("Arial", fontSize, style);
            if (width == 0)
                grfx.DrawString(text, fnt, Brushes.Black, new Point(x, y));
            else
                grfx.DrawString(text, fnt, Brushes.Black, new RectangleF(x, y, width, 200));

            return (int)grfx.MeasureString(text, fnt, width).Height;
        }

        /// <summary>
        /// A fixed-height row returns Height. An auto-height row sums every text's measured height
        /// plus the rule height truncated to int, so texts of 20 and 15 with a rule of 2.5 give 37.
        /// The texts' Y offsets are not included.
        /// </summary>
        protected override int CalcHeight(Graphics grfx)
        {
            if (!_Row.IsAutoHeight)
                return _Row.Height;
            return _Row.Texts.Sum(t => GetTextHeight(t, grfx)) + (int)_Row.HrHeight;
        }

        private int GetTextHeight(TermoRowText text, Graphics grfx)
        {
            string str = GetStr(text);
            if (IsHighlight(text, str))
                return DrawStringHighlighted(grfx, str, text.X, 0, text.FontSize, text.Width, text.Highlight, false);
            using Font fnt = GetFont(text.FontSize, IsBold(text));
            return (int)grfx.MeasureString(str, fnt, text.Width).Height;
        }

        private bool IsBold(TermoRowText text)
        {
            var isBold = text.IsBold;
            // A non-empty BoldIfAttribute overrides IsBold: the text is bold only if that key
            // exists with a non-empty value.
            if (!string.IsNullOrEmpty(text.BoldIfAttribute))
                isBold = _Values.ContainsKey(text.BoldIfAttribute) && !string.IsNullOrEmpty(_Values[text.BoldIfAttribute]);
            return isBold;
        }

        /// <summary>
        /// A literal Text wins over Var. Var is read with the dictionary indexer, which throws
        /// KeyNotFoundException for a missing key, and a text with neither yields an empty string.
        /// </summary>
        private string GetStr(TermoRowText text)
        {

            string str = "";
            if (text.Text != null)
                str = text.Text;
            else if (text.Var != null)
                str = _Values[text.Var];
            return str;
        }

        /// <summary>
        /// A case-insensitive substring test done through ToLower; an empty Highlight never
        /// highlights.
        /// </summary>
        bool IsHighlight(TermoRowText text, string str)
        {
            return !string.IsNullOrEmpty(text.Highlight) && str.ToLower().Contains(text.Highlight.ToLower());
        }

        Font GetFont(int fontSize, bool isBold)
        {
            FontStyle style = isBold ? FontStyle.Bold : FontStyle.Regular;
            return new Font("Arial", fontSize, style);
        }

        /// <summary>
        /// Splits on single spaces, skips empty pieces, and advances x by each word's measured
        /// width with no extra gap. A word whose width plus x exceeds maxWidth moves one line
        /// height down to x 0. With maxWidth 100 and words 60 and 50 wide, the second word goes to
        /// the next line and x becomes 50. A maxWidth of 0 puts every word on its own line. Returns
        /// the last line's top plus that word's height, or 0 when there are no words.
        /// </summary>
        private int DrawStringHighlighted(Graphics grfx, string str, int x, int y, int fontSize, int maxWidth, string highlight, bool draw = true)
        {
            using Font fntRegular = GetFont(fontSize, false);
            using Font fntBold = GetFont(fontSize, true);
            Point offset = new Point(0, 0);
            string[] words = str.Split(' ');
            int maxHeight = 0;
            foreach (string word in words)
            {
                if (!String.IsNullOrEmpty(word))
                {
                    Font fnt = word.ToLower().Contains(highlight.ToLower()) ? fntBold : fntRegular;
                    SizeF size = grfx.MeasureString(word, fnt);
                    int wordWidth = (int)size.Width;
                    if ((size.Width + offset.X) > maxWidth)
                    {
                        SizeF lbSize = grfx.MeasureString("\r\n", fnt);
                        Point offset2 = new Point(0, offset.Y + (int)lbSize.Height);
                        if (draw)
                            grfx.DrawString(word, fnt, Brushes.Black, x + offset2.X, y + offset2.Y);
                        offset = offset2;
                        offset.X += wordWidth;
                    }
                    else
                    {
                        if (draw)
                            grfx.DrawString(word, fnt, Brushes.Black, x + offset.X, y + offset.Y);
                        offset.X += wordWidth; ;
                    }
                    maxHeight = offset.Y + (int)size.Height;
                }
            }
            return maxHeight;
        }
    }
}
