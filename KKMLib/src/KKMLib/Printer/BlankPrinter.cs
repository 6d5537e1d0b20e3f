/*
 * Prints a blank template with System.Drawing printing, laying rows out top to bottom and
 * splitting them across pages. Print sets a PrintPage handler that calls DrawRows with two
 * counters kept in the closure. Each page therefore resumes at the first unfinished template row
 * and, inside a looped row, at the first item not yet drawn. DrawRows stacks rows using the
 * heights DrawRow returns. DrawRow combines tables, texts and, when PrintLogo is on, barcodes and
 * images. The Width and Height fields are refreshed on each page and read by the drawing helpers.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using NLog;

namespace KKMLib.Printer
{
	public class BlankPrinter
	{
		private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Width of the printable area of the current page; horizontal rules are drawn across it.
		/// </summary>
		private float Width;
		/// <summary>
		/// Fixed page height limit of 1150. DrawString also uses it as the height of the layout box
		/// for wrapped text.
		/// </summary>
		private int Height;

		private readonly BarcodeHelper _BarcodeHelper;

		public BlankPrinter(BarcodeHelper barcodeHelper)
		{
			_BarcodeHelper = barcodeHelper;
		}

        public void Print(TemplateValues values, BlankConfig template, string printerName, string fileName)
        {
            var pd = new PrintDocument();

            if (values.SingleValues.ContainsKey("ORDER_ID"))
            {
                pd.DocumentName = values.SingleValues["ORDER_ID"] + ".xml";
            }

            pd.PrinterSettings.PrinterName = printerName;

            // Kept by the closure across PrintPage calls, so they carry the position from one page
            // to the next.
            int startRow = 0;
            int startLoopIndex = 0;

            pd.PrintPage += (o, e) =>
            {
                try
                {
                    var printArea = e.PageSettings.PrintableArea;
                    Width = printArea.Width;
                    Height = 1150;
                    // DrawRows returns false when the page filled before the template ended, which
                    // asks for another page.
                    e.HasMorePages = !DrawRows(e.Graphics, values, template, ref startRow, ref startLoopIndex);
                }
                catch (Exception ex)
                {
                    // After an exception HasMorePages keeps its default of false, so printing
                    // stops at this page.
                    KKMCommon.Models.LoggerModel.Create(LogLevel.Error, string.Format("Печать бланка - ошибка печати: {0} {1}", ex, ex.InnerException), "");
                }
            };

            pd.Print();

            // Queued for monitoring only after Print has returned.
            PrintQueueMonitoring.Instance.AddTask(fileName, printerName);
        }

        private void DrawPictures(Graphics grfx, TemplateValues values, TermoRow row, int currentY)
		{
			foreach (var barcode in row.Barcodes)
			{
				var w = barcode.Width > 0 ? barcode.Width : BarcodeHelper.WIDTH;
				var h = barcode.Height > 0 ? barcode.Height : BarcodeHelper.HEIGHT;

                // Rendered at twice the target size and drawn into a w by h rectangle, so the
                // image is scaled down by half.
                using var barcodeImg = _BarcodeHelper.GetBarcodeImage(values, w*2, h*2, 14, barcode.VarName, barcode.Type);
				if (barcodeImg != null)
				{
					grfx.DrawImage(barcodeImg, new Rectangle(barcode.X, currentY + barcode.Y, w, h));
				}
			}

			foreach (var picture in row.Pictures)
			{
				// Placeholder sources are replaced with the value's path on the template object
				// itself. Later drawing with the same template object sees the resolved path, not
				// the placeholder.
				if (picture.Source == "BRAND_LOGO_URL")
				{
					if (values.SingleValues.ContainsKey("BRAND_LOGO_URL"))
					{
						picture.Source = values.SingleValues["BRAND_LOGO_URL"];
					}
				}
                else if (picture.Source.StartsWith("CPRINT_"))
                {
                    if (values.SingleValues.ContainsKey(picture.Source))
                    {
                        picture.Source = values.SingleValues[picture.Source];
                    }
                }

				// A placeholder with no matching value keeps its name and is tried as a file path
				// below.
				if (picture.Source == "")
                {
                    continue;
                }

				try
				{
					// If loading fails with ArgumentException, the path is retried relative to the
					// application's base directory.
					using var img = new Bitmap(picture.Source);
					grfx.DrawImage(img, new Rectangle(picture.X, currentY + picture.Y, picture.Width, picture.Height));
				}
				catch (ArgumentException)
				{
					KKMCommon.Models.LoggerModel.Create(LogLevel.Warn, "Печать бланка - предупреждение, невозможно найти картинку, используя относительный путь: " + picture.Source + ", будет испсользован абсолютный путь", "");
					var realPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, picture.Source);
					try
					{
						using var img = new Bitmap(realPath);
						grfx.DrawImage(img, new Rectangle(picture.X, currentY + picture.Y, picture.Width, picture.Height));
					}
					catch (Exception ex1)
					{
                        KKMCommon.Models.LoggerModel.Create(LogLevel.Error, string.Format("Печать бланка - ошибка печати картинки: {0} {1}", realPath, ex1), "");
					}
				}
				catch (Exception ex2)
				{
					KKMCommon.Models.LoggerModel.Create(LogLevel.Error, string.Format("Печать бланка - ошибка печати картинки: {0} {1}", picture.Source, ex2), "");
					continue;
				}
			}
		}

		/// <summary>
		/// printedRows counts finished template rows. startLoopIndex counts items already drawn in
		/// the current looped row. Example: a looped row with 50 items that fills the page after
		/// item 30 leaves printedRows unchanged and startLoopIndex at 30. The next page skips back
		/// to that row and continues from item 31.
		/// </summary>
		private bool DrawRows(Graphics grfx, TemplateValues values, BlankConfig template, ref int printedRows, ref int startLoopIndex)
		{
			var nextY = 0;
			foreach (var templateRow in template.Rows.Skip(printedRows))
			{
				if (templateRow.LoopKey == null)
				{
					nextY += DrawRow(grfx, nextY, templateRow, values);
				}
				else
				{
					var rowsValues = values.RowsValues[templateRow.LoopKey];
					foreach (var rowValue in rowsValues.Skip(startLoopIndex))
					{
						nextY += DrawRow(grfx, nextY, templateRow, new TemplateValues() { SingleValues = rowValue });
						startLoopIndex++;

						// The check runs after drawing, so the item that crosses the limit is
						// still drawn on this page.
						if (nextY > Height)
						{
							return false;
						}
					}
				}

				// The rule is drawn under the row only when its IfAttribute is empty or present
				// among the values.
				if (templateRow.HrHeight > 0)
				{
					if (string.IsNullOrEmpty(templateRow.IfAttribute) ||
						values.SingleValues.ContainsKey(templateRow.IfAttribute))
					{
						grfx.FillRectangle(Brushes.Black,
							new RectangleF(0, nextY, Width, templateRow.HrHeight));
						nextY += (int)templateRow.HrHeight;
					}
				}

				printedRows++;
				// Reset so that the next looped row starts from its first item.
				startLoopIndex = 0;
				// A row without a loop always finishes on the current page even when it passes the
				// limit; the next page starts after it.
				if (nextY > Height)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Returns the height the row uses: the largest of row.Height, the tallest table and the
		/// bottom of each text. A text with MarginTop is placed below that running height. Example:
		/// Height 20 and a table of 60 put a text with MarginTop 5 at 65; if it needs 14 pixels,
		/// the row height becomes 79.
		/// </summary>
		private int DrawRow(Graphics grfx, int currentY, TermoRow row, TemplateValues vals)
		{
			// A row whose condition key is absent draws nothing and takes no height.
			if (!string.IsNullOrEmpty(row.IfAttribute) && !vals.SingleValues.ContainsKey(row.IfAttribute))
			{
				return 0;
			}

			var maxSize = row.Height;

			var maxTableSize = 0;
			if (row.Tables.Count > 0)
			{
				maxTableSize = row.Tables.Max(table => DrawTable(grfx, currentY, table, vals));
			}

			if (maxSize < maxTableSize)
			{
				maxSize = maxTableSize;
			}

			foreach (var text in row.Texts)
			{
				if (!string.IsNullOrEmpty(text.IfAttribute) && !vals.SingleValues.ContainsKey(text.IfAttribute))
				{
					continue;
				}

				var txt = "";
				// A literal Text takes precedence over Var; a text that ends up empty is skipped.
				if (text.Text != null)
				{
					txt = text.Text;
				}
				else if (text.Var != null && vals.SingleValues.ContainsKey(text.Var))
				{
					txt = vals.SingleValues[text.Var];
				}

				if (string.IsNullOrEmpty(txt))
				{
					continue;
				}

				var textY = text.MarginTop != null
					? (maxSize + text.MarginTop.Value)
					: text.Y;

				var usedY = DrawString(grfx, txt, text.X, currentY + textY, text.FontSize, IsBold(text, vals), text.Width, text.Allignment);
				if (usedY > 0 && usedY + textY > maxSize)
				{
					maxSize = usedY + textY;
				}
			}

			// Barcodes are drawn only inside this check too, not only pictures.
			if (AppSettings.GlobalParameters.PrintLogo)
			{
				DrawPictures(grfx, vals, row, currentY);
			}

			return maxSize;
		}

		/// <summary>
		/// A non-empty BoldIfAttribute overrides IsBold: the text is bold only when that key exists
		/// with a non-empty value.
		/// </summary>
		private bool IsBold(TermoRowText text, TemplateValues vals)
		{
			var isBold = text.IsBold;
			if (!string.IsNullOrEmpty(text.BoldIfAttribute))
			{
				isBold = vals.SingleValues.ContainsKey(text.BoldIfAttribute) &&
						 !string.IsNullOrEmpty(vals.SingleValues[text.BoldIfAttribute]);
			}

			return isBold;
		}

		/// <summary>
		/// Returns table.Y plus the heights of all its rows, which is the table's bottom relative
		/// to the row top. A table whose IfAttribute names an empty row collection draws nothing
		/// and returns table.Y.
		/// </summary>
		private int DrawTable(Graphics grfx, int y, Table table, TemplateValues values)
		{
			var lastY = table.Y;
			// table if
			if (!string.IsNullOrEmpty(table.IfAttribute) &&
				values.RowsValues[table.IfAttribute].Count == 0)
			{
                return lastY;
            }

            foreach (var row in table.Rows)
			{
				lastY += DrawTableRow(grfx, row, table.X, lastY + y, table.BorderWidth, values);
			}

			return lastY;
		}

		/// <summary>
		/// A looped row repeats its cells for each item in RowsValues[row.Var] and returns the
		/// larger of row.Size and the total height; 3 items of size 20 return 60. With no items
		/// nothing is drawn, but row.Size is still returned.
		/// </summary>
		private int DrawTableRow(Graphics grfx, TableRow row, int x, int y, int border, TemplateValues values)
		{
			using var borderBrush = new SolidBrush(Color.Black);
			var maxSize = row.Size;

			if (row.Looped)
			{
				var currY = y;
				foreach (var rowValue in values.RowsValues[row.Var])
				{
					var curX = x;
					foreach (var cell in row.Cells)
					{
						// A zero FontSize means half the row size. dy offsets the text both right
						// and down; for example, size 20 gives font 10 and an offset of 5.
						var fsize = (cell.FontSize == 0 ? row.Size / 2 : cell.FontSize);
                        var dy = (row.Size - fsize) / 2;

                        if (cell.Var != null && rowValue.ContainsKey(cell.Var))
						{
							DrawString(grfx, rowValue[cell.Var], curX + dy, currY + dy, fsize, cell.Bold, cell.Size, "left");
						}
						else
						{
							DrawString(grfx, cell.Text, curX + dy, currY + dy, fsize, cell.Bold, cell.Size, "left");
						}

						// Left and right borders of each cell, so neighbouring cells draw their
						// shared edge twice.
						grfx.FillRectangle(borderBrush, new Rectangle(curX, currY, border, row.Size));
						curX += cell.Size;
						grfx.FillRectangle(borderBrush, new Rectangle(curX, currY, border, row.Size));
					}

					// Top and bottom borders of each item row, spanning every cell.
					grfx.FillRectangle(borderBrush, new Rectangle(x, currY, curX - x, border));
					currY += row.Size;
					grfx.FillRectangle(borderBrush, new Rectangle(x, currY, curX - x, border));
				}

				if (maxSize < (currY - y))
				{
					maxSize = currY - y;
				}
			}
			else
			{
				var curX = x;
				foreach (var cell in row.Cells)
				{
                    var fsize = (cell.FontSize == 0 ? row.Size / 2 : cell.FontSize);
                    var dy = (row.Size - fsize) / 2;

                    if (cell.Var != null && values.SingleValues.ContainsKey(cell.Var))
					{
						DrawString(grfx, values.SingleValues[cell.Var], curX + dy, y + dy, fsize, cell.Bold, cell.Size, "left");
					}
					else
					{
						DrawString(grfx, cell.Text, curX + dy, y + dy, fsize, cell.Bold, cell.Size, "left");
					}

					grfx.FillRectangle(borderBrush, new Rectangle(curX, y, border, row.Size));
					curX += cell.Size;
					grfx.FillRectangle(borderBrush, new Rectangle(curX, y, border, row.Size));
				}

				grfx.FillRectangle(borderBrush, new Rectangle(x, y, curX - x, border));
				grfx.FillRectangle(borderBrush, new Rectangle(x, y + row.Size, curX - x, border));
			}

			return maxSize;
		}

		/// <summary>
		/// Returns the vertical space used. Unwrapped text (width 0) returns the font height;
		/// otherwise the height measured when wrapped to the width. An unknown alignment keeps left
		/// (Near) alignment.
		/// </summary>
		private int DrawString(Graphics grfx, string text, int x, int y, int fontSize, bool isBold, int width, string allignment)
		{
			var style = isBold ? FontStyle.Bold : FontStyle.Regular;
			using var font = new Font("Arial", fontSize, style);
			using var fontBrush = new SolidBrush(Color.Black);
			using var format = new StringFormat
			{
				LineAlignment = StringAlignment.Near,
				Alignment = StringAlignment.Near
			};

			if (allignment == "right")
			{
				format.Alignment = StringAlignment.Far;
			}
			else if (allignment == "left")
			{
				format.Alignment = StringAlignment.Near;
			}
			else if (allignment == "center")
			{
				format.Alignment = StringAlignment.Center;
			}

			if (width == 0)
			{
				grfx.DrawString(text, font, fontBrush, new PointF(x, y), format);
			}
			else
			{
				grfx.DrawString(text, font, fontBrush, new RectangleF(x, y, width, Height), format);
			}

			if (width == 0)
			{
				return font.Height;
			}

			var size = grfx.MeasureString(text, font, width);
			return (int)size.Height;
		}
	}
}
