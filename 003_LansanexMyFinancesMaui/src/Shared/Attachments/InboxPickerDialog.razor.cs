/*
 * Shows a dialog that lists the signed-in user's inbox attachments, lets the user pick one, and
 * closes with that attachment as the result. On initialization it resolves the user, loads the
 * inbox, drops any IDs in Exclude, and then reads thumbnail bytes file by file. It re-renders
 * after each step so the list appears first and thumbnails fill in later. The render tree is
 * written by hand, and the progress spinner, the empty message and the list are chosen from the
 * `_inbox` state. Clicking an item stores it as the selection, which turns on the "Agregar"
 * button.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Maui.Services.Attachments;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Color = MudBlazor.Color;
using System.IO;

namespace Lansanex.MyFinances.Maui.Shared.Attachments;

public class InboxPickerDialog : ComponentBase
{
    /// <summary>
    /// The rendering loop and the thumbnail-loading loop both use this limit, so only the first
    /// four files of each attachment are loaded and shown.
    /// </summary>
    private const int MaxThumbnails = 4;

    [Inject] private IAuthService Auth { get; set; } = null!;
    [Inject] private AttachmentFileCache FileCache { get; set; } = null!;
    [Inject] private AttachmentService Attachments { get; set; } = null!;
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>Attachments to hide (e.g. already attached to another expense).</summary>
    [Parameter] public IReadOnlyCollection<Guid> Exclude { get; set; } = [];

    /// <summary>
    /// While this is null the dialog shows a spinner; an empty list shows the "no receipts" message
    /// instead.
    /// </summary>
    private List<Attachment>? _inbox;
    /// <summary>
    /// Keyed by file Id; files whose thumbnail has not been read yet, or has no cached path, have
    /// no entry.
    /// </summary>
    private readonly Dictionary<Guid, byte[]> _thumbnails = [];
    /// <summary>
    /// While this is null the "Agregar" button is disabled.
    /// </summary>
    private Attachment? _selected;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        // Sequence numbers are fixed per source position and continue across the helper builders,
        // so DialogActions starts at 36 after content's 7–35.
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, "Desde la bandeja")));
            title.CloseComponent();
        }));
        builder.AddAttribute(6, "DialogContent", (RenderFragment)BuildDialogContent);
        builder.AddAttribute(36, "DialogActions", (RenderFragment)BuildDialogActions);
        builder.CloseComponent();
    }

    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        if (_inbox is null)
        {
            builder.OpenComponent<MudProgressCircular>(7);
            builder.AddComponentParameter(8, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        if (_inbox.Count == 0)
        {
            builder.OpenComponent<MudText>(9);
            builder.AddComponentParameter(10, "Typo", Typo.body2);
            builder.AddComponentParameter(11, "Color", Color.Secondary);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(13, "No hay comprobantes sin compra.")));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "att-inbox-list");
        foreach (var attachment in _inbox)
        {
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "class", "att-inbox-item " + (_selected?.Id == attachment.Id ? "selected" : null));
            // The closure captures this iteration's attachment. Passing `this` as receiver
            // re-renders the dialog, which updates the "selected" class and the button's Disabled
            // state.
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selected = attachment; }));

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "att-thumbs");
            foreach (var file in attachment.Files.Take(MaxThumbnails))
            {
                builder.OpenComponent<AttachmentThumbnail>(22);
                builder.AddComponentParameter(23, "ContentType", file.ContentType);
                // Until the thumbnail is loaded this passes null.
                builder.AddComponentParameter(24, "Thumbnail", _thumbnails.GetValueOrDefault(file.Id));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n                        ");

            builder.OpenComponent<MudText>(26);
            builder.AddComponentParameter(27, "Typo", Typo.caption);
            builder.AddComponentParameter(28, "Class", "d-block");
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(text =>
            {
                // For example, a capture at 14:05 local time on 3 March renders as "03/03 14:05".
                text.AddContent(30, attachment.CapturedAt.ToLocalTime().ToString("dd/MM HH:mm"));
                text.AddMarkupContent(31, " · ");
                text.AddContent(32, FilesLabel(attachment.Files.Count));
                if (!string.IsNullOrEmpty(attachment.Notes))
                {
                    text.OpenElement(33, "span");
                    text.AddMarkupContent(34, " · ");
                    text.AddContent(35, attachment.Notes);
                    text.CloseElement();
                }
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void BuildDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(37);
        builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(text => text.AddContent(40, "Cancelar")));
        builder.CloseComponent();
        builder.AddMarkupContent(41, "\n        ");

        builder.OpenComponent<MudButton>(42);
        builder.AddComponentParameter(43, "Color", Color.Primary);
        builder.AddComponentParameter(44, "Variant", Variant.Filled);
        builder.AddComponentParameter(45, "Disabled", _selected is null);
        // The result carries the selected Attachment; it is reachable only while the button is
        // enabled.
        builder.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close(DialogResult.Ok(_selected))));
        builder.AddAttribute(47, "ChildContent", (RenderFragment)(text => text.AddContent(48, "Agregar")));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        var userId = await Auth.EnsureUserIdAsync();
        // With no user ID the inbox becomes empty, so the dialog shows the empty message rather
        // than spinning forever.
        if (userId is not { } owner)
        {
            _inbox = [];
            return;
        }

        var inbox = await Attachments.GetInboxAsync(owner);
        _inbox = inbox.Where(a => !Exclude.Contains(a.Id)).ToList();
        // Renders the list right away, before any thumbnail is read.
        StateHasChanged();

        // Thumbnails load one at a time and re-render after each, so they appear progressively.
        foreach (var file in _inbox.SelectMany(a => a.Files.Take(MaxThumbnails)))
        {
            var path = await FileCache.GetThumbnailPathAsync(file);
            if (path is not null)
            {
                _thumbnails[file.Id] = await File.ReadAllBytesAsync(path);
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// 1 gives "1 archivo"; 0 gives "0 archivos" and 3 gives "3 archivos".
    /// </summary>
    private static string FilesLabel(int count) => count == 1 ? "1 archivo" : $"{count} archivos";
}
