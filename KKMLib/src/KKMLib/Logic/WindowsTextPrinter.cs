/*
 * Renders a receipt on a Windows printer through System.Drawing. The print methods called between
 * OpenCheck and CloseCheck only collect lines into a list, and CloseCheck then prints a single
 * page to the printer named in the task. The page handler draws a fixed header, each collected
 * line stacked downward by the height it returns, a QR block when fiscal data is present, and a
 * fixed footer. OpenCheck must come first, since it creates the list the other methods add to.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using Atol.Drivers10.Fptr;
using KKMCommon.Messages;
using QRCoder;

namespace KKMLib.Logic
{
    internal class WindowsTextPrinter : ITextPrinter
    {
        /// <summary>
        /// One collected line: main text with its alignment, plus optional right text drawn flush
        /// right; Right maps to Far, Center to Center, and anything else to Near.
        /// </summary>
        private struct PrintLine
        {
            public string Text { get; set; }
            public string RightText { get; set; }
            public KKmPrintStringAlign Align { get; set; }
            public bool IsBold { get; set; }
            public bool IsLarge { get; set; }

            public StringAlignment StringAlignment =>
                Align == KKmPrintStringAlign.Center
                    ? StringAlignment.Center
                    : (Align == KKmPrintStringAlign.Right ? StringAlignment.Far : StringAlignment.Near);
        }

        /// <summary>
        /// Printable width in drawing units; CharsWidth is the character count above which left and
        /// right text no longer share one row.
        /// </summary>
        private const int PageWidth = 260;
        private const int CharsWidth = 40;
        private const string FontName = "MERCURY-114.1-TORNADO_V.3";

        private List<PrintLine> _Lines;

        public WindowsTextPrinter()
        {
        }

        public KKMLib.KKM.IKKMDriver GetDriver()
        {
            return null;
        }

        public void OpenCheck(KkmPrint task)
        {
            _Lines = new List<PrintLine>();
        }

        public void PrintLargeTextLeftAndRightThird(string a_left,String a_center, string a_right)
        {
            
        }

        public void PrintTextFixPositionFirstColumnBig(string a_left, string a_center, string a_right,
            bool a_bold = false)
        {
            
        }

        public void PrintTextFixPosition(string a_left, string a_center, string a_right, bool a_bold = false)
        {
            
        }

        public void CloseCheck(KkmPrint task)
        {
            // A new PrintDocument is built for each receipt and aimed at the printer name from the
            // task.
            var pd = new PrintDocument()
            {
                PrinterSettings =
                {
                    PrinterName = task.WinPrinterName
                }
            };
            // Nothing sets HasMorePages, so the whole receipt is drawn as a single page.
            pd.PrintPage += (o, e) =>
            {
                var currentY = 0;
                currentY = PrintHeader(e.Graphics, currentY);
                foreach (var l in _Lines)
                {
                    currentY += PrintLineItem(l, e.Graphics, currentY);
                }

                if (task.FD != null)
                {
                    currentY += PrintQRCode(task.FD, task.IsReturn, e.Graphics, currentY);
                }

                PrintFooter(e.Graphics, currentY);
            };
            pd.Print();
        }

        /// <summary>
        /// Draws one line in a 24-unit row for large text or a 12-unit row otherwise, and returns
        /// the height used. Right text shares the row unless the text, a space and the right text
        /// together exceed 40 characters. In that case the right text is split at its first space.
        /// Example: a 30-character left text with right text "123.00 x 2" gives 41, so "123.00"
        /// goes on row one and "x 2" on row two.
        /// </summary>
        private int PrintLineItem(PrintLine line, Graphics gfx, int currentY)
        {
            using var font = new Font(FontName, line.IsLarge ? 16 : 8, line.IsBold ? FontStyle.Bold : FontStyle.Regular);
            using var sf = new StringFormat()
            {
                Alignment = line.StringAlignment
            };
            var rect = new Rectangle(0, currentY, PageWidth, line.IsLarge ? 24 : 12);
            gfx.DrawString(line.Text, font, Brushes.Black, rect, sf);
            if (!string.IsNullOrEmpty(line.RightText))
            {
                sf.Alignment = StringAlignment.Far;
                if ((line.Text + " " + line.RightText).Length > CharsWidth)
                {
                    // With no space, IndexOf gives -1: nothing is drawn on the first row, and
                    // Substring(0) puts the whole right text on the second.
                    var spaceIndex = line.RightText.IndexOf(' ');
                    if (spaceIndex > 0)
                    {
                        gfx.DrawString(line.RightText.Substring(0, spaceIndex), font, Brushes.Black, rect, sf);
                    }
                    gfx.DrawString(line.RightText.Substring(spaceIndex+1), font, Brushes.Black,
                        new Rectangle(rect.X, rect.Y + rect.Height, rect.Width, rect.Height), sf);
                    return rect.Height * 2;
                }
                else
                {
                    // When the text fits, '=' characters in the right text are drawn as '≡'; the
                    // wrapped branch keeps them unchanged.
                    gfx.DrawString(line.RightText.Replace('=', '≡'), font, Brushes.Black, rect, sf);
                }
            }

            return rect.Height;
        }


        private int PrintQRCode(CheckFiscalData fd, bool isReturn, Graphics gfx, int currentY)
        {
           return 0;
        }

        /// <summary>
        /// Three centred lines and a black rule; each helper returns its height, so currentY keeps
        /// growing down the page.
        /// </summary>
        private int PrintHeader(Graphics gfx, int currentY)
        {
            currentY += PrintHeaderFooterLine(gfx, currentY, "ООО", true);
            currentY += PrintHeaderFooterLine(gfx, currentY, "\"Образцовая компания\"", false);
            currentY += PrintHeaderFooterLine(gfx, currentY, "ДОБРО ПОЖАЛОВАТЬ!", true);
            currentY += PrintHLine(gfx, currentY);
            return currentY;
        }

        private int PrintFooter(Graphics gfx, int currentY)
        {
            currentY += PrintHeaderFooterLine(gfx, currentY, "СПАСИБО", true);
            currentY += PrintHeaderFooterLine(gfx, currentY, "ЗА ПОКУПКУ!", true);
            currentY += PrintHLine(gfx, currentY, true);
            return currentY;
        }

        private int PrintHeaderFooterLine(Graphics gfx, int currentY, string text, bool isBold)
        {
            // Bold lines use a 10-point font in an 18-unit row, and regular lines an 8-point font
            // in a 14-unit row.
            using var font = new Font(FontName, isBold ? 10 : 8, isBold ? FontStyle.Bold : FontStyle.Regular);
            using var sf = new StringFormat()
            {
                Alignment = StringAlignment.Center
            };
            var rect = new Rectangle(0, currentY, PageWidth, isBold ? 18 : 14);
            gfx.DrawString(text, font, Brushes.Black, rect, sf);
            return rect.Height;
        }

        /// <summary>
        /// Draws a 1-unit rule but advances 5 units, leaving a gap below it; light draws the rule
        /// grey instead of black.
        /// </summary>
        private int PrintHLine(Graphics gfx, int currentY, bool light = false)
        {
            var rect = new Rectangle(0, currentY, PageWidth, 1);
            gfx.FillRectangle(light ? Brushes.LightGray : Brushes.Black, rect);
            return 5;
        }

        public void PrintLargeText(string text, KKmPrintStringAlign align)
        {
            _Lines.Add(new PrintLine()
            {
                Text = text,
                IsLarge = true,
                Align = align
            });
        }

        public void PrintLargeTextLeftAndRight(string left, string right)
        {
            _Lines.Add(new PrintLine()
            {
                Text = left,
                RightText = right,
                IsLarge = true,
                Align = KKmPrintStringAlign.Left
            });
        }

        public void PrintLeftAndRigth(String left, String right, Boolean spades = false)
        {
            // With spades set, a marker character is added at the start of the left text and at
            // the end of the right text.
            if (spades)
            {
                left = "Ќ" + left;
                right = right + "Ќ";
            }

            _Lines.Add(new PrintLine()
            {
                Text = left,
                RightText = right,
                Align = KKmPrintStringAlign.Left
            });
        }

        public void FillChar(char ch)
        {
            // Twenty copies of the character, centred, form a separator line.
            _Lines.Add(new PrintLine()
            {
                Text = new string(ch, 20),
                Align = KKmPrintStringAlign.Center
            });
        }

        public void PrintString(string text, KKmPrintStringAlign align = KKmPrintStringAlign.Left,
            bool bold = false, bool isLarge = false)
        {
            _Lines.Add(new PrintLine()
            {
                Text = text,
                Align = align,
                IsBold = bold,
                IsLarge = isLarge
            });
        }

        public void PrintQrCode(string qr)
        {
        }
    }
}
