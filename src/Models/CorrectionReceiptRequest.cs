/*
 * Holds everything one correction receipt needs: the receipt type, the cause and base document,
 * the payment type, the cashier and the item lines with their VAT rates. The driver wrapper turns
 * these fields into driver parameters in that order when it opens, fills and closes the receipt.
 */
using System;
using System.Collections.Generic;

namespace EvvoDex.Models;

/// <summary>Основание коррекции (тег 1173).</summary>
public enum CorrectionCause
{
    Self,
    ByOrder
}

public enum CorrectionPaymentType
{
    Cash,
    Electronic
}

/// <summary>Ставка НДС позиции.</summary>
public enum CorrectionVat
{
    Vat22,
    Vat20,
    Vat10,
    Vat7,
    Vat5,
    Vat0,
    NoVat,
    Vat22_122,
    Vat20_120,
    Vat10_110,
    Vat7_107,
    Vat5_105
}

public sealed class CorrectionReceiptItem
{
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
    public CorrectionVat Vat { get; set; }
}

/// <summary>Всё, что нужно для одного чека коррекции.</summary>
public sealed class CorrectionReceiptRequest
{
    public CorrectionReceiptType ReceiptType { get; set; }
    public CorrectionCause Cause { get; set; }
    public DateTime BaseDate { get; set; }
    public string BaseNumber { get; set; } = "";
    public string Description { get; set; } = "";
    public CorrectionPaymentType PaymentType { get; set; }
    public List<CorrectionReceiptItem> Items { get; set; } = new();
    public string CashierName { get; set; } = "";
    public string CashierInn { get; set; } = "";
    /// <summary>
    /// When true, the driver wrapper leaves tag 1177 (Description) out when it opens the receipt,
    /// even if Description is filled.
    /// </summary>
    public bool IsFfd12OrHigher { get; set; }
}
