using System.Collections.Generic;

namespace EvvoDex.Models;

/// <summary>Одна коррекция из Excel: строки с одним ИД_Коррекции.</summary>
public sealed class CorrectionImportDoc
{
    public string? Id { get; set; }
    public string? SheetName { get; set; }
    public List<CorrectionImportItem> Items { get; } = new();
    public decimal Amount { get; set; }
    /// <summary>Что нужно для чека (заполнено импортом).</summary>
    public CorrectionReceiptRequest Request { get; } = new();
    /// <summary>Ошибка чтения строк документа; такой документ не отправляется.</summary>
    public string? Error { get; set; }
    public bool IsValid => Error == null;
}

public sealed class CorrectionImportItem
{
    public int ExcelRow { get; set; }
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
    public CorrectionVat Vat { get; set; }
}
