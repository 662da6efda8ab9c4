/*
 * Keeps the light, dark or auto theme choice, saves it in AppPreferences and derives IsDark from
 * it, following the system theme when the choice is Auto. Changed fires after every real change of
 * preference and after a system theme switch that flips IsDark while Auto is selected.
 */
namespace Lansanex.MyFinances.Maui.Services;

public sealed class ThemeService
{
    private const string PrefKey = "themePreference";

    private ThemePreference _preference;

    public ThemePreference Preference => _preference;
    public bool IsDark { get; private set; }

    public event Action? Changed;

    public ThemeService()
    {
        // A missing or unreadable stored value falls back to Auto.
        if (!Enum.TryParse<ThemePreference>(AppPreferences.Get(PrefKey, nameof(ThemePreference.Auto)), out _preference))
            _preference = ThemePreference.Auto;

        RecomputeIsDark();

        if (Application.Current is not null)
            Application.Current.RequestedThemeChanged += OnSystemThemeChanged;
    }

    public void Set(ThemePreference preference)
    {
        // Setting the current preference again does nothing: nothing is saved and Changed does not
        // fire.
        if (_preference == preference) return;
        _preference = preference;
        AppPreferences.Set(PrefKey, preference.ToString());
        RecomputeIsDark();
        Changed?.Invoke();
    }

    public void Toggle() => Set(IsDark ? ThemePreference.Light : ThemePreference.Dark);

    private void OnSystemThemeChanged(object? sender, AppThemeChangedEventArgs e)
    {
        if (_preference != ThemePreference.Auto) return;
        var wasDark = IsDark;
        RecomputeIsDark();
        if (IsDark != wasDark) Changed?.Invoke();
    }

    private void RecomputeIsDark() => IsDark = _preference switch
    {
        ThemePreference.Light => false,
        ThemePreference.Dark => true,
        _ => Application.Current?.RequestedTheme == AppTheme.Dark
    };
}
