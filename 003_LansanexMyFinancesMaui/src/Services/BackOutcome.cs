/*
 * Lists the two possible results of handling a back action.
 */
namespace Lansanex.MyFinances.Maui.Services;

public enum BackOutcome
{
    Handled,
    MoveToBackground
}
