/*
 * A Blazor component that, on the WinUI platform only, renders a label wrapping an InputFile for
 * JPEG, PNG, HEIC and PDF files; clicking the label opens the file picker. When files are chosen,
 * OnChangeAsync reads each one through AttachmentSourcePicker.ReadStreamAsync and passes the whole
 * list to the parent through OnFiles. Any failure shows a snackbar and passes nothing on.
 */
using Lansanex.MyFinances.Maui.Services.Attachments;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Maui.Devices;
using MudBlazor;
using Size = MudBlazor.Size;

namespace Lansanex.MyFinances.Maui.Shared.Attachments;

/// <summary>
/// Zona para soltar archivos o hacer clic y elegirlos; solo se muestra en Windows.
/// </summary>
public class AttachmentDropZone : ComponentBase
{
    private const int MaxFilesPerAttachment = 10;
    /// <summary>
    /// Per-file limit of 40 MiB (41,943,040 bytes), passed to OpenReadStream.
    /// </summary>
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
            // Too many files are rejected up front with an InvalidOperationException, so its
            // message is shown as written rather than with the generic prefix.
            if (e.FileCount > MaxFilesPerAttachment)
            {
                throw new InvalidOperationException(
                    $"Un comprobante admite hasta {MaxFilesPerAttachment} archivos.");
            }

            foreach (var browserFile in e.GetMultipleFiles(MaxFilesPerAttachment))
            {
                // await using disposes each file's stream after it is read and before the next
                // file is opened.
                await using var stream = browserFile.OpenReadStream(maxAllowedSize: MaxFileSizeBytes);
                inputs.Add(await AttachmentSourcePicker.ReadStreamAsync(browserFile.Name, stream));
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add(
                ex is InvalidOperationException ? ex.Message : "No se pudo agregar: " + ex.Message,
                Severity.Error);
            // A failure discards any files already read, so the parent never receives a partial
            // list.
            return;
        }

        // If no files were chosen, the parent receives an empty list.
        await OnFiles.InvokeAsync(inputs);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // On every other platform, the component renders nothing.
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            builder.OpenElement(0, "label");
            // Class is appended after the fixed class, so a null Class leaves just "att-drop ".
            builder.AddAttribute(1, "class", "att-drop " + Class);
            builder.AddAttribute(2, "title", "Soltá archivos acá o hacé clic para elegirlos");
            builder.OpenComponent<MudIcon>(3);
            builder.AddComponentParameter(4, "Icon", Icons.Material.Filled.FileUpload);
            builder.AddComponentParameter(5, "Size", Size.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(6, "\n        ");
            builder.OpenElement(7, "span");
            builder.AddContent(8, Text);
            builder.CloseElement();
            builder.AddMarkupContent(9, "\n        ");
            builder.OpenComponent<InputFile>(10);
            builder.AddComponentParameter(11, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnChangeAsync));
            builder.AddComponentParameter(12, "multiple", true);
            builder.AddComponentParameter(13, "accept", "image/jpeg,image/png,image/heic,application/pdf");
            builder.AddComponentParameter(14, "disabled", Disabled);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }
}
