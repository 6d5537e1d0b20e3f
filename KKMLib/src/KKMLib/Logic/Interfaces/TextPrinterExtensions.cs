/*
 * Extension methods that build non-fiscal documents on an ITextPrinter: each public PrintCheck
 * method opens a document, prints lines, QR codes and separators, then closes it. Template
 * printing walks a tree of TermoRow objects. A row is printed once with the shared values, or,
 * when it has a LoopKey, once for each value dictionary stored under that key. Each row may hold
 * texts, tables, barcodes and child rows, which are printed recursively. IfAttribute conditions
 * only check that a key exists in SingleValues, so a value that is present but empty still passes.
 */
using System.Collections.Generic;
using KKMCommon.Messages;
using KKMLib.Printer;

namespace KKMLib.Logic;

/// <summary>
/// Печать многострочного текста и шаблонов бланков через ITextPrinter (на ККМ - строками нефискального документа)
/// </summary>
public static class TextPrinterExtensions
{
    public static void PrintTextMultiline(this ITextPrinter printer, string text, KKmPrintStringAlign align)
    {
        foreach (var line in text.Split('\n'))
        {
            printer.PrintString(line.TrimEnd('\r'), align);
        }
    }

    /// <summary>
    /// Нефискальный документ с текстом и, если задан, QR-кодом
    /// </summary>
    public static void PrintCheckMultiline(this ITextPrinter printer, string text, string qr = null)
    {
        printer.OpenCheck(null);
        printer.PrintTextMultiline(text ?? "", KKmPrintStringAlign.Left);
        if (!string.IsNullOrEmpty(qr))
        {
            printer.PrintQrCode(qr);
        }
        printer.CloseCheck(null);
    }

    /// <summary>
    /// Нефискальный документ: QR-код, его текст и строка под ним (ответ УТМ на чек ЕГАИС)
    /// </summary>
    public static void PrintCheckMultiline(this ITextPrinter printer, string qrText, string qrData, string line)
    {
        printer.OpenCheck(null);
        printer.PrintQrCode(qrData);
        printer.PrintTextMultiline(qrText ?? "", KKmPrintStringAlign.Center);
        printer.PrintTextMultiline(line ?? "", KKmPrintStringAlign.Center);
        printer.CloseCheck(null);
    }

    /// <summary>
    /// Нефискальный документ по шаблону бланка (BlankConfig) или термошаблону (TermoConfig)
    /// </summary>
    public static void PrintCheckMultilineTemplate<T>(this ITextPrinter printer, TemplateValues values, T template)
    {
        // Any T other than BlankConfig or TermoConfig gives null rows, which PrintRows treats as
        // empty, so an empty document is still opened and closed.
        var rows = template is BlankConfig blank ? blank.Rows : (template as TermoConfig)?.Rows;
        printer.OpenCheck(null);
        PrintRows(printer, rows, values);
        printer.CloseCheck(null);
    }

    private static void PrintRows(ITextPrinter printer, List<TermoRow> rows, TemplateValues values)
    {
        foreach (var row in rows ?? new List<TermoRow>())
        {
            if (row.LoopKey == null)
            {
                PrintRow(printer, row, values);
            }
            else if (values.RowsValues != null && values.RowsValues.TryGetValue(row.LoopKey, out var rowsValues))
            {
                // A loop row with no matching key prints nothing. Each iteration gets its own
                // SingleValues, while RowsValues and Barcode are carried over, so nested loops and
                // the default barcode still resolve.
                foreach (var rowValue in rowsValues)
                {
                    PrintRow(printer, row, new TemplateValues { SingleValues = rowValue, RowsValues = values.RowsValues, Barcode = values.Barcode });
                }
            }
            // The separator is also drawn for loop rows, once after all iterations, but its
            // condition is checked against the outer values.
            if (row.HrHeight > 0 && (string.IsNullOrEmpty(row.IfAttribute) || values.SingleValues.ContainsKey(row.IfAttribute)))
            {
                printer.FillChar('-');
            }
        }
    }

    private static void PrintRow(ITextPrinter printer, TermoRow row, TemplateValues values)
    {
        if (!string.IsNullOrEmpty(row.IfAttribute) && !values.SingleValues.ContainsKey(row.IfAttribute))
        {
            return;
        }

        var texts = new List<string>();
        var align = KKmPrintStringAlign.Left;
        var bold = false;
        foreach (var text in row.Texts)
        {
            if (!string.IsNullOrEmpty(text.IfAttribute) && !values.SingleValues.ContainsKey(text.IfAttribute))
            {
                continue;
            }
            // Literal Text takes precedence over Var; a missing or empty variable drops only that
            // piece.
            var txt = text.Text ?? (text.Var != null && values.SingleValues.TryGetValue(text.Var, out var value) ? value : null);
            if (string.IsNullOrEmpty(txt))
            {
                continue;
            }
            // Alignment is taken from the first printed piece only, while bold is set if any piece
            // is bold. The pieces are joined with spaces and then split again on line breaks.
            if (texts.Count == 0)
            {
                align = text.Allignment == "center" ? KKmPrintStringAlign.Center : (text.Allignment == "right" ? KKmPrintStringAlign.Right : KKmPrintStringAlign.Left);
            }
            bold |= text.IsBold;
            texts.Add(txt);
        }
        if (texts.Count > 0)
        {
            foreach (var line in string.Join(" ", texts).Split('\n'))
            {
                printer.PrintString(line.TrimEnd('\r'), align, bold);
            }
        }

        foreach (var table in row.Tables)
        {
            foreach (var tableRow in table.Rows)
            {
                var rowsValues = new List<Dictionary<string, string>> { values.SingleValues };
                // A looped table row is repeated for each dictionary under its Var and is skipped
                // if none exists; a plain table row is printed once with the current values. A
                // cell value found by Var wins over the cell's literal text.
                if (tableRow.Looped && (values.RowsValues == null || !values.RowsValues.TryGetValue(tableRow.Var, out rowsValues)))
                {
                    continue;
                }
                foreach (var rowValue in rowsValues)
                {
                    var cells = new List<string>();
                    foreach (var cell in tableRow.Cells)
                    {
                        cells.Add(cell.Var != null && rowValue.TryGetValue(cell.Var, out var cellValue) ? cellValue : cell.Text ?? "");
                    }
                    printer.PrintString(string.Join(" ", cells).Trim());
                }
            }
        }

        foreach (var barcode in row.Barcodes)
        {
            // A barcode with no VarName uses the document-wide Barcode value; any type other than
            // qr is printed as centred text.
            var data = barcode.VarName != null ? (values.SingleValues.TryGetValue(barcode.VarName, out var value) ? value : null) : values.Barcode;
            if (string.IsNullOrEmpty(data))
            {
                continue;
            }
            if (barcode.Type == "qr")
            {
                printer.PrintQrCode(data);
            }
            else
            {
                printer.PrintString(data, KKmPrintStringAlign.Center);
            }
        }

        // Child rows are printed after this row's own content, with the same values.
        PrintRows(printer, row.Rows, values);
    }
}
