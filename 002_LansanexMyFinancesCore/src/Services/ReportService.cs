namespace Lansanex.MyFinances.Core.Services;

/// <summary>
/// Un mes concreto: los ingresos y los egresos del período.
/// </summary>
public sealed record MonthlyIncomeExpense(int Year, int Month, decimal Income, decimal Expense)
{
    /// <summary>
    /// This is negative when expenses exceed income.
    /// </summary>
    public decimal Balance => Income - Expense;

    /// <summary>
    /// Es (ingresos - egresos) / ingresos, como fracción. Null cuando no hubo
    /// ingresos en el mes, porque no hay con qué comparar.
    /// </summary>
    public decimal? SavingsRate => Income == 0 ? null : Balance / Income;
}

public sealed record MonthlyIncomeExpenseResult(
    IReadOnlyList<MonthlyIncomeExpense> Months,
    int AccountsWithoutRate
);
