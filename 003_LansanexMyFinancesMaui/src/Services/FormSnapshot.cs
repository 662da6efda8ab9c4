/*
 * Builds a comparable string from form values, joined with "|", formatting them
 * culture-independently and turning nulls into empty strings.
 */
using System.Globalization;

namespace Lansanex.MyFinances.Maui.Services;

public static class FormSnapshot
{
    public static string Of(params object?[] values) =>
        string.Join("|", values.Select(v => v is IFormattable f
            ? f.ToString(null, CultureInfo.InvariantCulture)
            : v?.ToString() ?? ""));
}
