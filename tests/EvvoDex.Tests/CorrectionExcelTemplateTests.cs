using ClosedXML.Excel;
using EvvoDex.Models;
using EvvoDex.Services;
using Xunit;
using static EvvoDex.Services.CorrectionExcelTemplateService;

namespace EvvoDex.Tests;

public class CorrectionExcelTemplateTests
{
    private const string Rnm = "0000000001012345";

    private static CorrectionImportDoc Doc(string id, string sheet, params int[] rows)
    {
        var doc = new CorrectionImportDoc { Id = id, SheetName = sheet, Amount = 100m };
        foreach (var r in rows) doc.Items.Add(new CorrectionImportItem { ExcelRow = r, Name = "x" });
        return doc;
    }

    [Fact]
    public void CreateTemplate_WritesRegisterNumberHeadersSamplesAndFormula()
    {
        var path = TestEnvironment.TempFile(".xlsx");
        new CorrectionExcelTemplateService().CreateTemplate(path, Rnm);

        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheet("Чеки_коррекции");
        Assert.Equal(Rnm, ws.Cell("B1").GetString());
        Assert.Equal(13, ws.Row(3).CellsUsed().Count());
        Assert.Equal("ИД_Коррекции", ws.Cell(3, 1).GetString());
        Assert.Equal("Результат", ws.Cell(3, ResultColumnIndex).GetString());
        Assert.Equal(7, Enumerable.Range(4, 10).Count(r => !ws.Cell(r, 1).IsEmpty()));
        Assert.Equal("I7*J7", ws.Cell("L7").FormulaA1);
    }

    [Fact]
    public void WriteResults_MarksEveryItemRow_CountsWrittenAndSkipped()
    {
        var path = TestEnvironment.TempFile(".xlsx");
        new CorrectionExcelTemplateService().CreateTemplate(path, Rnm);
        var docs = new[]
        {
            new DocResult(Doc("1001", "Чеки_коррекции", 4, 5), CorrectionSendResult.Ok, ""),
            new DocResult(Doc("1002", "Чеки_коррекции", 6, 7), CorrectionSendResult.Error, "Нет бумаги (код 44)"),
            new DocResult(Doc("9", "Нет_такого", 8), CorrectionSendResult.Ok, ""),
        };

        var report = WriteResultsToFile(path, docs);

        Assert.Equal(2, report.Written);
        Assert.Equal(1, report.Skipped);
        Assert.False(report.FileLocked);
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheet(1);
        Assert.Equal(CorrectionSendResult.Ok.ToDisplay(""), ws.Cell(5, ResultColumnIndex).GetString());
        Assert.Equal(ws.Cell(6, ResultColumnIndex).GetString(), ws.Cell(7, ResultColumnIndex).GetString());
        Assert.Contains("Нет бумаги (код 44)", ws.Cell(7, ResultColumnIndex).GetString());
        Assert.True(ws.Cell(8, ResultColumnIndex).IsEmpty());
    }

    [Fact]
    public void WriteResults_LockedFile_QueuesPendingFile()
    {
        var path = TestEnvironment.TempFile(".xlsx");
        new CorrectionExcelTemplateService().CreateTemplate(path, Rnm);
        var before = ListPendingResults();

        WriteResultsReport report;
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            report = WriteResultsToFile(path, [
                new DocResult(Doc("1001", "Чеки_коррекции", 4), CorrectionSendResult.Ok, ""),
                new DocResult(Doc("1002", "Чеки_коррекции", 6), CorrectionSendResult.Error, "сбой\nпечати")]);

        Assert.True(report.FileLocked);
        var added = Assert.Single(ListPendingResults().Except(before));
        var lines = File.ReadAllLines(added);
        Assert.Equal("FILE\t" + path, lines[0]);
        Assert.Equal(2, lines.Count(l => l.StartsWith("DOC\t")));
        Assert.Contains("DOC\t1002\tЧеки_коррекции\tERROR\tсбой печати\t100.00", lines);
    }
}
