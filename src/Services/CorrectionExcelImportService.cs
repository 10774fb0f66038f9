/*
 * Reads a correction-receipt workbook into import results. Each worksheet supplies a registration
 * number, a cashier name and a cashier INN from its first-row cells, then data rows from row 4 up
 * to the first row whose columns A–K are all blank. Rows with the same ID in column A on one sheet
 * are merged into one document. Its header fields come from the document's first row, and its
 * items and amount grow row by row. Errors never stop the import: each document keeps only the
 * first error it meets, prefixed with the row number, and is still returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;
using EvvoDex.Models;

namespace EvvoDex.Services;

/// <summary>Результат чтения Excel-файла коррекций.</summary>
public sealed class CorrectionImportResult
{
    /// <summary>РНМ из B1 (первый лист, где он указан).</summary>
    public string KktRegNumber { get; set; } = "";
    /// <summary>
    /// Documents appear in sheet order, then in the order their first row appears. Documents with
    /// an error are included.
    /// </summary>
    public List<CorrectionImportDoc> Docs { get; } = new();
    /// <summary>В файле нет ни одной строки данных.</summary>
    public bool IsEmpty => Docs.Count == 0;
}

/// <summary>
/// Импорт чеков коррекции из файла в формате шаблона CorrectionExcelTemplateService: на каждом
/// листе B1 — РНМ, C1 — ФИО кассира, D1 — ИНН кассира, строка 3 — заголовки, с 4-й — данные до
/// первой пустой строки. Строки с одним ИД_Коррекции — один документ.
/// </summary>
public sealed class CorrectionExcelImportService
{
    /// <summary>
    /// Rows 1–3 hold the sheet header and the column titles, so data starts on row 4.
    /// </summary>
    private const int FirstDataRow = 4;
    /// <summary>
    /// Column K (VAT) is the last data column. A row counts as empty only when columns A through K
    /// are all blank.
    /// </summary>
    private const int LastDataColumn = 11;

    /// <param name="kktInn">ИНН пользователя ККТ — для пустой D1.</param>
    public CorrectionImportResult Import(string path, string? kktInn = null)
    {
        var result = new CorrectionImportResult();
        // The workbook stays open for the whole method and is disposed when Import returns.
        using var wb = new XLWorkbook(path);
        foreach (var ws in wb.Worksheets)
        {
            var rnm = ws.Cell(1, 2).GetFormattedString().Trim();
            // Only a non-empty B1 fills the number. An empty B1 leaves the field empty, so a later
            // sheet can still set it.
            if (result.KktRegNumber.Length == 0) result.KktRegNumber = rnm;

            var cashier = ws.Cell(CorrectionExcelTemplateService.CashierRow, CorrectionExcelTemplateService.CashierColumn).GetFormattedString().Trim();
            // The "Кассир:" prefix is removed without regard to case, so "Кассир: Name" and plain
            // "Name" give the same result.
            if (cashier.StartsWith("Кассир:", StringComparison.OrdinalIgnoreCase))
                cashier = cashier.Substring("Кассир:".Length).Trim();
            var innCell = ws.Cell(CorrectionExcelTemplateService.CashierRow, CorrectionExcelTemplateService.CashierInnColumn).GetFormattedString();
            // Every character that is not an ASCII digit is dropped, so "77 07-08" becomes
            // "770708".
            var cashierInn = new string(innCell.Where(char.IsAsciiDigit).ToArray());
            string? innError = null;
            // An empty cell falls back to kktInn, or to "" if that is null. A wrong length keeps
            // the digits but attaches the error to every new document on this sheet; for example
            // "12345" gives five digits and an error.
            if (cashierInn.Length == 0)
                cashierInn = kktInn ?? "";
            else if (cashierInn.Length is not (10 or 12))
                innError = $"ИНН кассира в D1 «{innCell.Trim()}» должен содержать 10 или 12 цифр";

            // Keys are per sheet, so the same ID on two sheets yields two documents.
            var docs = new Dictionary<string, CorrectionImportDoc>();
            // Reading stops at the first fully blank row, so rows after a gap are ignored.
            for (var row = FirstDataRow; !IsEmptyRow(ws, row); row++)
            {
                var id = ws.Cell(row, 1).GetFormattedString().Trim();
                // A row without an ID gets a key built from its row number, so it becomes its own
                // document and still reports an error.
                var key = id.Length > 0 ? id : "строка " + row;
                if (!docs.TryGetValue(key, out var doc))
                {
                    // The INN error set here wins over later row errors, because those are
                    // recorded only while Error is still null.
                    doc = new CorrectionImportDoc { Id = id, SheetName = ws.Name, Error = innError };
                    doc.Request.CashierName = cashier;
                    doc.Request.CashierInn = cashierInn;
                    docs.Add(key, doc);
                    result.Docs.Add(doc);
                }
                // Rows without an ID are not parsed at all.
                var error = id.Length == 0 ? "не указан ИД_Коррекции" : ReadRow(ws, row, doc);
                if (error != null && doc.Error == null)
                    doc.Error = $"Строка {row}: {error}";
            }
        }
        return result;
    }

    private static bool IsEmptyRow(IXLWorksheet ws, int row)
        => Enumerable.Range(1, LastDataColumn).All(c => string.IsNullOrWhiteSpace(ws.Cell(row, c).GetFormattedString()));

    /// <summary>Читает строку в документ; возвращает текст ошибки или null.</summary>
    private static string? ReadRow(IXLWorksheet ws, int row, CorrectionImportDoc doc)
    {
        // The item is added before any check. A row that fails validation therefore stays in
        // doc.Items without quantity, price or VAT, while request.Items receives only valid rows.
        var item = new CorrectionImportItem { ExcelRow = row, Name = Text(ws, row, 8) };
        doc.Items.Add(item);
        var request = doc.Request;

        // Поля документа берутся из его первой строки.
        if (doc.Items.Count == 1)
        {
            // Lowercasing makes "Приход" and "ПРИХОД" equivalent. Apart from case and outer
            // spaces, the text must match exactly.
            var type = Text(ws, row, 2).ToLowerInvariant();
            CorrectionReceiptType? receiptType = type switch
            {
                "приход" => CorrectionReceiptType.Income,
                "расход" => CorrectionReceiptType.Expense,
                "возврат прихода" => CorrectionReceiptType.ReturnIncome,
                "возврат расхода" => CorrectionReceiptType.ReturnExpense,
                _ => null
            };
            // A header error returns early, so the remaining header fields and the first row's
            // item values stay unset.
            if (receiptType == null) return $"неизвестный тип чека «{Text(ws, row, 2)}»";
            request.ReceiptType = receiptType.Value;

            var cause = Text(ws, row, 3).ToLowerInvariant();
            if (cause == "самостоятельно") request.Cause = CorrectionCause.Self;
            else if (cause == "по предписанию") request.Cause = CorrectionCause.ByOrder;
            else return $"неизвестный тип основания «{Text(ws, row, 3)}»";

            // A true date cell is used directly with its time dropped. Otherwise the text must be
            // exactly dd.MM.yyyy, so a day or month without a leading zero fails.
            var dateCell = ws.Cell(row, 4);
            if (dateCell.DataType == XLDataType.DateTime)
                request.BaseDate = dateCell.GetDateTime().Date;
            else if (DateTime.TryParseExact(Text(ws, row, 4), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var baseDate))
                request.BaseDate = baseDate;
            else
                return $"неверная дата основания «{Text(ws, row, 4)}» (нужно ДД.ММ.ГГГГ)";

            // The base number and description are free text and are not checked; empty values
            // pass.
            request.BaseNumber = Text(ws, row, 5);
            request.Description = Text(ws, row, 6);

            // Both short and long forms are accepted for cash and for cashless payment.
            var payment = Text(ws, row, 7).ToLowerInvariant();
            if (payment is "нал" or "наличные") request.PaymentType = CorrectionPaymentType.Cash;
            else if (payment is "безнал" or "безналичные") request.PaymentType = CorrectionPaymentType.Electronic;
            else return $"неизвестный тип оплаты «{Text(ws, row, 7)}»";
        }

        // Item checks run for every row, including the first row after its header fields.
        if (item.Name.Length == 0) return "не указано наименование";
        // Quantity must be strictly positive, while the price below may be zero.
        if (!TryNumber(ws.Cell(row, 9), out var quantity) || quantity <= 0) return $"неверное количество «{Text(ws, row, 9)}»";
        if (!TryNumber(ws.Cell(row, 10), out var price) || price < 0) return $"неверная цена «{Text(ws, row, 10)}»";
        // ParseVat lowercases the text, removes all spaces and trailing percent signs, then
        // matches a fixed list. "22 %" and "Без НДС" both match; any other text gives null.
        var vat = ParseVat(Text(ws, row, 11));
        if (vat == null) return $"неизвестная ставка НДС «{Text(ws, row, 11)}»";

        item.Quantity = quantity;
        item.Price = price;
        item.Vat = vat.Value;
        request.Items.Add(new CorrectionReceiptItem { Name = item.Name, Quantity = quantity, Price = price, Vat = vat.Value });
        // Each line is rounded to two decimals before it is added. For example, 3 × 33.335 =
        // 100.005 rounds to 100.00 under the default to-even rounding.
        doc.Amount += Math.Round(quantity * price, 2);
        return null;
    }

    private static string Text(IXLWorksheet ws, int row, int column) => ws.Cell(row, column).GetFormattedString().Trim();

    /// <summary>
    /// Number cells are read as double and converted to decimal. For text cells, spaces are removed
    /// and a comma becomes the decimal point, so "1 234,5" parses as 1234.5.
    /// </summary>
    private static bool TryNumber(IXLCell cell, out decimal value)
    {
        if (cell.DataType == XLDataType.Number)
        {
            value = (decimal)cell.GetDouble();
            return true;
        }
        var text = cell.GetFormattedString().Trim().Replace(" ", "").Replace(',', '.');
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>«22», «22%», «без НДС», «22/122» … — как в выпадающем списке шаблона.</summary>
    private static CorrectionVat? ParseVat(string text) => text.ToLowerInvariant().Replace(" ", "").TrimEnd('%') switch
    {
        "22" => CorrectionVat.Vat22,
        "20" => CorrectionVat.Vat20,
        "10" => CorrectionVat.Vat10,
        "7" => CorrectionVat.Vat7,
        "5" => CorrectionVat.Vat5,
        "0" => CorrectionVat.Vat0,
        "безндс" => CorrectionVat.NoVat,
        "22/122" => CorrectionVat.Vat22_122,
        "20/120" => CorrectionVat.Vat20_120,
        "10/110" => CorrectionVat.Vat10_110,
        "7/107" => CorrectionVat.Vat7_107,
        "5/105" => CorrectionVat.Vat5_105,
        _ => null
    };
}
