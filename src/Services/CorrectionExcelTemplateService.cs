/*
 * Builds and fills an Excel workbook of correction receipts with the ClosedXML library.
 * CreateTemplate writes a sample sheet: cashier register number in row 1, column headers in row 3,
 * and item rows from row 4 that share a correction ID. After sending, WriteResultsToFile opens an
 * existing file once and writes each document's status, with coloured fill and border, into column
 * 13 of every one of that document's item rows. If saving fails because the file is locked or not
 * writable, the results go to a tab-separated pending file under the user's application-data
 * folder, which ListPendingResults enumerates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using EvvoDex.Models;

namespace EvvoDex.Services;

/// <summary>
/// Excel-шаблон чеков коррекции: один лист «Чеки_коррекции».
///   строка 1: A1 «РНМ_ККТ:», B1 = регномер ККТ (статичный — задаётся при создании шаблона),
///             C1 = ФИО кассира, D1 = ИНН кассира.
///   строка 2: пустая.
///   строка 3: ЗАГОЛОВКИ колонок.
///   строка 4..: ДАННЫЕ (одна табличная часть на лист).
/// </summary>
public sealed class CorrectionExcelTemplateService
{
    /// <summary>
    /// Column 13 (M) is the last header, «Результат»; the template leaves it empty and
    /// WriteResultsToFile writes the send status there.
    /// </summary>
    public const int ResultColumnIndex = 13;
    /// <summary>
    /// Row 1, columns C and D hold one cashier name and one cashier INN that apply to the whole
    /// sheet.
    /// </summary>
    public const int CashierRow = 1;
    public const int CashierColumn = 3;
    public const int CashierInnColumn = 4;

    /// <summary>
    /// Palette for the template: blue for the register-number cell and the data headers, dark for
    /// the result header, light blue for accent fills and the alternating rows.
    /// </summary>
    private static readonly XLColor HeaderBlue = XLColor.FromHtml("#0D47A1");
    private static readonly XLColor HeaderDark = XLColor.FromHtml("#37474F");
    private static readonly XLColor AccentBlue = XLColor.FromHtml("#DBEAFE");
    private static readonly XLColor AccentBorder = XLColor.FromHtml("#90CAF9");
    private static readonly XLColor AltRowBlue = XLColor.FromHtml("#F0F7FF");

    /// <summary>
    /// Fill, text and border colours for a successful result cell; WriteResultsToFile uses only the
    /// fill and border.
    /// </summary>
    private static readonly XLColor OkFill = XLColor.FromHtml("#C8E6C9");
    private static readonly XLColor OkText = XLColor.FromHtml("#1B5E20");
    private static readonly XLColor OkBorder = XLColor.FromHtml("#81C784");

    /// <summary>
    /// Fill, text and border colours for a failed result cell; as with the success set, only the
    /// fill and border are used.
    /// </summary>
    private static readonly XLColor FailFill = XLColor.FromHtml("#FFCDD2");
    private static readonly XLColor FailText = XLColor.FromHtml("#B71C1C");
    private static readonly XLColor FailBorder = XLColor.FromHtml("#EF9A9A");

    /// <summary>
    /// Writes a new workbook to path, overwriting through SaveAs; kktRegNumber goes into B1 as
    /// given, an empty string by default.
    /// </summary>
    public void CreateTemplate(string path, string kktRegNumber = "")
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Чеки_коррекции");

        var labelA1 = ws.Cell(1, 1);
        labelA1.Value = "РНМ_ККТ:";
        labelA1.Style.Font.Bold = true;
        labelA1.Style.Font.FontSize = 12;
        labelA1.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        var regCell = ws.Cell(1, 2);
        regCell.Value = kktRegNumber;
        regCell.Style.Font.Bold = true;
        regCell.Style.Font.FontColor = HeaderBlue;
        regCell.Style.Font.FontSize = 12;
        regCell.Style.Fill.BackgroundColor = AccentBlue;
        regCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        regCell.Style.Border.OutsideBorderColor = AccentBorder;

        // C1: ФИО кассира — тег 1021 (54-ФЗ). Одно значение на ВСЕ документы листа
        // (кассир один). Префикс «Кассир: » не обязателен: парсер отбросит.
        var cashierHeader = ws.Cell(CashierRow, CashierColumn);
        cashierHeader.Style.Font.Bold = true;
        cashierHeader.Style.Font.FontColor = HeaderBlue;
        cashierHeader.Style.Font.FontSize = 12;
        cashierHeader.Style.Fill.BackgroundColor = AccentBlue;
        cashierHeader.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        cashierHeader.Style.Border.OutsideBorderColor = AccentBorder;
        cashierHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        try
        {
            // Excel notes are optional decoration: any exception from creating them is swallowed
            // and the template is still saved.
            cashierHeader.GetComment()
                .AddText("ФИО кассира — тег 1021 на чеке коррекции (54-ФЗ). Применяется ко всем коррекциям этого листа. Префикс «Кассир: » необязателен — будет автоматически отброшен при импорте.");
        }
        catch { /* примечание некритично */ }

        // D1: ИНН кассира — тег 1203 (54-ФЗ). Текстовый формат ячейки.
        var innHeader = ws.Cell(CashierRow, CashierInnColumn);
        // Text format "@" keeps the INN as typed, so Excel does not turn a 10- or 12-digit number
        // into a numeric value.
        innHeader.Style.NumberFormat.Format = "@";
        innHeader.Style.Font.Bold = true;
        innHeader.Style.Font.FontColor = HeaderBlue;
        innHeader.Style.Font.FontSize = 12;
        innHeader.Style.Fill.BackgroundColor = AccentBlue;
        innHeader.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        innHeader.Style.Border.OutsideBorderColor = AccentBorder;
        innHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        try
        {
            innHeader.GetComment()
                .AddText("ИНН кассира — тег 1203 на чеке коррекции (54-ФЗ). Допустимо 10 цифр (ИП/ЮЛ) или 12 цифр (физлицо). Префикс «ИНН: » и любые нецифры будут автоматически удалены при импорте. Если ячейка пустая — ИНН будет взят с ККТ (ИНН пользователя).");
        }
        catch { /* примечание некритично */ }

        string[] headers =
        [
            "ИД_Коррекции", "Тип_Чека", "Тип_Основания", "Дата_Основания", "Номер_Основания",
            "Описание", "Тип_Оплаты", "Наименование", "Количество", "Цена", "Ставка_НДС", "Сумма", "Результат"
        ];
        // Sample rows hold 11 values (columns A–K); column L is filled later with a formula and M
        // stays empty for results. Rows with the same ID form one correction document.
        object[][] dataRows =
        [
            new object[]
            {
                1001, "приход", "самостоятельно", "06.02.2026", "",
                "Коррекция по результатам сверки", "безнал", "Добобоны", 1, 239, "5"
            },
            new object[]
            {
                1001, "приход", "самостоятельно", "06.02.2026", "",
                "Коррекция по результатам сверки", "безнал", "Пирожное", 1, 169, "7"
            },
            new object[]
            {
                1002, "расход", "по предписанию", "05.02.2026", "ПР-15/26",
                "Коррекция по предписанию", "нал", "Услуга 1", 1, 450, "20"
            },
            new object[]
            {
                1002, "расход", "по предписанию", "05.02.2026", "ПР-15/26",
                "Коррекция по предписанию", "нал", "Услуга 2", 2, 125, "22"
            },
            new object[]
            {
                1003, "возврат прихода", "самостоятельно", "06.02.2026", "",
                "Коррекция возврата прихода", "безнал", "Добобоны", 1, 239, "5"
            },
            new object[]
            {
                1003, "возврат прихода", "самостоятельно", "06.02.2026", "",
                "Коррекция возврата прихода", "безнал", "Пирожное", 1, 169, "7"
            },
            new object[]
            {
                1004, "возврат расхода", "по предписанию", "05.02.2026", "ПР-15/26",
                "Коррекция возврата расхода", "нал", "Услуга 1", 1, 450, "20"
            }
        ];

        for (var c = 0; c < headers.Length; c++)
            ws.Cell(3, c + 1).Value = headers[c];
        // Columns 1–12 get the blue header style; the last header, «Результат» in column 13, is
        // styled separately in dark below.
        var headerRange = ws.Range(3, 1, 3, headers.Length - 1);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Font.FontColor = XLColor.White;
        headerRange.Style.Fill.BackgroundColor = HeaderBlue;
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        headerRange.Style.Border.OutsideBorderColor = AccentBorder;
        var resultHeader = ws.Cell(3, headers.Length);
        resultHeader.Style.Font.Bold = true;
        resultHeader.Style.Font.FontColor = XLColor.White;
        resultHeader.Style.Fill.BackgroundColor = HeaderDark;
        resultHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        resultHeader.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        resultHeader.Style.Border.OutsideBorderColor = AccentBorder;

        for (var i = 0; i < dataRows.Length; i++)
        {
            var row = 4 + i;
            var vals = dataRows[i];
            for (var c = 0; c < vals.Length; c++)
            {
                var cell = ws.Cell(row, c + 1);
                // ints and doubles are written as numbers, everything else as text, so VAT values
                // like "5" and dates like "06.02.2026" land as strings, not Excel numbers or
                // dates.
                if (vals[c] is int i32)
                    cell.Value = i32;
                else if (vals[c] is double dbl)
                    cell.Value = dbl;
                else
                    cell.Value = vals[c]?.ToString() ?? "";
            }
        }

        // With 7 sample rows the data spans rows 4 to 10.
        var lastDataRow = 3 + dataRows.Length;
        for (var r = 4; r <= lastDataRow; r++)
        {
            var row = ws.Range(r, 1, r, headers.Length);
            // Even rows are tinted: row 4 is light blue, row 5 white, row 6 light blue, and so on.
            row.Style.Fill.BackgroundColor = r % 2 == 0 ? AltRowBlue : XLColor.White;
            row.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            row.Style.Border.OutsideBorderColor = AccentBorder;

            // Column L (Сумма) is quantity × price; for row 7 (Услуга 2) that is I7*J7 = 2 × 125 =
            // 250.
            ws.Cell(r, 12).FormulaA1 = $"=I{r}*J{r}";
        }

        try
        {
            // The VAT dropdown covers K4:K1000, beyond the sample rows, so rows a user adds also
            // get it. Information style only warns, so other values can still be entered.
            var vatVal = ws.Range(4, 11, 1000, 11).CreateDataValidation();
            vatVal.List("\"22%,20%,10%,7%,5%,0%,без НДС,22/122,20/120,10/110,7/107,5/105\"");
            vatVal.InCellDropdown = true;
            vatVal.IgnoreBlanks = true;
            vatVal.ErrorStyle = XLErrorStyle.Information;
            vatVal.ErrorTitle = "Ставка НДС";
            vatVal.ErrorMessage = "Выберите одну из: 22%, 20%, 10%, 7%, 5%, 0%, без НДС. Ставки 22/122, 20/120, 10/110, 7/107, 5/105 — только для авансов.";
        }
        catch { /* без выпадающего списка */ }
        try
        {
            // Same approach for the receipt-type column B over rows 4–1000; a failure just leaves
            // the column without a dropdown.
            var typeVal = ws.Range(4, 2, 1000, 2).CreateDataValidation();
            typeVal.List("\"приход,расход,возврат прихода,возврат расхода\"");
            typeVal.InCellDropdown = true;
            typeVal.IgnoreBlanks = true;
            typeVal.ErrorStyle = XLErrorStyle.Information;
            typeVal.ErrorTitle = "Тип чека";
            typeVal.ErrorMessage = "Допустимо: приход, расход, возврат прихода, возврат расхода.";
        }
        catch { /* без выпадающего списка */ }

        // Auto-fit runs first; then column B is widened to at least 22 in case the register number
        // is short or empty.
        ws.Columns().AdjustToContents();
        // B1 регномер ККТ: колонка B не уже 22.
        ws.Column(2).Width = Math.Max(ws.Column(2).Width, 22);
        // Freezing three rows keeps the register-number row and the header row visible while
        // scrolling through data.
        ws.SheetView.FreezeRows(3);
        wb.SaveAs(path);
    }

    /// <summary>
    /// Пишет результаты отправки по всем коррекциям из одного файла в их листы
    /// (лист берётся из SheetName документа или defaultSheetName): строка коррекции → ячейка
    /// «Результат» в колонке 13, заливка+рамка ОК/ошибка. Файл открывается и сохраняется
    /// ОДИН раз на всю пачку, а не на каждый документ.
    /// </summary>
    public static WriteResultsReport WriteResultsToFile(
        string filePath,
        IEnumerable<DocResult> docs,
        string? defaultSheetName = null)
    {
        // An empty report with no errors means IsOk is true; a missing file or empty path returns
        // at once with one error and nothing written.
        var report = new WriteResultsReport();
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            report.Errors.Add($"Файл не найден: {filePath}");
            return report;
        }

        // A null sequence is treated as empty, and an empty batch returns without opening the
        // workbook.
        var entries = (docs ?? Enumerable.Empty<DocResult>()).ToList();
        if (entries.Count == 0)
            return report;

        try
        {
            using var wb = new XLWorkbook(filePath);

            // Documents are grouped by their own SheetName, or defaultSheetName when that is
            // blank, so each sheet is looked up once. Both blank gives the key "", which never
            // matches a sheet.
            foreach (var group in entries.GroupBy(d =>
                string.IsNullOrWhiteSpace(d.Doc.SheetName) ? defaultSheetName ?? "" : d.Doc.SheetName))
            {
                var sheetName = group.Key;
                IXLWorksheet? ws = null;
                if (!string.IsNullOrWhiteSpace(sheetName))
                    ws = wb.Worksheets.FirstOrDefault(w => string.Equals(w.Name, sheetName, StringComparison.OrdinalIgnoreCase));
                if (ws is null)
                {
                    // A missing sheet adds one error and counts all of its group's documents as
                    // skipped, so IsOk becomes false even if others were written.
                    report.Errors.Add($"Не найден лист «{sheetName}» — {group.Count()} документов пропущено.");
                    report.Skipped += group.Count();
                    continue;
                }

                foreach (var dr in group)
                {
                    var ok = dr.Result.IsSuccess();
                    var display = dr.Result.ToDisplay(dr.Message);
                    var statusFill = ok ? OkFill : FailFill;
                    var statusBorder = ok ? OkBorder : FailBorder;

                    // Every item row of the document gets the same status text and colour; Written
                    // counts documents, not rows.
                    foreach (var item in dr.Doc.Items)
                    {
                        var resultCell = ws.Cell(item.ExcelRow, ResultColumnIndex);
                        resultCell.Value = display;
                        resultCell.Style.Font.Bold = false;
                        resultCell.Style.Font.FontColor = XLColor.Black;
                        resultCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                        resultCell.Style.Fill.BackgroundColor = statusFill;
                        resultCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        resultCell.Style.Border.OutsideBorderColor = statusBorder;
                    }
                    report.Written++;
                }
                ws.Column(ResultColumnIndex).AdjustToContents();
            }

            // One save covers all groups; if anything throws before or during it, none of the
            // changes reach the file on disk.
            wb.Save();
        }
        catch (IOException ex)
        {
            // IO and access errors mark the file as locked and dump the whole batch to a pending
            // file, including documents whose sheets were missing.
            report.FileLocked = true;
            report.Errors.Add($"Файл занят (открыт в Excel): {ex.Message}");
            TrySavePending(filePath, entries);
        }
        catch (UnauthorizedAccessException ex)
        {
            report.FileLocked = true;
            report.Errors.Add($"Нет прав на запись в файл: {ex.Message}");
            TrySavePending(filePath, entries);
        }
        catch (Exception ex)
        {
            // Any other exception is only reported; no pending file is written for it.
            report.Errors.Add($"WriteResultsToFile EX: {ex.Message}");
        }
        return report;
    }

    // ---- Legacy single-doc overload (для обратной совместимости).

    [Obsolete("Используйте WriteResultsToFile(... IEnumerable<DocResult> ...)")]
    public static void WriteResultToFile(
        string filePath,
        CorrectionImportDoc doc,
        bool success,
        string message,
        string? sheetName = null)
    {
        // Maps the bool to Ok or Error and delegates; the report from the batch method is
        // discarded, so this overload gives the caller no feedback.
        var dr = new DocResult(doc, success ? CorrectionSendResult.Ok : CorrectionSendResult.Error, message);
        WriteResultsToFile(filePath, new[] { dr }, sheetName);
    }

    // ----------------------------------------------------------------------
    // Очередь для Excel write: при блокировке файла результаты сохраняются
    // в pending-файл в папке приложения.
    // ----------------------------------------------------------------------

    private static string GetPendingDir()
    {
        // Resolves to <AppData>/EvvoDex/pending-results; CreateDirectory does nothing if the
        // folder already exists, so every call can create it safely.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EvvoDex", "pending-results");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Writes a tab-separated file: a FILE line with the target path, a STAMP line, then one DOC
    /// line per document with ID, sheet, result token, message and amount. Any exception is
    /// swallowed, so a failure here leaves no trace.
    /// </summary>
    private static void TrySavePending(string filePath, IEnumerable<DocResult> docs)
    {
        try
        {
            var dir = GetPendingDir();
            // Millisecond timestamp plus a value derived from the path keeps names distinct for
            // batches saved in the same folder.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmssfff");
            var name = $"pending-{stamp}-{Math.Abs(filePath.GetHashCode())}.txt";
            var lines = new List<string> { "FILE\t" + filePath, "STAMP\t" + stamp };
            foreach (var d in docs)
                lines.Add(string.Join("\t", "DOC", d.Doc.Id ?? "", d.Doc.SheetName ?? "",
                    d.Result.ToToken(), Sanitize(d.Message),
                    d.Doc.Amount.ToString("0.00", CultureInfo.InvariantCulture)));
            File.WriteAllLines(Path.Combine(dir, name), lines, System.Text.Encoding.UTF8);
        }
        catch { /* best effort */ }
    }

    public static IReadOnlyList<string> ListPendingResults()
    {
        // Names start with pending- followed by the timestamp, so sorting the paths puts files in
        // save order; any error yields an empty list.
        try { return Directory.GetFiles(GetPendingDir(), "pending-*.txt").OrderBy(x => x).ToArray(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Replaces CR, LF and tab with spaces so a message cannot break a line or field of the pending
    /// file: "Ошибка\r\nФН" becomes "Ошибка  ФН".
    /// </summary>
    private static string Sanitize(string? s) =>
        (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();

    /// <summary>Заполняет строку коррекции.</summary>
    private static void WriteDataRow(IXLWorksheet ws, int row,
        int id, string type, string cause, string date, string baseNum,
        string desc, string payment, string name, int qty, decimal price,
        string vat)
    {
        // Columns 1–11 follow the template header order from ИД_Коррекции to Ставка_НДС; Сумма and
        // Результат are not touched.
        ws.Cell(row, 1).Value = id;
        ws.Cell(row, 2).Value = type;
        ws.Cell(row, 3).Value = cause;
        ws.Cell(row, 4).Value = date;
        ws.Cell(row, 5).Value = baseNum;
        ws.Cell(row, 6).Value = desc;
        ws.Cell(row, 7).Value = payment;
        ws.Cell(row, 8).Value = name;
        ws.Cell(row, 9).Value = qty;
        ws.Cell(row, 10).Value = price;
        ws.Cell(row, 11).Value = vat;
    }

    /// <summary>
    /// Pairs a document with its send result and message; a null message is stored as an empty
    /// string, so ToDisplay and Sanitize always receive text.
    /// </summary>
    public sealed class DocResult
    {
        public CorrectionImportDoc Doc { get; }
        public CorrectionSendResult Result { get; }
        public string Message { get; }
        public DocResult(CorrectionImportDoc doc, CorrectionSendResult result, string message)
        {
            Doc = doc;
            Result = result;
            Message = message ?? string.Empty;
        }
    }

    /// <summary>
    /// Tallies one batch write. IsOk is true only when the file was not locked and no error was
    /// recorded, which includes missing sheets.
    /// </summary>
    public sealed class WriteResultsReport
    {
        public int Written { get; set; }
        public int Skipped { get; set; }
        public bool FileLocked { get; set; }
        public List<string> Errors { get; } = new();
        public bool IsOk => !FileLocked && Errors.Count == 0;
    }
}
