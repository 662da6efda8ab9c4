using MudBlazor;

namespace Lansanex.MyFinances.Maui.Services;

/// <summary>
/// Unique source of the app's <see cref="MudTheme"/> palette.
/// </summary>
public static class AppPalette {
    /// <summary>
    /// A single shared instance; changing its palettes at run time affects every component that
    /// uses it.
    /// </summary>
    public static readonly MudTheme Instance = new() {
        PaletteLight = new PaletteLight {
            Primary            = "#0D9488",
            PrimaryContrastText= "#FFFFFF",
            Secondary          = "#6E6E78",   // neutral grey
        },
        PaletteDark = new PaletteDark {
            Primary            = "#14B8A6",
            PrimaryContrastText= "#FFFFFF",
            Secondary          = "#B5B5BF",   // grey for dark surfaces
        },
    };
}
