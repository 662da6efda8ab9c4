/*
 * Lists the status values a listing can be filtered by, including All.
 */
namespace Lansanex.MyFinances.Maui.Services;

public enum StatusFilter
{
    All,
    Outstanding,
    Pending,
    Partial,
    Paid
}
