namespace Lansanex.MyFinances.Maui.Services;

/// <summary>
/// How deep the current screen sits, used to decide what back navigation does.
/// </summary>
public enum ScreenLevel
{
    Root,
    Section,
    Detail,
    Form,
    Outside
}
