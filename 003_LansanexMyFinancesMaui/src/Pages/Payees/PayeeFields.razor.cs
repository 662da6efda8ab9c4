using Microsoft.AspNetCore.Components;

namespace Lansanex.MyFinances.Maui.Pages.Payees;

public partial class PayeeFields
{
    /// <summary>
    /// Edited in place: every field change writes straight into this model, with no local copy.
    /// </summary>
    [Parameter, EditorRequired] public PayeeEditModel Model { get; set; } = null!;
    [Parameter] public bool CollapseExtras { get; set; } = false;
    /// <summary>
    /// Read only once, in OnInitialized; later changes do not reopen or close the extras.
    /// </summary>
    [Parameter] public bool ExpandExtras { get; set; }= false;
    /// <summary>The type select is disabled (a caller that needs a fixed type).</summary>
    [Parameter] public bool LockType { get; set; }

    bool _showExtras;

    protected override void OnInitialized() => _showExtras = ExpandExtras;
}
