/*
 * Shows a modal month/year picker whose markup is built by hand in BuildRenderTree. _displayYear
 * starts at the year of CurrentMonth. The arrow buttons and the year grid change it, and
 * _showYearGrid decides whether the body shows a grid of years or a grid of months. Choosing a
 * month closes the cascaded dialog, which returns the first day of that month in _displayYear.
 * Each render compares against today's date, so the limits on future months and years follow the
 * clock.
 */
using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Maui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Color = MudBlazor.Color;

namespace Lansanex.MyFinances.Maui.Pages.Reports;

/// <summary>
/// Dialogo modal de seleccion mes/ano: avance/retroceso de ano con flechas, un grid
/// de meses, y un selector de ano (grid de anos) para navegar mas alla del rango
/// actual. Los meses futuros quedan deshabilitados (no se puede elegir un mes a venir).
/// </summary>
public class MonthYearPickerDialog : ComponentBase
{
    /// <summary>
    /// This is the dialog host's instance. SelectMonth uses it to close the dialog and return the
    /// chosen date to whoever opened it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    /// <summary>Mes/ano actualmente seleccionado, usado para resaltar la opcion activa.</summary>
    [Parameter] public DateTime CurrentMonth { get; set; }
    /// <summary>
    /// This is the year whose months are shown. After initialization it is kept apart from
    /// CurrentMonth, so browsing years does not change the highlighted selection. Only the right
    /// arrow is limited.
    /// </summary>
    private int _displayYear;
    /// <summary>
    /// When this is true, the body renders the year grid in place of the month grid.
    /// </summary>
    private bool _showYearGrid;
    /// <summary>
    /// Computed on each read, so a month boundary passed while the app runs is seen. Every month
    /// after this one is disabled, but the current month itself stays selectable.
    /// </summary>
    private static DateTime CurrentMonthStart => new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// Rango de anos mostrado en el selector: 12 anos terminando en el actual, para que
    /// el boton de ano siga funcionando como navegacion temporal (no un catalogo fijo).
    /// </summary>
    private static IEnumerable<int> YearOptions => Enumerable.Range(DateTime.Today.Year - 11, 12);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        // The sequence numbers are fixed literals. Blazor diffs renders by them, so each one must
        // stay the same for its source position.
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(2, "div");
            content.AddAttribute(3, "style", "min-width:280px;");

            content.OpenComponent<MudStack>(4);
            content.AddComponentParameter(5, "Row", true);
            content.AddComponentParameter(6, "AlignItems", AlignItems.Center);
            content.AddComponentParameter(7, "Justify", Justify.SpaceBetween);
            content.AddComponentParameter(8, "Class", "mb-3");
            content.AddAttribute(9, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudIconButton>(10);
                header.AddComponentParameter(11, "Icon", Icons.Material.Filled.ChevronLeft);
                header.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeYear(-1)));
                header.CloseComponent();

                header.OpenComponent<MudButton>(14);
                header.AddComponentParameter(15, "Variant", Variant.Text);
                header.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleYearGrid));
                header.AddComponentParameter(17, "EndIcon", _showYearGrid ? Icons.Material.Filled.ExpandLess : Icons.Material.Filled.ExpandMore);
                header.AddAttribute(18, "ChildContent", (RenderFragment)(label => label.AddContent(19, _displayYear)));
                header.CloseComponent();

                header.OpenComponent<MudIconButton>(21);
                header.AddComponentParameter(22, "Icon", Icons.Material.Filled.ChevronRight);
                header.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeYear(1)));
                // Forward navigation stops once the displayed year reaches the current year.
                header.AddComponentParameter(24, "Disabled", _displayYear >= DateTime.Today.Year);
                header.CloseComponent();
            }));
            content.CloseComponent();

            if (_showYearGrid)
            {
                content.OpenComponent<MudGrid>(25);
                content.AddComponentParameter(26, "Spacing", 2);
                content.AddAttribute(27, "ChildContent", (RenderFragment)(grid =>
                {
                    // YearOptions is re-evaluated on each render. With xs set to 4 in a 12-column
                    // grid, the 12 years appear as four rows of three.
                    foreach (var year in YearOptions)
                    {
                        // The click handler and the label fragment both capture this copy.
                        var y = year;
                        grid.OpenComponent<MudItem>(28);
                        grid.AddComponentParameter(29, "xs", 4);
                        grid.AddAttribute(30, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudButton>(31);
                            item.AddComponentParameter(32, "Variant", y == _displayYear ? Variant.Filled : Variant.Outlined);
                            item.AddComponentParameter(33, "Color", y == _displayYear ? Color.Primary : Color.Default);
                            item.AddComponentParameter(34, "Disabled", y > DateTime.Today.Year);
                            item.AddComponentParameter(35, "FullWidth", true);
                            item.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectYear(y)));
                            item.AddAttribute(37, "ChildContent", (RenderFragment)(text => text.AddContent(38, y)));
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();
                    }
                }));
                content.CloseComponent();
            }
            else
            {
                content.OpenComponent<MudGrid>(39);
                content.AddComponentParameter(40, "Spacing", 2);
                content.AddAttribute(41, "ChildContent", (RenderFragment)(grid =>
                {
                    for (var i = 1; i <= 12; i++)
                    {
                        // The copy is required because the for-loop variable is shared across
                        // iterations. Without it, every button's lambda would see i after the loop
                        // ends, which is 13, and new DateTime would throw.
                        var month = i;
                        // The highlight appears only when both the year and the month match
                        // CurrentMonth. Browsing to another year therefore shows no selected
                        // month.
                        var isSelected = _displayYear == CurrentMonth.Year && month == CurrentMonth.Month;
                        // This compares first-of-month dates. For example, if today is in March,
                        // April 1 of the same year is later than March 1 and is disabled. March 1
                        // equals March 1, so March stays selectable, and so does every month of
                        // earlier years.
                        var isFuture = new DateTime(_displayYear, month, 1) > CurrentMonthStart;
                        grid.OpenComponent<MudItem>(42);
                        grid.AddComponentParameter(43, "xs", 4);
                        grid.AddAttribute(44, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudButton>(45);
                            item.AddComponentParameter(46, "Variant", isSelected ? Variant.Filled : Variant.Outlined);
                            item.AddComponentParameter(47, "Color", isSelected ? Color.Primary : Color.Default);
                            item.AddComponentParameter(48, "Disabled", isFuture);
                            item.AddComponentParameter(49, "FullWidth", true);
                            item.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectMonth(month)));
                            // The label is the first three characters of the Spanish name, and
                            // month - 1 maps 1..12 onto the zero-based array. The slice throws for
                            // any name shorter than three characters.
                            item.AddAttribute(51, "ChildContent", (RenderFragment)(text => text.AddContent(52, MonthNames.Spanish[month - 1][..3])));
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();
                    }
                }));
                content.CloseComponent();
            }

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// This runs once, so a later change to the CurrentMonth parameter does not move _displayYear.
    /// </summary>
    protected override void OnInitialized() =>
        _displayYear = CurrentMonth.Year;
    private void ToggleYearGrid() => _showYearGrid = !_showYearGrid;
    private void ChangeYear(int delta) => _displayYear += delta;
    /// <summary>
    /// Picking a year also hides the year grid, which returns the user to the months of that year.
    /// </summary>
    private void SelectYear(int year)
    {
        _displayYear = year;
        _showYearGrid = false;
    }
    /// <summary>
    /// The result is always day 1 of the month, in whatever _displayYear held at the moment of the
    /// click.
    /// </summary>
    private void SelectMonth(int month) =>
        MudDialog.Close(DialogResult.Ok(new DateTime(_displayYear, month, 1)));
}
