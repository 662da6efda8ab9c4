namespace Lansanex.MyFinances.Core.Services;

/// <summary>Net worth l'ultimo giorno di ciascun mese di un anno.</summary>
public sealed record MonthlyNetWorth(int Year, int Month, decimal Balance);

/// <summary>Importo totale in uscita per categoria.</summary>
public sealed record CategoryExpense(Guid? CategoryId, string? CategoryName, decimal Amount);

/// <summary>Net worth mensile: mesi + conti senza cambio.</summary>
public sealed record NetWorthResult(IReadOnlyList<MonthlyNetWorth> Months, int AccountsWithoutRate);

/// <summary>Totali in uscita per categoria + conti senza cambio.</summary>
public sealed record CategoryExpenseResult(IReadOnlyList<CategoryExpense> Categories, int AccountsWithoutRate);
