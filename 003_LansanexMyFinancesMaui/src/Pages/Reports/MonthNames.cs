/*
 * Holds lowercase Spanish month names, with index 0 for January through 11 for December.
 */
namespace Lansanex.MyFinances.Maui.Pages.Reports;

internal static class MonthNames
{
    public static readonly string[] Spanish =
    [
        "enero", "febrero", "marzo", "abril", "mayo", "junio",
        "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre"
    ];
}
