/*
 * Renders a purchase's attachment section: a header with a title, the attachment count and an
 * "add" menu; a progress bar while busy; thumbnail buttons in the editor's groups; a drop zone on
 * Windows; and a viewer for the selected entry. All entry state lives in a
 * PurchaseAttachmentsEditor built in OnInitialized. Camera, gallery, file and drop inputs all go
 * through AddAsync, which prepares them, asks about duplicates, adds them, raises OnChanged and
 * refreshes thumbnails; inbox picks are linked directly instead. Loading runs in
 * OnParametersSetAsync only when the purchase id changes, and thumbnails load in the render after
 * that. Parents call SaveAsync and ReloadAsync and read Signature, which all need the editor, so
 * they must come after initialization.
 */
using Lansanex.MyFinances.Core.Constants;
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
/// The markup is built by hand in BuildRenderTree, so each sequence number is a fixed position the
/// renderer uses to diff frames between renders.
/// </summary>
public class PurchaseAttachments : ComponentBase
{
    /// <summary>
    /// Passed to the editor's LoadAsync, with null passed through as is. ConfirmDuplicateAsync
    /// compares against it to tell "this purchase" from "another purchase", and a new value
    /// triggers a reload.
    /// </summary>
    [Parameter]
    public Guid? PurchaseId { get; set; }

    /// <summary>
    /// Copied into the editor only once, in OnInitialized, so later changes are not forwarded to
    /// it; it is also read directly to hide the "view purchase" option for duplicates.
    /// </summary>
    [Parameter]
    public bool Deferred { get; set; }

    /// <summary>
    /// Raised after each successful add, after each inbox link and whenever the viewer reports a
    /// change.
    /// </summary>
    [Parameter]
    public EventCallback OnChanged { get; set; }

    [Parameter]
    public Typo TitleTypo { get; set; } = Typo.h6;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private IDialogService DialogService { get; set; } = null!;

    [Inject]
    private AttachmentSourcePicker Picker { get; set; } = null!;

    [Inject]
    private AttachmentFileCache FileCache { get; set; } = null!;

    [Inject]
    private AttachmentCaptureService Capture { get; set; } = null!;

    [Inject]
    private AttachmentService AttachmentService { get; set; } = null!;

    /// <summary>
    /// Assigned in OnInitialized and null before then, so Signature, SaveAsync and ReloadAsync must
    /// not be used before the component has initialized.
    /// </summary>
    private PurchaseAttachmentsEditor _editor = null!;

    // Windows tiene explorador de archivos y arrastrar y soltar; los dispositivos tienen cámara y galería
    private static bool IsWindows
        => DeviceInfo.Platform == DevicePlatform.WinUI;

    public string? Signature => _editor.Signature;

    /// <summary>
    /// The id comes from the caller instead of from PurchaseId.
    /// </summary>
    public Task SaveAsync(Guid purchaseId) => _editor.SaveAsync(purchaseId);

    /// <summary>
    /// Reloads even when PurchaseId has not changed, skipping the guard in OnParametersSetAsync. It
    /// renders the entries first and loads thumbnails after, so the list shows without waiting for
    /// the previews.
    /// </summary>
    public async Task ReloadAsync()
    {
        await _editor.LoadAsync(PurchaseId);
        StateHasChanged();
        await LoadThumbnailsAsync();
    }

    /// <summary>
    /// The viewer is rendered as a sibling after the root div closes, not inside the section.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "att-section");

        builder.OpenComponent<MudStack>(2);
        builder.AddComponentParameter(3, "Row", true);
        builder.AddComponentParameter(4, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(5, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)BuildHeader);
        builder.CloseComponent();

        if (_busy)
        {
            builder.OpenComponent<MudProgressLinear>(48);
            builder.AddComponentParameter(49, "Indeterminate", true);
            builder.AddComponentParameter(50, "Color", Color.Primary);
            builder.AddComponentParameter(51, "Class", "my-2");
            builder.CloseComponent();
        }

        // The container is kept on Windows even with no entries because the drop zone lives inside
        // it.
        if (_editor.Entries.Count > 0 || IsWindows)
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "att-thumbs mt-2");
            // Each pair holds an entry and its position in Entries. That position is what Open and
            // the Selected flag compare against _viewerIndex.
            foreach (IReadOnlyList<(int, AttachmentEntry)> group in _editor.Groups)
            {
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "att-group");
                foreach ((int index, AttachmentEntry entry) in group)
                {
                    builder.OpenElement(56, "button");
                    builder.AddAttribute(57, "type", "button");
                    builder.AddAttribute(58, "class", "att-thumb-button");
                    // The deconstructed index is a fresh variable in each iteration, so each
                    // button's lambda opens its own entry.
                    builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(index)));
                    builder.AddAttribute(60, "title", entry.FileName);
                    builder.OpenComponent<AttachmentThumbnail>(61);
                    builder.AddComponentParameter(62, "ContentType", entry.ContentType);
                    builder.AddComponentParameter(63, "Thumbnail", entry.Thumbnail);
                    builder.AddComponentParameter(64, "State", entry.State);
                    builder.AddComponentParameter(65, "Selected", _viewerOpen && _viewerIndex == index);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            if (IsWindows)
            {
                // Clicking the label activates the nested file input, so the same area serves for
                // dropping files and for picking them.
                builder.OpenElement(66, "label");
                builder.AddAttribute(67, "class", "att-drop");
                builder.AddAttribute(68, "title", "Soltá archivos acá o hacé clic para elegirlos");
                builder.OpenComponent<MudIcon>(69);
                builder.AddComponentParameter(70, "Icon", Icons.Material.Filled.FileUpload);
                builder.AddComponentParameter(71, "Size", Size.Small);
                builder.CloseComponent();
                builder.AddMarkupContent(73, "<span>Soltá acá</span>");
                builder.OpenComponent<InputFile>(74);
                builder.AddComponentParameter(75, "OnChange",
                    EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnDroppedAsync));
                builder.AddComponentParameter(76, "multiple", true);
                builder.AddComponentParameter(77, "accept", "image/jpeg,image/png,image/heic,application/pdf");
                // Disabling the input while busy stops a second batch from starting while AddAsync
                // is still running.
                builder.AddComponentParameter(78, "disabled", _busy);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Even with _viewerOpen set, the viewer disappears once the editor has no entries.
        if (_viewerOpen && _editor.Entries.Count > 0)
        {
            builder.OpenComponent<AttachmentViewer>(79);
            builder.AddComponentParameter(80, "Editor", _editor);
            builder.AddComponentParameter(81, "StartIndex", _viewerIndex);
            builder.AddComponentParameter(82, "OnClose", EventCallback.Factory.Create(this, CloseViewer));
            builder.AddComponentParameter(83, "OnChanged", EventCallback.Factory.Create(this, OnEditorChangedAsync));
            // The key changes only in Open, so edits made inside the viewer keep the same viewer
            // instance.
            builder.SetKey(_viewerKey);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// For example, with 3 attachments the title reads "Comprobantes (3)"; with zero it has no
    /// suffix.
    /// </summary>
    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(7);
        builder.AddComponentParameter(8, "Typo", TitleTypo);
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(10, "Comprobantes");
            title.AddContent(11, _editor.AttachmentCount > 0 ? $" ({_editor.AttachmentCount})" : "");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudMenu>(13);
        builder.AddComponentParameter(14, "AnchorOrigin", Origin.BottomRight);
        builder.AddComponentParameter(15, "TransformOrigin", Origin.TopRight);
        // The menu and its activator button are both disabled while an add is in progress.
        builder.AddComponentParameter(16, "Disabled", _busy);
        builder.AddComponentParameter(17, "ActivatorContent", (RenderFragment<MenuContext>)(context => activator =>
        {
            activator.OpenComponent<MudButton>(18);
            activator.AddComponentParameter(19, "Size", Size.Small);
            activator.AddComponentParameter(20, "Variant", Variant.Outlined);
            activator.AddComponentParameter(21, "StartIcon", Icons.Material.Filled.Add);
            activator.AddComponentParameter(22, "Disabled", _busy);
            activator.AddComponentParameter(23, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, args => context.ToggleAsync(args)));
            activator.AddComponentParameter(24, "ChildContent", (RenderFragment)(label => label.AddContent(25, "Agregar")));
            activator.CloseComponent();
        }));
        builder.AddComponentParameter(26, "ChildContent", (RenderFragment)BuildMenuItems);
        builder.CloseComponent();
    }

    /// <summary>
    /// Camera and gallery items depend on static capability flags of the picker; the file and inbox
    /// items are always offered.
    /// </summary>
    private void BuildMenuItems(RenderTreeBuilder builder)
    {
        if (AttachmentSourcePicker.CanUseCamera)
        {
            builder.OpenComponent<MudMenuItem>(27);
            builder.AddComponentParameter(28, "Icon", Icons.Material.Filled.PhotoCamera);
            builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CaptureAsync));
            builder.AddComponentParameter(30, "ChildContent", (RenderFragment)(text => text.AddContent(31, "Sacar foto")));
            builder.CloseComponent();
        }

        if (AttachmentSourcePicker.HasGallery)
        {
            builder.OpenComponent<MudMenuItem>(32);
            builder.AddComponentParameter(33, "Icon", Icons.Material.Filled.PhotoLibrary);
            builder.AddComponentParameter(34, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => AddFromAsync(Picker.PickPhotosAsync)));
            builder.AddComponentParameter(35, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(36, "Elegir de la galería")));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudMenuItem>(37);
        builder.AddComponentParameter(38, "Icon", Icons.Material.Filled.Description);
        builder.AddComponentParameter(39, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => AddFromAsync(Picker.PickFilesAsync)));
        builder.AddComponentParameter(40, "ChildContent", (RenderFragment)(text => text.AddContent(41, "Elegir archivo")));
        builder.CloseComponent();

        builder.OpenComponent<MudMenuItem>(43);
        builder.AddComponentParameter(44, "Icon", Icons.Material.Filled.Inbox);
        builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddFromInboxAsync));
        builder.AddComponentParameter(46, "ChildContent", (RenderFragment)(text => text.AddContent(47, "Desde la bandeja")));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Deferred is read only here, so the editor keeps the value the component had at
        // initialization.
        _editor = new PurchaseAttachmentsEditor(AttachmentService, Capture, FileCache)
        {
            Deferred = Deferred,
        };
    }

    /// <summary>
    /// Needed along with _loadedPurchaseId: on the first pass with a null PurchaseId, null == null
    /// would otherwise skip the first load.
    /// </summary>
    private bool _loaded;
    private Guid? _loadedPurchaseId;
    // Set when a load finishes; the render that follows loads that load's thumbnails.
    private bool _thumbnailsPending;

    protected override async Task OnParametersSetAsync()
    {
        // La página vuelve a llamar esto con los mismos valores en cada marcado: recargar pisaría
        // las entradas sin guardar con el estado de la base
        if (_loaded && _loadedPurchaseId == PurchaseId)
        {
            return;
        }
        _loaded = true;
        _loadedPurchaseId = PurchaseId;
        await _editor.LoadAsync(PurchaseId);
        // The render that follows this method sees the flag in OnAfterRenderAsync.
        _thumbnailsPending = true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Thumbnails load only after the render that follows a finished load, so the section shows
        // before any preview work starts, and a load that ends after the first render gets them too.
        if (_thumbnailsPending)
        {
            // Cleared before awaiting, so a render caused by thumbnail progress does not start a
            // second pass.
            _thumbnailsPending = false;
            await LoadThumbnailsAsync();
        }
    }

    /// <summary>
    /// The editor's progress callback goes through InvokeAsync, so each update re-renders on the
    /// component's dispatcher whatever thread raises it.
    /// </summary>
    private Task LoadThumbnailsAsync() => _editor.LoadThumbnailsAsync(() => InvokeAsync(StateHasChanged));

    // Un mismo visor reutilizado de una miniatura a otra no repinta: la recarga en cada cambio
    private Guid _viewerKey = Guid.NewGuid();

    /// <summary>
    /// Set only by AddAsync. It shows the progress bar and disables the menu and the drop input.
    /// </summary>
    private bool _busy;

    private bool _viewerOpen;

    private int _viewerIndex;

    private void Open(int index)
    {
        // Cerrar el visor arrastrando deja la miniatura activa: el mismo clic la cierra en vez de dejar la ventana oculta
        if (_viewerOpen && _viewerIndex == index)
        {
            CloseViewer();
            return;
        }

        _viewerIndex = index;
        // A new key on every open, including a switch between thumbnails, gives a fresh viewer
        // that starts at StartIndex.
        _viewerKey = Guid.NewGuid();
        _viewerOpen = true;
    }

    private void CloseViewer() => _viewerOpen = false;

    private async Task OnEditorChangedAsync()
    {
        // Keeps the index inside the list after a removal: at index 4 with only 3 entries left, it
        // becomes 2; with none left it becomes 0 and the viewer hides itself.
        _viewerIndex = Math.Min(_viewerIndex, Math.Max(0, _editor.Entries.Count - 1));
        await OnChanged.InvokeAsync();
        StateHasChanged();
    }

    /// <summary>
    /// Takes photos until the camera returns null, the per-attachment limit is reached or the user
    /// picks "Listo". The photo that reaches the limit ends the loop with no prompt. All photos
    /// become a single attachment.
    /// </summary>
    private async Task CaptureAsync()
    {
        List<AttachmentInput> inputs = [];
        try
        {
            while (inputs.Count < AttachmentRules.MaxFilesPerAttachment)
            {
                AttachmentInput? photo = await Picker.CapturePhotoAsync();
                if (photo is null)
                {
                    break;
                }
                inputs.Add(photo);
                if (inputs.Count == AttachmentRules.MaxFilesPerAttachment)
                {
                    break;
                }

                // Un comprobante largo no entra en una foto: cada página es un archivo del mismo comprobante
                bool more = await DialogService.ShowMessageBoxAsync("Foto agregada",
                    inputs.Count == 1 ? "¿El comprobante tiene otra parte? (por ejemplo, un ticket largo)"
                        : $"Van {inputs.Count} fotos en este comprobante.",
                    yesText: "Sacar otra", cancelText: "Listo") == true;
                if (!more)
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // After a failure the loop stops, but the photos already taken are still added below.
            ShowError(ex);
        }

        if (inputs.Count > 0)
        {
            await AddAsync(inputs);
        }
    }

    /// <summary>
    /// Picker errors are shown and end the call; an empty result, as from a cancelled pick, adds
    /// nothing.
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

        if (inputs.Count > 0)
        {
            await AddAsync(inputs);
        }
    }

    private async Task AddFromInboxAsync()
    {
        var parameters = new DialogParameters<InboxPickerDialog>
        {
            { d => d.Exclude, _editor.Entries.Select(e => e.AttachmentId).ToHashSet() },
        };
        var dialog = await DialogService.ShowAsync<InboxPickerDialog>(string.Empty, parameters,
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        var result = await dialog.Result;
        // A null result, a cancel or data that is not an Attachment all leave the editor
        // unchanged.
        if (result is null || result.Canceled || result.Data is not Core.Entities.Attachment attachment)
        {
            return;
        }

        try
        {
            // The inbox path links an existing attachment without PrepareAsync, the duplicate
            // prompt or the busy flag.
            await _editor.LinkFromInboxAsync(attachment);
            await OnChanged.InvokeAsync();
            await LoadThumbnailsAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// InvalidOperationException messages, such as the file-count message in OnDroppedAsync, are
    /// shown as they are; any other error gets the "could not add" prefix.
    /// </summary>
    private void ShowError(Exception ex) => Snackbar.Add(
        ex is InvalidOperationException ? ex.Message : $"No se pudo agregar: {ex.Message}", Severity.Error);

    private async Task OnDroppedAsync(InputFileChangeEventArgs e)
    {
        List<AttachmentInput> inputs = [];
        try
        {
            // GetMultipleFiles throws when more files arrive than its maximum; checking first
            // turns that into the Spanish limit message.
            if (e.FileCount > AttachmentRules.MaxFilesPerAttachment)
            {
                throw new InvalidOperationException(
                    $"Un comprobante admite hasta {AttachmentRules.MaxFilesPerAttachment} archivos.");
            }
            foreach (IBrowserFile file in e.GetMultipleFiles(AttachmentRules.MaxFilesPerAttachment))
            {
                // Reading beyond MaxInputBytes throws, so one oversized file aborts the whole drop
                // and none of its files are added.
                await using Stream stream = file.OpenReadStream(AttachmentSourcePicker.MaxInputBytes);
                inputs.Add(await AttachmentSourcePicker.ReadStreamAsync(file.Name, stream));
            }
        }
        catch (Exception ex)
        {
            ShowError(ex);
            return;
        }

        await AddAsync(inputs);
    }

    private async Task AddAsync(IReadOnlyList<AttachmentInput> inputs)
    {
        // The flag is rendered before any await so the menu and drop input are disabled while
        // preparing.
        _busy = true;
        StateHasChanged();

        try
        {
            PreparedAttachment prepared = await _editor.PrepareAsync(inputs);
            if (prepared.Duplicate is { } duplicate && !await ConfirmDuplicateAsync(duplicate))
            {
                // Returning here still runs the finally block, so busy is cleared when the user
                // declines.
                return;
            }
            await _editor.AddAsync(prepared);
            await OnChanged.InvokeAsync();
            // Saved at once (not Deferred), the new entry has no preview until it is loaded.
            await LoadThumbnailsAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
        finally
        {
            // Every exit path (success, declined duplicate or error) clears the busy state and
            // re-renders.
            _busy = false;
            StateHasChanged();
        }
    }

    // En el alta todavía no hay compra: no se "guarda de todas formas", la compra nueva queda apuntando a la existente
    private async Task<bool> ConfirmDuplicateAsync(DuplicateAttachment duplicate)
    {
        // Checks run in order: an empty id means the match is among the unsaved entries just
        // added; a null PurchaseId means the inbox; otherwise the owner is compared with this
        // purchase.
        string where = duplicate.AttachmentId == Guid.Empty
            ? "entre los que acabás de agregar"
            : duplicate.PurchaseId is null ? "en la bandeja"
                : duplicate.PurchaseId == PurchaseId ? "en esta compra" : "en otra compra";

        // En el mismo turno no se le abre al usuario el comprobante que está cargando
        bool canView = !Deferred && duplicate.PurchaseId is { } owner && owner != PurchaseId;

        bool? keep = await DialogService.ShowMessageBoxAsync("Este comprobante ya está cargado",
            $"Ese archivo ya está {where}.",
            yesText: "Guardar de todas formas",
            noText: canView ? "Ver la compra" : null,
            cancelText: "Cancelar");

        // False means the "Ver la compra" button was pressed. It navigates to the owning purchase,
        // and the false result also keeps the file from being added.
        if (keep == false && canView)
        {
            Navigation.NavigateTo($"/purchases/{duplicate.PurchaseId}");
        }
        // Only "Guardar de todas formas" returns true; cancelling or closing the box gives null
        // and adds nothing.
        return keep == true;
    }
}
