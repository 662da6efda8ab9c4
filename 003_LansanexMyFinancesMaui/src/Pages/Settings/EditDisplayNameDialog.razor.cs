/*
 * Dialog that starts from CurrentName and either cancels or closes with the trimmed name as an Ok
 * result.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lansanex.MyFinances.Maui.Pages.Settings;

public partial class EditDisplayNameDialog : ComponentBase
{
    /// <summary>Nombre actual, recibido como parámetro del diálogo.</summary>
    [Parameter] public string CurrentName { get; set; } = string.Empty;

    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

    private string _name = string.Empty;

    protected override void OnInitialized()
    {
        _name = CurrentName;
    }

    private void Cancel()
    {
        MudDialog?.Cancel();
    }

    private void Save()
    {
        // The name is trimmed but not checked, so blank input closes with an empty string.
        MudDialog?.Close(DialogResult.Ok(_name.Trim()));
    }
}
