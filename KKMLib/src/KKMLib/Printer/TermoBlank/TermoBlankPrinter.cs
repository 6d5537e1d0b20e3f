/*
 * Prints a thermal blank by turning a termo template and its values into a flat list of printable
 * items, then laying them out top to bottom over as many pages as needed. GetPrintItems puts order
 * labels before the template rows and an optional barcode after them. DrawTemplateRows and DrawRow
 * expand looped and nested rows recursively. The PrintPage handler keeps its place between pages
 * in a captured index.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Drawing.Printing;

namespace KKMLib.Printer
{
    public class TermoBlankPrinter
    {
        private readonly BarcodeHelper _BarcodeHelper;

        public TermoBlankPrinter(BarcodeHelper barcodeHelper)
        {
            _BarcodeHelper = barcodeHelper;
        }

        public void Print(TemplateValues values, TermoConfig template, string printerName, string fileName,
            string documentName = null, FOKitchenOrderData orderData = null)
        {
            // The list is built once, so the height each item caches is reused when the handler
            // runs again for the next page.
            var items = GetPrintItems(values, template, orderData).ToArray();

            int startItem = 0;
            var document = new PrintDocument
            {
                    PrinterSettings = { PrinterName = printerName },
            };
            document.DocumentName = documentName ?? PrintQueueMonitoring.GetPrinterJobName(fileName);
            document.PrintPage += (o, e) =>
            {
                var margins = e.PageSettings.PrintableArea;
                // Falls back to the page bounds when the printer reports no printable area;
                // drawing always starts at y 0, not at the top of that area.
                if (margins.IsEmpty) margins = e.PageBounds;

                int currentY = 0;
                for (int index = startItem; index < items.Length; index++)
                {
                    var item = items[index];
                    int height = item.GetHeight(e.Graphics);
                    // The currentY > 0 test lets an item taller than the page print alone instead
                    // of being pushed to a new page forever. Example: a page height of 300 with
                    // items of 100, 150 and 100 puts the first two on page one (250) and the third
                    // on page two.
                    if (currentY + height > margins.Height && currentY > 0)
                    {
                        e.HasMorePages = true;
                        startItem = index;
                        return;
                    }

                    item.PageWidth = margins.Width;
                    item.Draw(e.Graphics, currentY);

                    currentY += height;
                }
                e.HasMorePages = false;
            };
            document.Print();

            // Queue monitoring is registered only when a file name was given, after Print has
            // returned.
            if (fileName != null)
            {
                PrintQueueMonitoring.Instance.AddTask(fileName, printerName);
            }
        }

        private IEnumerable<TermoBlankPrinterItem> GetPrintItems(TemplateValues values, TermoConfig template, FOKitchenOrderData orderData)
        {
            if (orderData != null && orderData.ReplaceBlank)
                yield return new AdvLabelTermoBlankPrinterItem("ЗАМЕНИТЬ БЛАНК");
            // The self-delivery label is drawn at x 130; the other labels start at the left edge.
            if (orderData != null && (orderData.IsSelfDelivery || orderData.IsJora))
            {
                if (orderData.IsSelfDelivery)
                    yield return new AdvLabelTermoBlankPrinterItem("С СОБОЙ", 130);
                if (orderData.IsJora)
                    yield return new AdvLabelTermoBlankPrinterItem("ЖОРА");
            }

            foreach (var item in DrawTemplateRows(values, template))
            {
                yield return item;
            }

            if (!string.IsNullOrEmpty(orderData?.Barcode))
                yield return new BarcodeTermoBlankPrinterItem(orderData.Barcode, _BarcodeHelper);
        }

        private IEnumerable<TermoBlankPrinterItem> DrawTemplateRows(TemplateValues values, TermoConfig template)
        {            
            foreach (var row in template.Rows)
            {
                if (!string.IsNullOrEmpty(row.IfAttribute) && !values.SingleValues.ContainsKey(row.IfAttribute)) continue;

                if (row.LoopKey != null)
                {
                    // Indexing throws KeyNotFoundException when RowsValues lacks the loop key; an
                    // empty list draws nothing for this row.
                    var valueRows = values.RowsValues[row.LoopKey];
                    for (int index = 0; index < valueRows.Count; index++)
                    {
                        // For three entries this yields two separators, one before the second
                        // entry and one before the third.
                        if (row.IsSeparator && index > 0)
                        {
                            yield return new RowsSeparatorTermoBlankPrinterItem();
                        }

                        var vals = valueRows[index];
                        foreach (var item in DrawRow(row, vals))
                            yield return item;
                    }
                }
                else
                {
                    foreach (var item in DrawRow(row, values.SingleValues))
                        yield return item;
                }
            }
        }

        private IEnumerable<TermoBlankPrinterItem> DrawRow(TermoRow row, Dictionary<string, string> vals)
        {
            if (row.Rows != null && row.Rows.Any())
            {
                foreach (var termoRow in row.Rows)
                {
                    if (string.IsNullOrEmpty(termoRow.IfAttribute) || (vals.ContainsKey(termoRow.IfAttribute) && !string.IsNullOrWhiteSpace(vals[termoRow.IfAttribute])))
                    {
                        foreach (var item in DrawRow(termoRow, vals))
                        {
                            yield return item;
                        }
                    }
                }
            }
            else
            {
                yield return new RowTermoBlankPrinterItem(row, vals);
            }
        }
    }
}
