using Lansanex.MyFinances.Maui.Services.Attachments;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Maui.Devices;
using MudBlazor;

namespace Lansanex.MyFinances.Maui.Shared.Attachments;

/// <summary>
/// Zona para soltar archivos o hacer clic y elegirlos; solo se muestra en Windows.
/// </summary>
public class AttachmentDropZone : ComponentBase
{
    private const int MaxFilesPerAttachment = 10;
    private const long MaxFileSizeBytes = 40 * 1024 * 1024;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    /// <summary>Archivos leídos, para preparar.</summary>
    [Parameter, EditorRequired] public EventCallback<IReadOnlyList<AttachmentInput>> OnFiles { get; set; }
    /// <summary>Texto de la zona.</summary>
    [Parameter] public string Text { get; set; } = "Soltá acá";
    /// <summary>Deshabilita la zona.</summary>
    [Parameter] public bool Disabled { get; set; }
    /// <summary>Clases extra (ej. "att-drop-compact").</summary>
    [Parameter] public string? Class { get; set; }

    private async Task OnChangeAsync(InputFileChangeEventArgs e)
    {
        var inputs = new List<AttachmentInput>();
        try
        {
            // Checked before reading so an over-limit drop reports the limit instead of
            // GetMultipleFiles throwing its own error.
            if (e.FileCount > MaxFilesPerAttachment)
            {
                throw new InvalidOperationException(
                    $"Un comprobante admite hasta {MaxFilesPerAttachment} archivos.");
            }

            foreach (var browserFile in e.GetMultipleFiles(MaxFilesPerAttachment))
            {
                // Each stream is limited to 40 MB (40 × 1024 × 1024 = 41,943,040 bytes); a larger
                // file throws, and its error replaces the whole batch.
                await using var stream = browserFile.OpenReadStream(maxAllowedSize: MaxFileSizeBytes);
                inputs.Add(await AttachmentSourcePicker.ReadStreamAsync(browserFile.Name, stream));
            }
        }
        catch (Exception ex)
        {
            // Any failure drops every file already read, so a batch is added whole or not at all.
            Snackbar.Add(
                ex is InvalidOperationException ? ex.Message : "No se pudo agregar: " + ex.Message,
                Severity.Error);
            return;
        }

        await OnFiles.InvokeAsync(inputs);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Elsewhere nothing renders; the drop area exists only on Windows.
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            __builder.OpenElement(0, "label");
            __builder.AddAttribute(1, "class", "att-drop " + Class);
            __builder.AddAttribute(2, "title", "Soltá archivos acá o hacé clic para elegirlos");
            __builder.OpenComponent<MudBlazor.MudIcon>(3);
            __builder.AddComponentParameter(4, "Icon", Icons.Material.Filled.FileUpload);
            __builder.AddComponentParameter(5, "Size", MudBlazor.Size.Small);
            __builder.CloseComponent();
            __builder.AddMarkupContent(6, "\n        ");
            __builder.OpenElement(7, "span");
            __builder.AddContent(8, Text);
            __builder.CloseElement();
            __builder.AddMarkupContent(9, "\n        ");
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputFile>(10);
            __builder.AddComponentParameter(11, "OnChange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs>(this, OnChangeAsync));
            __builder.AddComponentParameter(12, "multiple", true);
            // The accept list only filters the browser's file dialog; dropped files are not
            // checked against it here.
            __builder.AddComponentParameter(13, "accept", "image/jpeg,image/png,image/heic,application/pdf");
            __builder.AddComponentParameter(14, "disabled", Disabled);
            __builder.CloseComponent();
            __builder.CloseElement();
        }
    }
}
