/*
 * Builds a space picker dialog in code instead of markup: it lists the user's spaces (tenants) and
 * pending invitations, and offers links to create, join or view deleted spaces. OnInitializedAsync
 * loads tenants and invitations at the same time, and a spinner shows until both arrive. Clicking
 * another space first flushes pending sync changes, then asks the auth service to switch and
 * checks that the active tenant really changed. Only then does it close the dialog and force a
 * full reload at the root. _switchingId and _acceptingId record which row or invitation is busy,
 * so the render can show a spinner in its place.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Core.Contracts;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace Lansanex.MyFinances.Maui.Shared;

/// <summary>
/// Renders only through BuildRenderTree, so each builder sequence number must stay tied to one
/// source position for Blazor's diffing to match frames between renders.
/// </summary>
public class SpaceSwitcherDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog service; Cancel closes with no result, and
    /// Close(DialogResult.Ok(true)) reports a successful switch or accept.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISyncManager SyncManager { get; set; } = default!;
    [Inject] private IAuthService AuthService { get; set; } = default!;

    /// <summary>
    /// Stays empty until OnInitializedAsync replaces it, so the count caption is only drawn after
    /// _loading is false.
    /// </summary>
    private List<MembershipInfo> _tenants = [];
    private List<PendingInvitationDto> _invitations = [];
    /// <summary>
    /// Starts true so the first render, which runs before the async load finishes, shows only the
    /// spinner.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Id of the invitation being accepted; while it is set, AcceptAsync ignores further clicks on
    /// any invitation.
    /// </summary>
    private Guid? _acceptingId;
    /// <summary>
    /// Tenant whose switch is in progress; the matching row swaps its trailing icon for a spinner.
    /// </summary>
    private Guid? _switchingId;

    /// <summary>
    /// Wraps everything in a MudDialog with title, content and actions fragments. The title and
    /// actions use numbers 0–6 and 137–141, leaving 7–136 for BuildDialogContent and
    /// BuildInvitation so no number repeats.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, "Elegi tu espacio")));
            title.CloseComponent();
        }));
        builder.AddAttribute(6, "DialogContent", (RenderFragment)BuildDialogContent);
        builder.AddAttribute(137, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(138);
            actions.AddComponentParameter(139, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(140, "ChildContent", (RenderFragment)(text => text.AddContent(141, "Cerrar")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// While loading it emits only a centered spinner and returns. Otherwise it renders a caption,
    /// then a stack with invitation cards first, tenant rows next, and the create, join and
    /// deleted-spaces buttons last.
    /// </summary>
    private void BuildDialogContent(RenderTreeBuilder content)
    {
        if (_loading)
        {
            content.OpenElement(7, "div");
            content.AddAttribute(8, "style", "display:flex; justify-content:center; padding:24px 0;");
            content.OpenComponent<MudProgressCircular>(9);
            content.AddComponentParameter(10, "Indeterminate", true);
            content.AddComponentParameter(11, "Color", Color.Primary);
            content.AddComponentParameter(12, "Size", Size.Small);
            content.CloseComponent();
            content.CloseElement();
            return;
        }

        content.OpenComponent<MudText>(13);
        content.AddComponentParameter(14, "Typo", Typo.caption);
        content.AddComponentParameter(15, "Color", Color.Secondary);
        content.AddComponentParameter(16, "Class", "mb-2 d-block");
        content.AddAttribute(17, "ChildContent", (RenderFragment)(text =>
        {
            // Falls back to a generic user label when the auth service has no display name.
            text.AddContent(18, AuthService.DisplayName ?? "Usuario");
            text.AddContent(19, ", tenes acceso a ");
            text.AddContent(20, _tenants.Count);
            text.AddContent(21, " espacio");
            // Adds the plural suffix for every count except one: 1 gives "espacio", while 0 or 3
            // give "espacios".
            text.AddContent(22, _tenants.Count == 1 ? "" : "s");
        }));
        content.CloseComponent();

        content.OpenComponent<MudStack>(24);
        content.AddComponentParameter(25, "Spacing", 2);
        content.AddAttribute(26, "ChildContent", (RenderFragment)(stack =>
        {
            foreach (var inv in _invitations)
            {
                var invRef = inv;
                stack.OpenComponent<MudPaper>(27);
                stack.AddComponentParameter(28, "Outlined", true);
                stack.AddComponentParameter(29, "Class", "pa-3");
                stack.AddComponentParameter(30, "Style", "border-radius:10px; border-color:var(--mud-palette-warning);");
                // Each card's content fragment is built by BuildInvitation with the invitation
                // captured for that iteration.
                stack.AddAttribute(31, "ChildContent", (RenderFragment)(paper => BuildInvitation(paper, invRef)));
                stack.CloseComponent();
            }

            foreach (var t in _tenants)
            {
                // Compared against the live AuthService.TenantId on every render, so the highlight
                // follows the service's current tenant.
                var active = t.TenantId == AuthService.TenantId;
                stack.OpenElement(71, "div");
                // Every row gets a click handler, including the active one; OnTenantClickAsync
                // returns at once for the active tenant, and the style only changes the cursor.
                stack.AddAttribute(72, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTenantClickAsync(t)));
                stack.AddAttribute(73, "style",
                    "display:flex; align-items:center; gap:12px; padding:10px 12px; border-radius:10px; cursor:"
                    + (active ? "default" : "pointer")
                    + "; border:1px solid var(--mud-palette-divider); "
                    + (active ? "background:var(--mud-palette-action-default-hover);" : ""));

                stack.OpenComponent<MudAvatar>(74);
                stack.AddComponentParameter(75, "Color", Color.Primary);
                stack.AddComponentParameter(76, "Style", "width:36px; height:36px; font-size:13px; flex-shrink:0;");
                stack.AddAttribute(77, "ChildContent", (RenderFragment)(avatar => avatar.AddContent(78, GetInitials(t.TenantName))));
                stack.CloseComponent();

                stack.OpenElement(80, "div");
                stack.AddAttribute(81, "style", "flex:1; min-width:0;");
                stack.OpenComponent<MudText>(82);
                stack.AddComponentParameter(83, "Typo", Typo.body2);
                stack.AddComponentParameter(84, "Style", "font-weight:500; white-space:nowrap; overflow:hidden; text-overflow:ellipsis;");
                stack.AddAttribute(85, "ChildContent", (RenderFragment)(text => text.AddContent(86, t.TenantName)));
                stack.CloseComponent();
                stack.OpenComponent<MudText>(88);
                stack.AddComponentParameter(89, "Typo", Typo.caption);
                stack.AddComponentParameter(90, "Color", Color.Secondary);
                stack.AddAttribute(91, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(92, TranslateRole(t.Role));
                    text.AddContent(93, active ? " · Activo" : "");
                }));
                stack.CloseComponent();
                stack.CloseElement();

                // The spinner check comes first, but a switch is never started for the active
                // tenant, so spinner and check mark never compete. An inactive idle row shows a
                // chevron.
                if (_switchingId == t.TenantId)
                {
                    stack.OpenComponent<MudProgressCircular>(94);
                    stack.AddComponentParameter(95, "Size", Size.Small);
                    stack.AddComponentParameter(96, "Indeterminate", true);
                    stack.CloseComponent();
                }
                else if (active)
                {
                    stack.OpenComponent<MudIcon>(97);
                    stack.AddComponentParameter(98, "Icon", Icons.Material.Filled.CheckCircle);
                    stack.AddComponentParameter(99, "Color", Color.Primary);
                    stack.AddComponentParameter(100, "Size", Size.Small);
                    stack.CloseComponent();
                }
                else
                {
                    stack.OpenComponent<MudIcon>(101);
                    stack.AddComponentParameter(102, "Icon", Icons.Material.Filled.ChevronRight);
                    stack.AddComponentParameter(103, "Color", Color.Secondary);
                    stack.AddComponentParameter(104, "Size", Size.Small);
                    stack.CloseComponent();
                }
                stack.CloseElement();
            }

            stack.OpenComponent<MudDivider>(105);
            stack.CloseComponent();

            stack.OpenComponent<MudButton>(107);
            stack.AddComponentParameter(108, "Variant", Variant.Text);
            stack.AddComponentParameter(109, "FullWidth", true);
            stack.AddComponentParameter(110, "StartIcon", Icons.Material.Filled.Add);
            stack.AddComponentParameter(111, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => GoTo("/create-space")));
            stack.AddComponentParameter(112, "Style", "justify-content:flex-start;");
            stack.AddAttribute(113, "ChildContent", (RenderFragment)(text => text.AddContent(114, "Crear nuevo espacio")));
            stack.CloseComponent();

            stack.OpenComponent<MudButton>(116);
            stack.AddComponentParameter(117, "Variant", Variant.Text);
            stack.AddComponentParameter(118, "FullWidth", true);
            stack.AddComponentParameter(119, "StartIcon", Icons.Material.Filled.GroupAdd);
            stack.AddComponentParameter(120, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => GoTo("/join-space")));
            stack.AddComponentParameter(121, "Style", "justify-content:flex-start;");
            stack.AddAttribute(122, "ChildContent", (RenderFragment)(text => text.AddContent(123, "Unirme a otro espacio")));
            stack.CloseComponent();

            stack.OpenComponent<MudDivider>(125);
            stack.CloseComponent();

            stack.OpenComponent<MudButton>(127);
            stack.AddComponentParameter(128, "Variant", Variant.Text);
            stack.AddComponentParameter(129, "FullWidth", true);
            stack.AddComponentParameter(130, "Size", Size.Small);
            stack.AddComponentParameter(131, "Color", Color.Secondary);
            stack.AddComponentParameter(132, "StartIcon", Icons.Material.Filled.DeleteSweep);
            stack.AddComponentParameter(133, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => GoTo("/deleted-spaces")));
            stack.AddComponentParameter(134, "Style", "justify-content:flex-start;");
            stack.AddAttribute(135, "ChildContent", (RenderFragment)(text => text.AddContent(136, "Espacios eliminados")));
            stack.CloseComponent();
        }));
        content.CloseComponent();
    }

    /// <summary>
    /// Fills one invitation card with a header row, the inviter and space names, and an Accept
    /// button that turns into a spinner while this invitation is being accepted.
    /// </summary>
    private void BuildInvitation(RenderTreeBuilder paper, PendingInvitationDto inv)
    {
        paper.OpenComponent<MudStack>(32);
        paper.AddComponentParameter(33, "Spacing", 1);
        paper.AddAttribute(34, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudStack>(35);
            stack.AddComponentParameter(36, "Row", true);
            stack.AddComponentParameter(37, "Spacing", 1);
            stack.AddComponentParameter(38, "AlignItems", AlignItems.Center);
            stack.AddAttribute(39, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudIcon>(40);
                row.AddComponentParameter(41, "Icon", Icons.Material.Filled.Email);
                row.AddComponentParameter(42, "Color", Color.Warning);
                row.AddComponentParameter(43, "Size", Size.Small);
                row.CloseComponent();
                row.OpenComponent<MudText>(45);
                row.AddComponentParameter(46, "Typo", Typo.caption);
                row.AddComponentParameter(47, "Color", Color.Warning);
                row.AddAttribute(48, "ChildContent", (RenderFragment)(text => text.AddContent(49, "Invitacion pendiente")));
                row.CloseComponent();
            }));
            stack.CloseComponent();

            stack.OpenComponent<MudText>(51);
            stack.AddComponentParameter(52, "Typo", Typo.body2);
            stack.AddAttribute(53, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(54, inv.InvitedByName);
                text.AddContent(55, " te invito a sumarte a \"");
                text.AddContent(56, inv.TenantName);
                text.AddContent(57, "\"");
            }));
            stack.CloseComponent();

            stack.OpenComponent<MudButton>(59);
            stack.AddComponentParameter(60, "Variant", Variant.Outlined);
            stack.AddComponentParameter(61, "Size", Size.Small);
            stack.AddComponentParameter(62, "Color", Color.Primary);
            stack.AddComponentParameter(63, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => AcceptAsync(inv)));
            // Only the invitation being accepted is disabled; other Accept buttons look enabled,
            // but AcceptAsync drops their clicks until the first one finishes.
            stack.AddComponentParameter(64, "Disabled", _acceptingId == inv.Id);
            stack.AddComponentParameter(65, "Style", "align-self:flex-start;");
            stack.AddAttribute(66, "ChildContent", (RenderFragment)(button =>
            {
                if (_acceptingId == inv.Id)
                {
                    button.OpenComponent<MudProgressCircular>(67);
                    button.AddComponentParameter(68, "Size", Size.Small);
                    button.AddComponentParameter(69, "Indeterminate", true);
                    button.CloseComponent();
                    return;
                }
                button.AddMarkupContent(70, "<span>Aceptar</span>");
            }));
            stack.CloseComponent();
        }));
        paper.CloseComponent();
    }

    /// <summary>
    /// Both requests start before the await, so they run at the same time, and reading Result after
    /// WhenAll does not block. If either call throws, the exception leaves this method before
    /// _loading is cleared, and the spinner stays.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var tenantsTask = AuthService.GetMyTenantsAsync();
        var invitationsTask = AuthService.GetMyInvitationsAsync();
        await Task.WhenAll(tenantsTask, invitationsTask);
        _tenants = tenantsTask.Result.ToList();
        _invitations = invitationsTask.Result.ToList();
        _loading = false;
    }

    /// <summary>
    /// Runs the switch as flush, then switch, then verify, then reload. It stops with a snackbar at
    /// the first failed step, and the finally block clears the row spinner.
    /// </summary>
    private async Task OnTenantClickAsync(MembershipInfo t)
    {
        if (t.TenantId == AuthService.TenantId) return;

        _switchingId = t.TenantId;
        // Forces a render now so the row spinner appears before the first await.
        StateHasChanged();

        try
        {
            // Pending local changes are pushed before leaving the current space; if the flush
            // reports false, the switch is not attempted at all.
            var synced = await SyncManager.FlushPendingChangesAsync();
            if (!synced)
            {
                Snackbar.Add(
                    "No se pudieron sincronizar los cambios pendientes. Revisa tu conexion e intenta de nuevo.",
                    Severity.Error);
                return;
            }

            // Returns no status here, so success is judged by reading AuthService.TenantId
            // afterwards.
            await AuthService.SwitchTenantAsync(t.TenantId);

            if (AuthService.TenantId != t.TenantId)
            {
                Snackbar.Add("No se pudo cambiar de espacio. Intenta de nuevo.", Severity.Error);
                return;
            }

            MudDialog.Close(DialogResult.Ok(true));
            // forceLoad reloads the whole app, so the UI is rebuilt for the newly selected tenant.
            Nav.NavigateTo("/", forceLoad: true);
        }
        finally
        {
            // Runs on success, failure and exceptions alike; after a successful switch the dialog
            // is already closed, so this only matters on the error paths.
            _switchingId = null;
        }
    }

    /// <summary>
    /// Accepts one invitation at a time. On success it closes the dialog and reloads like a switch;
    /// on failure it shows the service's error and drops that invitation from the list.
    /// </summary>
    private async Task AcceptAsync(PendingInvitationDto inv)
    {
        if (_acceptingId is not null) return;
        _acceptingId = inv.Id;
        // Renders the button spinner before awaiting the service call.
        StateHasChanged();
        try
        {
            var result = await AuthService.AcceptInvitationByIdAsync(inv.Id);

            if (result.Success)
            {
                MudDialog.Close(DialogResult.Ok(true));
                Nav.NavigateTo("/", forceLoad: true);
            }
            else
            {
                // Uses the service's error text when present, otherwise a generic message.
                Snackbar.Add(result.Error ?? "No se pudo aceptar la invitacion.", Severity.Error);
                // Removing the failed invitation hides its card on the re-render that follows the
                // event handler, so the same failing invitation is not offered again in this
                // dialog.
                _invitations.Remove(inv);
            }
        }
        finally
        {
            _acceptingId = null;
        }
    }

    /// <summary>
    /// Cancels the dialog before navigating. No forceLoad is used, so the target page loads inside
    /// the running app.
    /// </summary>
    private void GoTo(string path)
    {
        MudDialog.Cancel();
        Nav.NavigateTo(path);
    }

    /// <summary>
    /// Takes the first letter of the first and last words, uppercased, and uses the single initial
    /// for one-word names. For example, "ana maria lopez" gives "AL", "  juan  " gives "J", and a
    /// null or blank name gives "?".
    /// </summary>
    private static string GetInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        var parts = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2
            ? $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[^1][0])}"
            : char.ToUpperInvariant(parts[0][0]).ToString();
    }

    /// <summary>
    /// Admin and Member get display labels; any other role value falls back to its enum name.
    /// </summary>
    private static string TranslateRole(TenantRole role) => role switch
    {
        TenantRole.Admin => "Admin",
        TenantRole.Member => "Miembro",
        _ => role.ToString(),
    };
}
