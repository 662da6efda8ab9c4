/*
 * Renders an attachments section for one owner: a header with the count and an add menu, a
 * progress bar while busy, grouped thumbnails with a drop zone, and a viewer for the selected
 * entry. An AttachmentsEditor created in OnInitialized holds all entries. OnParametersSetAsync
 * loads it only when the owner id changes, may link an unowned inbox attachment, and flags
 * thumbnails to load after the next render. Additions from the menu, the drop zone, the inbox
 * picker and the viewer all pass through AfterChangeAsync, which raises OnChanged and refreshes
 * the inbox unless Deferred. A parent holding a reference calls SaveAsync or ReloadAsync.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Maui.Services.Attachments;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Devices;
using MudBlazor;

namespace Lansanex.MyFinances.Maui.Shared.Attachments;

public class AttachmentsSection : ComponentBase
{
    [Inject] private AttachmentInboxState InboxState { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private AttachmentFileCache FileCache { get; set; } = default!;
    [Inject] private AttachmentCaptureService Capture { get; set; } = default!;
    [Inject] private AttachmentService AttachmentService { get; set; } = default!;

    [Parameter] public AttachmentOwnerKind OwnerKind { get; set; }
    [Parameter] public Guid? OwnerId { get; set; }
    [Parameter] public bool Deferred { get; set; }
    [Parameter] public EventCallback OnChanged { get; set; }
    [Parameter] public Guid? InitialInboxAttachmentId { get; set; }
    [Parameter] public Typo TitleTypo { get; set; } = Typo.h6;

    /// <summary>
    /// Created in OnInitialized; BuildRenderTree and Signature dereference it, so they depend on
    /// initialization having run first.
    /// </summary>
    private AttachmentsEditor _editor = default!;
    /// <summary>
    /// Set by the reference capture in the header once the menu has rendered; the drop zone
    /// callback relies on it to add dropped files.
    /// </summary>
    private AttachmentAddMenu _addMenu = default!;

    /// <summary>
    /// On WinUI the thumbnail area and drop zone render even with no entries, and an initial inbox
    /// attachment opens in the viewer right away.
    /// </summary>
    private static bool IsWindows => DeviceInfo.Platform == DevicePlatform.WinUI;

    private bool _busy;
    private bool _viewerOpen;
    private int _viewerIndex;
    /// <summary>
    /// Replaced on every Open so the keyed viewer is rebuilt and picks up the new StartIndex.
    /// </summary>
    private Guid _viewerKey = Guid.NewGuid();
    /// <summary>
    /// Paired with _loaded so a first load with a null owner still counts as loaded and is not
    /// repeated.
    /// </summary>
    private Guid? _loadedOwnerId;
    private bool _loaded;
    // Set when a load finishes; the render that follows loads that load's thumbnails.
    private bool _thumbnailsPending;

    public string Signature => _editor.Signature;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "att-section");

        builder.OpenComponent<MudStack>(2);
        builder.AddComponentParameter(3, "Row", true);
        builder.AddComponentParameter(4, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(5, "Justify", Justify.SpaceBetween);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(7);
            header.AddComponentParameter(8, "Typo", TitleTypo);
            header.AddAttribute(9, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(10, "Comprobantes");
                // With three entries the title reads "Comprobantes (3)"; with none, only
                // "Comprobantes".
                title.AddContent(11, _editor.AttachmentCount > 0 ? $" ({_editor.AttachmentCount})" : "");
            }));
            header.CloseComponent();
            header.AddMarkupContent(12, "\n        ");

            header.OpenComponent<AttachmentAddMenu>(13);
            header.AddComponentParameter(14, "Prepare",
                (Func<IReadOnlyList<AttachmentInput>, Task<PreparedAttachment>>)_editor.PrepareAsync);
            header.AddComponentParameter(15, "Add", (Func<PreparedAttachment, Task>)AddAsync);
            header.AddComponentParameter(16, "OnPickFromInbox", EventCallback.Factory.Create(this, AddFromInboxAsync));
            header.AddComponentParameter(17, "CurrentOwnerKind", OwnerKind);
            header.AddComponentParameter(18, "CurrentOwnerId", OwnerId);
            // A deferred section has no saved owner yet, so the menu is told not to allow viewing
            // duplicates.
            header.AddComponentParameter(19, "AllowViewDuplicate", !Deferred);
            // Because the callback is bound to this component, each busy change rerenders it,
            // which shows the progress bar and disables the drop zone.
            header.AddComponentParameter(20, "BusyChanged", EventCallback.Factory.Create<bool>(this, (bool busy) => _busy = busy));
            header.AddComponentReferenceCapture(21, menu => _addMenu = (AttachmentAddMenu)menu);
            header.CloseComponent();
        }));
        builder.CloseComponent();

        if (_busy)
        {
            builder.OpenComponent<MudProgressLinear>(22);
            builder.AddComponentParameter(23, "Indeterminate", true);
            builder.AddComponentParameter(24, "Color", Color.Primary);
            builder.AddComponentParameter(25, "Class", "my-2");
            builder.CloseComponent();
        }

        if (_editor.Entries.Count > 0 || IsWindows)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "att-thumbs mt-2");
            foreach (var group in _editor.Groups)
            {
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "att-group");
                // The index comes from the editor's groups and is the one Open and the viewer use,
                // so grouping does not change which entry a click opens.
                foreach (var (index, entry) in group)
                {
                    builder.OpenElement(30, "button");
                    builder.AddAttribute(31, "type", "button");
                    builder.AddAttribute(32, "class", "att-thumb-button");
                    builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(index)));
                    builder.AddAttribute(34, "title", entry.FileName);
                    builder.OpenComponent<AttachmentThumbnail>(35);
                    builder.AddComponentParameter(36, "ContentType", entry.ContentType);
                    builder.AddComponentParameter(37, "Thumbnail", entry.Thumbnail);
                    builder.AddComponentParameter(38, "State", entry.State);
                    // Highlights only the thumbnail whose entry is showing in the open viewer.
                    builder.AddComponentParameter(39, "Selected", _viewerOpen && _viewerIndex == index);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenComponent<AttachmentDropZone>(40);
            builder.AddComponentParameter(41, "OnFiles",
                EventCallback.Factory.Create<IReadOnlyList<AttachmentInput>>(this, inputs => _addMenu.AddInputsAsync(inputs)));
            builder.AddComponentParameter(42, "Disabled", _busy);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();

        // The viewer is rendered after the section div closes, and only while entries exist, so it
        // disappears if the last entry is removed even with _viewerOpen still set.
        if (_viewerOpen && _editor.Entries.Count > 0)
        {
            builder.OpenComponent<AttachmentViewer>(43);
            builder.AddComponentParameter(44, "Editor", _editor);
            builder.AddComponentParameter(45, "StartIndex", _viewerIndex);
            builder.AddComponentParameter(46, "OnClose", EventCallback.Factory.Create(this, CloseViewer));
            builder.AddComponentParameter(47, "OnChanged", EventCallback.Factory.Create(this, OnEditorChangedAsync));
            builder.SetKey(_viewerKey);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// The optional id is passed to the editor's save, for example when an owner was created after
    /// a deferred section. The inbox is then refreshed.
    /// </summary>
    public async Task SaveAsync(Guid? createdOwnerId = null)
    {
        await _editor.SaveAsync(createdOwnerId);
        await InboxState.RefreshAsync();
    }

    /// <summary>
    /// Renders the reloaded entries first, then loads thumbnails directly instead of waiting for
    /// the pending flag.
    /// </summary>
    public async Task ReloadAsync()
    {
        await _editor.LoadAsync(OwnerKind, OwnerId);
        StateHasChanged();
        await LoadThumbnailsAsync();
    }

    protected override void OnInitialized()
        => _editor = new AttachmentsEditor(AttachmentService, Capture, FileCache) { Deferred = Deferred };

    protected override async Task OnParametersSetAsync()
    {
        // Solo recarga cuando cambia el dueño real: el resto de
        // los parámetros (los text fields de la pantalla, por
        // ejemplo) rearma el árbol de render y no debe rearmar los
        // comprobantes a mitad del alta.
        if (_loaded && _loadedOwnerId == OwnerId)
        {
            return;
        }

        // Recorded before the awaits so a parameter set that arrives during loading with the same
        // owner returns early.
        _loaded = true;
        _loadedOwnerId = OwnerId;
        await _editor.LoadAsync(OwnerKind, OwnerId);

        // Comprobante mandado a comprobantes desde la bandeja:
        // queda asociado al alta y se abre de entrada.
        if (InitialInboxAttachmentId is Guid attachmentId
            && await AttachmentService.GetWithFilesAsync(attachmentId) is { Owner: null } attachment)
        {
            await _editor.LinkInitialAsync(attachment);
            if (IsWindows)
            {
                Open(0);
            }
        }

        // Thumbnails are not loaded here. OnAfterRenderAsync picks this up once the loaded entries
        // have rendered.
        _thumbnailsPending = true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_thumbnailsPending)
        {
            // Thumbnails load after the render that follows a finished load, also when the owner
            // changed or the load ended after the first render, and each one reports back through
            // InvokeAsync to repaint from the renderer's context.
            _thumbnailsPending = false;
            await LoadThumbnailsAsync();
        }
    }

    private Task LoadThumbnailsAsync()
        => _editor.LoadThumbnailsAsync(() => InvokeAsync(StateHasChanged));

    private void Open(int index)
    {
        // Clicking the thumbnail already shown in the viewer closes it, so thumbnails toggle.
        if (_viewerOpen && _viewerIndex == index)
        {
            CloseViewer();
            return;
        }

        _viewerIndex = index;
        _viewerKey = Guid.NewGuid();
        _viewerOpen = true;
    }

    private void CloseViewer() => _viewerOpen = false;

    private async Task OnEditorChangedAsync()
    {
        // Clamps the index after the viewer edits the entries. For example, index 4 with 3 entries
        // left becomes 2, and with no entries left it becomes 0.
        _viewerIndex = Math.Min(_viewerIndex, Math.Max(0, _editor.Entries.Count - 1));
        await AfterChangeAsync();
        // The viewer's change arrives as an EventCallback, but the explicit call makes sure the
        // count and thumbnails repaint after the awaited work.
        StateHasChanged();
    }

    private async Task AddAsync(PreparedAttachment prepared)
    {
        await _editor.AddAsync(prepared);
        await AfterChangeAsync();
    }

    private async Task AfterChangeAsync()
    {
        await OnChanged.InvokeAsync();
        // Sobre un alta todavía inexistente no hay nada que mandar a bandeja.
        if (!Deferred)
        {
            await InboxState.RefreshAsync();
        }
    }

    // Scanned or duplicated on another device: shows up in the inbox,
    // which this component already exposes as its add source.
    private async Task AddFromInboxAsync()
    {
        // Ids of the attachments already linked are passed as Exclude so the picker does not offer
        // them again.
        var dialog = await DialogService.ShowAsync<InboxPickerDialog>(string.Empty,
            new DialogParameters<InboxPickerDialog>
            {
                { d => d.Exclude, _editor.Entries.Select(e => e.AttachmentId).ToHashSet() },
            },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        var result = await dialog.Result;
        // A closed dialog, a cancel, or data that is not an Attachment all leave the section
        // unchanged.
        if (result is null || result.Canceled || result.Data is not Attachment attachment)
        {
            return;
        }

        // Link, notify and thumbnail loading share one handler, so a failure in any of them ends
        // in a snackbar and not an unhandled exception.
        try
        {
            await _editor.LinkFromInboxAsync(attachment);
            await AfterChangeAsync();
            await LoadThumbnailsAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void ShowError(Exception ex)
        => Snackbar.Add(ex is InvalidOperationException
                ? ex.Message
                : $"No se pudo agregar: {ex.Message}",
            Severity.Error);
}
