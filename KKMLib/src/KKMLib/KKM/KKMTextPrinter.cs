/*
 * Lays out receipt text for a non-fiscal print through an IKKMDriver. Each helper pads, truncates
 * or splits strings to fit the device's line width and passes the result to the driver's
 * PrintString. The width is asked of the driver once and then cached, so every layout on one
 * printer uses the same value. OpenCheck and CloseCheck bracket the printing: the first opens the
 * non-fiscal document, and the second closes it and then cuts the paper.
 */
using System;

using KKMCommon.Messages;

using KKMLib.Logic;

namespace KKMLib.KKM
{
    internal class KKMTextPrinter : ITextPrinter
    {
        private IKKMDriver _Driver;
        /// <summary>
        /// Callback run at the start of OpenCheck. The printer does not look at what it does, but
        /// an exception from it stops the non-fiscal document from being opened.
        /// </summary>
        private readonly Action CancelCheck;
        /// <summary>
        /// Cached printable width in characters. 0 means not yet read, so a driver that reports 0
        /// is queried again on every call.
        /// </summary>
        private int _charLineLength;

        public IKKMDriver GetDriver()
        {
            return _Driver;
        }

        public KKMTextPrinter(IKKMDriver driver, Action cancelCheck)
        {
            _Driver = driver;
            CancelCheck = cancelCheck;
        }       

        public void OpenCheck(KkmPrint task)
        {
            CancelCheck();
            _Driver.OpenNonFiscal();
        }

        public void CloseCheck(KkmPrint task)
        {
            _Driver.CloseNonFiscal();
            _Driver.CutCheck();
        }

        public void PrintLeftAndRigth(string left, string right, bool spades = false)
        {
            // The gap is filled with spaces so the right text ends at the line edge: with width
            // 50, "Total" and "100.00" get 39 spaces. If the two texts fill or overflow the line,
            // they are joined by a single space and the driver receives a string longer than the
            // line.
            var l = GetCharLineLength() - right.Length - left.Length;
            if (l > 0)
            {
                PrintString(left + new string(' ', l) + right);
            }
            else
            {
                PrintString(left + " " + right);
            }
        }

        private int GetCharLineLength()
        {
            if (_charLineLength == 0)
            {
                _charLineLength = _Driver.GetCharLineLength();
            }

            return _charLineLength;
        }

        public void FillChar(char ch)
        {
            PrintString(new string(ch, GetCharLineLength()));
        }

        public void PrintString(string caption, KKmPrintStringAlign align = KKmPrintStringAlign.Left, bool bold = false, bool isLarge = false)
        {
            _Driver.PrintString(caption, align, bold, isLarge);
        }

        public void PrintLargeTextLeftAndRight(string left, string right)
        {
            // Large text is taken to use two character cells, so the width is halved: 50 becomes
            // 25, and "Sum" plus "12.00" gets 17 spaces. A negative gap is clamped to zero, so
            // overlong texts are joined with no separator.
            var charLineLength = GetCharLineLength()/2;
            var l = charLineLength - right.Length - left.Length;
            if (l < 0) l = 0;
            var s = left + new string(' ', l) + right;
            PrintLargeText(s);
        }

        public void PrintLargeTextLeftAndRightThird(string a_left, string a_center, string a_right)
        {
            var charLineLength = GetCharLineLength();
            // Splits the line into thirds (50 / 3 = 16). The gap before the centre text is a third
            // minus the left and centre lengths, and the gap before the right text is a third
            // minus the centre and right lengths, each clamped at zero. The full width is used
            // here, not the halved one, even though the result is printed large.
            var s = a_left + new string(' ', Math.Max(0, charLineLength / 3 - (a_center.Length + a_left.Length))) + a_center;
            s = s + new string(' ', Math.Max(0, charLineLength / 3 - (a_right.Length + a_center.Length))) + a_right;
            PrintLargeText(s);
        }
        public void PrintTextFixPositionFirstColumnBig(string a_left, string a_center, string a_right, bool a_bold = false)
        {
            int charLineLength = GetCharLineLength();
            // The first column takes 65% of the width and the other two share the rest: for 50
            // characters that is 32, and (50 - 32) / 2 = 9 for the middle column. The last column
            // is not padded.
            int firstColumnWidth = (int)(GetCharLineLength() * 0.65);
            int secondColumnWidth = (charLineLength - firstColumnWidth) / 2;
            string l_FirstLine = a_left;
            string l_AddLine = "";
            string l_SecondLine = a_center;
            string l_ThirdLine = a_right;
            char pFILL_CHAR = ' ';

            // Left text longer than the first column minus 2 is cut there and followed by 2
            // spaces, and the cut-off tail is printed on its own line after the main one. With
            // width 50, a 40-character name keeps 30 characters and moves 10 to the second line.
            // Shorter text is padded up to the full column width.
            if (l_FirstLine.Length > (firstColumnWidth - 2))
            {
                l_FirstLine = l_FirstLine.Substring(0, (firstColumnWidth - 2));
                l_FirstLine = l_FirstLine + new string(pFILL_CHAR, 2);
                l_AddLine = a_left.Substring(firstColumnWidth - 2);
            }
            else
            {
                if (a_left.Length < (firstColumnWidth - 2))
                    l_FirstLine = l_FirstLine + new string(pFILL_CHAR, firstColumnWidth - a_left.Length);
            }

            l_FirstLine = l_FirstLine + l_SecondLine;
            if (l_SecondLine.Length < secondColumnWidth)
                l_FirstLine = l_FirstLine + new string(pFILL_CHAR, secondColumnWidth - l_SecondLine.Length);
            l_FirstLine = l_FirstLine + l_ThirdLine;
            PrintString(l_FirstLine, KKmPrintStringAlign.Left, a_bold);
            
            if (l_AddLine != "")
                PrintString(l_AddLine, KKmPrintStringAlign.Left, a_bold);
        }

        public void PrintTextFixPosition(string a_left, string a_center, string a_right, bool a_bold = false)
        {
            int charLineLength = GetCharLineLength();
            // Three equal columns of width / 3, which is 16 for a 50-character line. The left text
            // is cut to 14 characters plus 2 spaces or padded to 16, and the centre and right
            // texts are padded to 16, so texts that fit give a 48-character line. Overlong centre
            // or right texts are not cut and push the line past the width.
            int columnWidth = GetCharLineLength() / 3;
            string l_FirstLine = a_left;
            string l_SecondLine = a_center;
            string l_ThirdLine = a_right;
            char pFILL_CHAR = ' ';

            if (l_FirstLine.Length > (columnWidth - 2))
            {
                l_FirstLine = l_FirstLine.Substring(0, (columnWidth - 2));
                l_FirstLine = l_FirstLine + new string(pFILL_CHAR, 2);
            }
            else
            {
                if (a_left.Length < (columnWidth - 2))
                    l_FirstLine = l_FirstLine + new string(pFILL_CHAR, columnWidth - a_left.Length);
            }

            l_FirstLine = l_FirstLine + l_SecondLine;
            if (l_SecondLine.Length < columnWidth)
                l_FirstLine = l_FirstLine + new string(pFILL_CHAR, columnWidth - l_SecondLine.Length);
            l_FirstLine = l_FirstLine + l_ThirdLine;
            if (l_ThirdLine.Length < columnWidth)
                l_FirstLine = l_FirstLine + new string(pFILL_CHAR, columnWidth - l_ThirdLine.Length);
            PrintString(l_FirstLine, KKmPrintStringAlign.Left, a_bold);
        }

        public void PrintLargeText(string text, KKmPrintStringAlign align = KKmPrintStringAlign.Left)
        {
            _Driver.PrintString(text, align, true, true);
        }

        public void PrintQrCode(string qr)
        {
            _Driver.PrintQrCode(qr);
        }
    }
}
