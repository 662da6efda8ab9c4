/*
 * Builds a comparison key for names by trimming, lowercasing with the invariant culture,
 * decomposing accented letters and dropping the accent marks; Match compares two such keys.
 */
using System.Globalization;
using System.Text;

namespace Lansanex.MyFinances.Maui.Services;

/// <summary>
/// Normaliza nombres para comparar duplicados ("Genérico" == "generico").
/// Trim, minusculas y quita acentos.
/// </summary>
public static class NameNormalizer
{
    public static string Normalize(string? s)
    {
        // Null, empty and whitespace-only input all give an empty key, so Match(null, "  ") is
        // true.
        if (string.IsNullOrWhiteSpace(s))
        {
            return string.Empty;
        }

        var t = s.Trim().ToLowerInvariant();
        var formD = t.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(formD.Length);
        foreach (var c in formD)
        {
            // After FormD, "é" is "e" plus a combining accent, which is a NonSpacingMark, so "
            // Genérico" becomes "generico".
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    public static bool Match(string? a, string? b) => Normalize(a) == Normalize(b);
}
