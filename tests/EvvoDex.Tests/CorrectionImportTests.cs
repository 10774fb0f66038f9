using ClosedXML.Excel;
using EvvoDex.Models;
using EvvoDex.Services;
using Xunit;

namespace EvvoDex.Tests;

public class CorrectionImportTests
{
    private static string Template(Action<IXLWorksheet>? edit = null)
    {
        var path = TestEnvironment.TempFile(".xlsx");
        new CorrectionExcelTemplateService().CreateTemplate(path, "0000000001012345");
        using (var wb = new XLWorkbook(path))
        {
            var ws = wb.Worksheet(1);
            ws.Cell("C1").Value = "Кассир: Иванова А. А.";
            ws.Cell("D1").Value = "ИНН: 7701-234567";
            edit?.Invoke(ws);
            wb.Save();
        }
        return path;
    }

    [Fact]
    public void Template_ImportsFourDocumentsWithItemsAmountsAndCashier()
    {
        var result = new CorrectionExcelImportService().Import(Template(), "9999999999");

        Assert.Equal("0000000001012345", result.KktRegNumber);
        Assert.Equal(["1001", "1002", "1003", "1004"], result.Docs.Select(d => d.Id));
        Assert.All(result.Docs, d => Assert.True(d.IsValid, d.Error));
        Assert.Equal([2, 2, 2, 1], result.Docs.Select(d => d.Items.Count));
        Assert.Equal(Enumerable.Range(4, 7), result.Docs.SelectMany(d => d.Items).Select(i => i.ExcelRow));
        Assert.Equal([408m, 700m, 408m, 450m], result.Docs.Select(d => d.Amount));
        Assert.Equal([CorrectionReceiptType.Income, CorrectionReceiptType.Expense, CorrectionReceiptType.ReturnIncome, CorrectionReceiptType.ReturnExpense],
            result.Docs.Select(d => d.Request.ReceiptType));
        Assert.All(result.Docs, d => Assert.Equal(("Иванова А. А.", "7701234567", "Чеки_коррекции"), (d.Request.CashierName, d.Request.CashierInn, d.SheetName)));

        var second = result.Docs[1].Request;
        Assert.Equal((CorrectionCause.ByOrder, new DateTime(2026, 2, 5), "ПР-15/26", CorrectionPaymentType.Cash),
            (second.Cause, second.BaseDate, second.BaseNumber, second.PaymentType));
        Assert.Equal([CorrectionVat.Vat20, CorrectionVat.Vat22], second.Items.Select(i => i.Vat));
    }

    [Fact]
    public void UnreadableRows_MakeTheirDocumentAnError_OthersStayValid()
    {
        var result = new CorrectionExcelImportService().Import(Template(ws =>
        {
            ws.Cell("K5").Value = "13%";
            ws.Cell("B8").Value = "продажа";
            ws.Cell("K9").Value = "без НДС";
            ws.Cell("D1").Value = "";
        }), "5001007322");

        Assert.Equal("Строка 5: неизвестная ставка НДС «13%»", result.Docs[0].Error);
        Assert.Equal("Строка 8: неизвестный тип чека «продажа»", result.Docs[2].Error);
        Assert.True(result.Docs[1].IsValid);
        Assert.True(result.Docs[3].IsValid);
        Assert.Equal("5001007322", result.Docs[3].Request.CashierInn);
    }

    [Fact]
    public void WrongCashierInn_FailsTheSheet_AndHeadersOnlyFileIsEmpty()
    {
        var badInn = new CorrectionExcelImportService().Import(Template(ws => ws.Cell("D1").Value = "12345"));
        Assert.All(badInn.Docs, d => Assert.Contains("10 или 12 цифр", d.Error));

        var empty = new CorrectionExcelImportService().Import(Template(ws => ws.Range("A4:M10").Clear()));
        Assert.True(empty.IsEmpty);
        Assert.Equal("0000000001012345", empty.KktRegNumber);
    }

    [Fact]
    public void Archive_GivesPerMonthCountsAndSuccessSums()
    {
        var archive = new CorrectionSendArchiveService("EvvoDex-archive-" + Guid.NewGuid().ToString("N"));
        archive.Record("0000000001012345", "1001", CorrectionReceiptType.Income, 408m, CorrectionSendResult.Ok, "", new DateTime(2026, 11, 30, 23, 0, 0));
        archive.Record("0000000001012345", "1002", CorrectionReceiptType.Expense, 700m, CorrectionSendResult.Error, "Нет бумаги", new DateTime(2026, 11, 2));
        archive.Record("0000000001012345", "1003", CorrectionReceiptType.ReturnIncome, 408.5m, CorrectionSendResult.Ok, "", new DateTime(2026, 12, 1));

        var stats = archive.GetAllMonthlyStats();

        Assert.Equal(["2026-11", "2026-12"], stats.Select(s => s.Month));
        Assert.Equal((2, 1, 1, 408m), (stats[0].Documents, stats[0].Successes, stats[0].Errors, stats[0].SuccessAmount));
        Assert.Equal((1, 1, 0, 408.5m), (stats[1].Documents, stats[1].Successes, stats[1].Errors, stats[1].SuccessAmount));
    }
}
