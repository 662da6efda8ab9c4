/*
 * A Blazor component that renders an "add" menu, either as a small button or as a floating action
 * button fixed to the corner, whose items collect files from the camera, the gallery or the file
 * picker, or hand off to the parent for the inbox. Each file source ends in AddInputsAsync. It
 * raises the busy flag, runs the parent's Prepare delegate, asks for confirmation when the
 * prepared result reports a duplicate, and then passes the result to Add. While busy, the menu and
 * its activator render disabled, and the parent is told through BusyChanged. Errors from picking,
 * preparing or saving are caught and shown in a snackbar.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Maui.Services.Attachments;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace Lansanex.MyFinances.Maui.Shared.Attachments;

/// <summary>
/// Menú "Agregar" con cámara / galería / archivo / bandeja: prepara los archivos elegidos, avisa si ya están cargados y entrega el adjunto para guardarlo.
/// </summary>
public class AttachmentAddMenu : ComponentBase
{
    /// <summary>
    /// Caps how many photos one camera session in CaptureAsync can collect; the gallery and file
    /// sources are not limited here.
    /// </summary>
    private const int MaxFilesPerAttachment = 10;

    /// <summary>
    /// Used only to resolve the link to the record that already holds a duplicate.
    /// </summary>
    [Inject] private IUnitOfWork UnitOfWork { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    /// <summary>
    /// Supplies the camera, gallery and file sources; its static flags decide which menu items
    /// appear.
    /// </summary>
    [Inject] private AttachmentSourcePicker Picker { get; set; } = null!;

    /// <summary>Texto del botón cuando no se usa <see cref="Fab"/>.</summary>
    [Parameter] public string Label { get; set; } = "Agregar";
    /// <summary>Variante del botón cuando no se usa <see cref="Fab"/>.</summary>
    [Parameter] public Variant ButtonVariant { get; set; } = Variant.Outlined;

    /// <summary>Prepara el/los archivos elegidos.</summary>
    [Parameter, EditorRequired] public Func<IReadOnlyList<AttachmentInput>, Task<PreparedAttachment>> Prepare { get; set; } = null!;
    /// <summary>Guarda el adjunto preparado.</summary>
    [Parameter, EditorRequired] public Func<PreparedAttachment, Task> Add { get; set; } = null!;
    /// <summary>Elegir entre lo cargado sin vincular; sin manejador, no aparece la opción.</summary>
    [Parameter] public EventCallback OnPickFromInbox { get; set; }
    /// <summary>Tipo de lo que se está armando, para no ofrecer la ficha de un duplicado que ya está ahí.</summary>
    [Parameter] public AttachmentOwnerKind? CurrentOwnerKind { get; set; }
    /// <summary>Id de lo que se está armando, para no ofrecer la ficha de un duplicado que ya está ahí.</summary>
    [Parameter] public Guid? CurrentOwnerId { get; set; }
    /// <summary>Indica si el acceso a la ficha del otro comprobante se ofrece ante un duplicado.</summary>
    [Parameter] public bool AllowViewDuplicate { get; set; } = false;
    /// <summary>Acción flotante en vez de un <see cref="MudButton"/>.</summary>
    [Parameter] public bool Fab { get; set; }
    /// <summary>Avisa cuándo algo de esto está en curso.</summary>
    [Parameter] public EventCallback<bool> BusyChanged { get; set; }

    /// <summary>
    /// Set only through SetBusyAsync and read while rendering to disable the menu and its button,
    /// so a second add cannot start from this menu while one is running.
    /// </summary>
    private bool _busy;

    /// <summary>Prepara los archivos, confirma si hay un duplicado y entrega el adjunto para guardarlo.</summary>
    public async Task AddInputsAsync(IReadOnlyList<AttachmentInput> inputs)
    {
        // An empty list, from a capture cancelled before the first photo or a picker that returned
        // nothing, skips preparation and never toggles the busy state.
        if (inputs.Count == 0)
        {
            return;
        }

        // Busy is raised before Prepare so the UI is disabled during preparation. The finally
        // block clears it on success, on failure, and on the early return when a duplicate is
        // declined.
        await SetBusyAsync(true);
        try
        {
            var prepared = await Prepare(inputs);

            // A prompt appears only when Prepare reports a duplicate. Declining it returns without
            // calling Add.
            if (prepared.Duplicate is not null && !await ConfirmDuplicateAsync(prepared.Duplicate))
            {
                return;
            }

            await Add(prepared);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
        finally
        {
            await SetBusyAsync(false);
        }
    }

    /// <summary>Saca fotos una tras otra, preguntando si el comprobante tiene otra parte, hasta el máximo por comprobante.</summary>
    private async Task CaptureAsync()
    {
        var inputs = new List<AttachmentInput>();
        try
        {
            // The loop ends when a capture is cancelled (null), when the cap is reached, or when
            // the user picks "Listo".
            while (inputs.Count < MaxFilesPerAttachment)
            {
                var input = await Picker.CapturePhotoAsync();
                if (input is null)
                {
                    break;
                }

                inputs.Add(input);

                // After the tenth photo, the loop stops without offering "Sacar otra", because no
                // more photos would fit.
                if (inputs.Count == MaxFilesPerAttachment)
                {
                    break;
                }

                // After the first photo, the dialog asks whether the receipt has another part.
                // Later prompts show the running count, for example "Van 3 fotos en este
                // comprobante." after the third photo.
                var another = await DialogService.ShowMessageBoxAsync(
                    "Foto agregada",
                    inputs.Count == 1
                        ? "¿El comprobante tiene otra parte? (por ejemplo, un ticket largo)"
                        : $"Van {inputs.Count} fotos en este comprobante.",
                    yesText: "Sacar otra",
                    cancelText: "Listo");

                // The dialog returns bool?, and only an explicit true takes another photo. "Listo"
                // or dismissing the dialog ends the session.
                if (another != true)
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // A failure during capture is reported, but the photos taken before it still go on to
            // AddInputsAsync below.
            ShowError(ex);
        }

        await AddInputsAsync(inputs);
    }

    /// <summary>
    /// Wraps a multi-file source: a failure while picking is reported and stops the flow, otherwise
    /// the files go to AddInputsAsync.
    /// </summary>
    private async Task AddFromAsync(Func<Task<IReadOnlyList<AttachmentInput>>> pick)
    {
        IReadOnlyList<AttachmentInput> inputs;
        try
        {
            inputs = await pick();
        }
        catch (Exception ex)
        {
            ShowError(ex);
            return;
        }
        await AddInputsAsync(inputs);
    }

    /// <summary>Cuenta el duplicado con dónde está, en lenguaje de app. No ofrece el acceso a la ficha cuando ya está en lo que se está armando.</summary>
    private async Task<bool> ConfirmDuplicateAsync(DuplicateAttachment duplicate)
    {
        // The current owner exists only when both CurrentOwnerKind and CurrentOwnerId are set.
        AttachmentOwner? current = CurrentOwnerKind is { } kind && CurrentOwnerId is { } id ? new AttachmentOwner(kind, id) : null;
        // The duplicate's owner counts as "other" only when it differs from what is being built.
        // When they match, the dialog does not offer a link to the record already on screen.
        AttachmentOwner? other = duplicate.Owner is { } owner && owner != current ? owner : null;

        // Owned duplicates are described as being in this record or in another record of that
        // kind. A duplicate with no owner is described as being in the inbox.
        var where = duplicate.AttachmentId == Guid.Empty
            ? "entre los que acabás de agregar"
            : duplicate.Owner is { } attached
                ? other is null ? $"en {AttachmentOwnerUi.This(attached.Kind)}" : $"en {AttachmentOwnerUi.Other(attached.Kind)}"
                : "en la bandeja";

        // A link is built only when AllowViewDuplicate is set and the duplicate belongs to a
        // different owner. A null url hides the middle button.
        var url = AllowViewDuplicate && other is { } target ? await AttachmentOwnerUi.UrlAsync(UnitOfWork, target) : null;

        // The yes button ("Guardar de todas formas") returns true, the middle view button returns
        // false, and "Cancelar" returns null.
        var proceed = await DialogService.ShowMessageBoxAsync(
            "Este comprobante ya está cargado",
            $"Ese archivo ya está {where}.",
            "Guardar de todas formas",
            url is null ? null : AttachmentOwnerUi.ViewLabel(other!.Value.Kind),
            "Cancelar");

        // False can only mean "view the other record" when a link was offered. Navigating also
        // returns false, so the attachment is not saved.
        if (proceed == false && url is not null)
        {
            Navigation.NavigateTo(url, forceLoad: false);
        }

        // Cancelling or dismissing the dialog yields null, which counts as not saving.
        return proceed ?? false;
    }

    /// <summary>
    /// Stores the flag, tells the parent, and re-renders so the Disabled parameters pick up the new
    /// value.
    /// </summary>
    private async Task SetBusyAsync(bool busy)
    {
        _busy = busy;
        await BusyChanged.InvokeAsync(busy);
        StateHasChanged();
    }

    /// <summary>Muestra el mensaje de una validación tal cual; cualquier otra falla, con un prefijo generico para no inventar una causa.</summary>
    private void ShowError(Exception ex) => Snackbar.Add(
        ex is InvalidOperationException ? ex.Message : "No se pudo agregar: " + ex.Message,
        Severity.Error);

    /// <summary>
    /// Camera and gallery items appear only when the picker reports those capabilities. The file
    /// item always appears. The inbox item appears only when the parent has wired OnPickFromInbox.
    /// </summary>
    private RenderFragment MenuItems => builder =>
    {
        if (AttachmentSourcePicker.CanUseCamera)
        {
            // Each item keeps its own fixed sequence numbers, so render diffing stays consistent
            // when some items are left out.
            builder.OpenComponent<MudMenuItem>(0);
            builder.AddComponentParameter(1, nameof(MudMenuItem.Icon), Icons.Material.Filled.PhotoCamera);
            builder.AddComponentParameter(2, nameof(MudMenuItem.OnClick), EventCallback.Factory.Create<MouseEventArgs>(
                this, CaptureAsync));
            builder.AddAttribute(3, nameof(MudMenuItem.ChildContent), (RenderFragment)(text => text.AddContent(0, "Sacar foto")));
            builder.CloseComponent();
        }

        if (AttachmentSourcePicker.HasGallery)
        {
            builder.OpenComponent<MudMenuItem>(4);
            builder.AddComponentParameter(5, nameof(MudMenuItem.Icon), Icons.Material.Filled.PhotoLibrary);
            builder.AddComponentParameter(6, nameof(MudMenuItem.OnClick), EventCallback.Factory.Create<MouseEventArgs>(
                this, () => AddFromAsync(() => Picker.PickPhotosAsync())));
            builder.AddAttribute(7, nameof(MudMenuItem.ChildContent), (RenderFragment)(text => text.AddMarkupContent(0, "Elegir de la galería")));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudMenuItem>(8);
        builder.AddComponentParameter(9, nameof(MudMenuItem.Icon), Icons.Material.Filled.Description);
        builder.AddComponentParameter(10, nameof(MudMenuItem.OnClick), EventCallback.Factory.Create<MouseEventArgs>(
            this, () => AddFromAsync(() => Picker.PickFilesAsync())));
        builder.AddAttribute(11, nameof(MudMenuItem.ChildContent), (RenderFragment)(text => text.AddContent(0, "Elegir archivo")));
        builder.CloseComponent();

        if (OnPickFromInbox.HasDelegate)
        {
            builder.OpenComponent<MudMenuItem>(12);
            builder.AddComponentParameter(13, nameof(MudMenuItem.Icon), Icons.Material.Filled.Inbox);
            builder.AddComponentParameter(14, nameof(MudMenuItem.OnClick), EventCallback.Factory.Create<MouseEventArgs>(
                this, () => OnPickFromInbox.InvokeAsync()));
            builder.AddAttribute(15, nameof(MudMenuItem.ChildContent), (RenderFragment)(text => text.AddContent(0, "Desde la bandeja")));
            builder.CloseComponent();
        }
    };

    /// <summary>
    /// Both layouts disable the menu and its activator while busy, and the activator opens the menu
    /// through context.ToggleAsync.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Fab)
        {
            builder.AddMarkupContent(0, "<div class=\"fab-spacer\" aria-hidden=\"true\"></div>\n    ");
            // In Fab mode, the menu sits in a fixed bottom-right container and opens upward,
            // because it is anchored top-right and transformed from bottom-right.
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "style", "position:fixed; bottom:24px; right:24px; z-index:1000;");
            builder.OpenComponent<MudMenu>(3);
            builder.AddComponentParameter(4, "AnchorOrigin", Origin.TopRight);
            builder.AddComponentParameter(5, "TransformOrigin", Origin.BottomRight);
            builder.AddComponentParameter(6, "Disabled", _busy);
            builder.AddAttribute(7, "ActivatorContent", (RenderFragment<MenuContext>)(context => activator =>
            {
                activator.OpenComponent<MudFab>(8);
                activator.AddComponentParameter(9, "Color", Color.Primary);
                activator.AddComponentParameter(10, "StartIcon", Icons.Material.Filled.Add);
                activator.AddComponentParameter(11, "Disabled", _busy);
                activator.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, context.ToggleAsync));
                activator.CloseComponent();
            }));
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(menu => menu.AddContent(14, MenuItems)));
            builder.CloseComponent();
            builder.CloseElement();
            // Returning here ensures only one of the two layouts renders.
            return;
        }
        // In button mode, the menu opens downward from a small button that shows Label and uses
        // ButtonVariant.
        builder.OpenComponent<MudMenu>(15);
        builder.AddComponentParameter(16, "AnchorOrigin", Origin.BottomRight);
        builder.AddComponentParameter(17, "TransformOrigin", Origin.TopRight);
        builder.AddComponentParameter(18, "Disabled", _busy);
        builder.AddAttribute(19, "ActivatorContent", (RenderFragment<MenuContext>)(context => activator =>
        {
            activator.OpenComponent<MudButton>(20);
            activator.AddComponentParameter(21, "Size", Size.Small);
            activator.AddComponentParameter(22, "Variant", ButtonVariant);
            activator.AddComponentParameter(23, "StartIcon", Icons.Material.Filled.Add);
            activator.AddComponentParameter(24, "Disabled", _busy);
            activator.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, context.ToggleAsync));
            activator.AddAttribute(26, "ChildContent", (RenderFragment)(label => label.AddContent(27, Label)));
            activator.CloseComponent();
        }));
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(menu => menu.AddContent(29, MenuItems)));
        builder.CloseComponent();
    }
}
