/*
 * Checks the category report's period presets end to end: CategoryReport.PresetRange turns a
 * preset name and an anchor day into a half-open range, and ReportService sums the ARS expenses
 * inside it.
 */
using Lansanex.MyFinances.Maui.Pages.Reports;
using Lansanex.MyFinances.Tests.Core;
using static Lansanex.MyFinances.Tests.Core.Books;

namespace Lansanex.MyFinances.Tests.Screens;

/// <summary>Issue 10: the category report's period presets (whole months up to the anchor; the year holds it), as CategoryReport hands them to ReportService.</summary>
public class ReportScreenTests
{
    [Fact]
    public async Task Category_report_presets_take_whole_months_around_the_anchor_month()
    {
        using var b = new Books();
        var bank = await b.AccountAsync("Banco", Ars);
        // The expenses are 1, 11, 21, 31 and 41 by index, so each total shows which days a preset
        // kept: "month" keeps only 31, "last3" adds the 21 from the year's first day (52), "last6"
        // reaches back to 1 and 11 (64), and "year" swaps those two for the 41 after the anchor
        // month (93).
        var days = new[] { new DateTime(2025, 10, 1), new DateTime(2025, 12, 31, 23, 59, 59), new DateTime(2026, 1, 1), new DateTime(2026, 3, 31, 23, 0, 0), new DateTime(2026, 4, 1) };
        for (var i = 0; i < days.Length; i++)
            await b.ExpenseAsync(bank, days[i], 1m + 10m * i);

        async Task<decimal> TotalAsync(string? preset)
        {
            var (from, toExclusive) = CategoryReport.PresetRange(preset, new DateTime(2026, 3, 17));
            return (await b.Reports.GetExpensesByCategoryAsync(from, toExclusive, Ars)).Categories.Sum(c => c.Amount);
        }

        Assert.Equal([31m, 52m, 64m, 93m], [await TotalAsync("month"), await TotalAsync("last3"), await TotalAsync("last6"), await TotalAsync("year")]);
    }
}
