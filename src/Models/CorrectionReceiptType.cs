namespace EvvoDex.Models;

/// <summary>Тип чека коррекции; возвраты — Код 3/4.</summary>
public enum CorrectionReceiptType
{
    Income = 1,
    Expense = 2,
    ReturnIncome = 3,
    ReturnExpense = 4
}
