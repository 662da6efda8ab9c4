/*
 * Serves the expenses-by-category route by rendering the shared CategoryReport component with its
 * Income parameter set to false.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lansanex.MyFinances.Maui.Pages.Reports
{
    [Route("/reports/expenses-by-category")]
    public class ExpensesByCategory : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers must remain fixed literals so Blazor can diff rerenders.
            builder.OpenComponent<CategoryReport>(0);
            builder.AddComponentParameter(1, "Income", false);
            builder.CloseComponent();
        }
    }
}
