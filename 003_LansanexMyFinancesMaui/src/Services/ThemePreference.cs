/*
 * Lists the theme options: Auto, Light or Dark.
 */
namespace Lansanex.MyFinances.Maui.Services;

public enum ThemePreference
{
    Auto,
    Light,
    Dark
}
