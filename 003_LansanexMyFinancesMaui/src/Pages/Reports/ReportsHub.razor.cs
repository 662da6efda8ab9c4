/*
 * Code-behind for the reports hub page, holding only an injected NavigationManager.
 */
using Microsoft.AspNetCore.Components;

namespace Lansanex.MyFinances.Maui.Pages.Reports;

public partial class ReportsHub : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
}
