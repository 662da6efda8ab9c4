using System.Globalization;
using Lansanex.MyFinances.Core.Entities;
using MudBlazor;

namespace Lansanex.MyFinances.Maui.Shared;

/// <summary>The icon and icon colour an institution is shown with.</summary>
public static class InstitutionHelper
{
    public static string DefaultIconPath => Icons.Material.Filled.AccountBalance;

    /// <summary>The institution's own icon (SVG markup), else one for its type.</summary>
    public static string ResolveIcon(Institution institution) =>
        !string.IsNullOrWhiteSpace(institution.Icon) && institution.Icon.TrimStart().StartsWith('<')
            ? institution.Icon
            : institution.Type switch
            {
                InstitutionType.VirtualWallet => Icons.Material.Filled.AccountBalanceWallet,
                InstitutionType.CryptoExchange => Icons.Material.Filled.CurrencyBitcoin,
                InstitutionType.Cash => Icons.Material.Filled.Payments,
                _ => DefaultIconPath,
            };

    /// <summary>White on dark backgrounds, near-black on light ones ("#RRGGBB").</summary>
    public static string GetIconForeColor(string bgHex)
    {
        var hex = bgHex.TrimStart('#');
        if (hex.Length < 6 || !int.TryParse(hex[..6], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            return "#FFFFFF";
        var luminance = 0.299 * (rgb >> 16 & 0xFF) + 0.587 * (rgb >> 8 & 0xFF) + 0.114 * (rgb & 0xFF);
        return luminance > 160 ? "#212121" : "#FFFFFF";
    }
}
