/*
 * Shows the screen for a signed-in user who has no tenant yet. From here the user can accept a
 * pending invitation, create a space, join one with a code, or log out. OnInitializedAsync runs
 * first. It sends anyone whose AuthService already carries a TenantId to the root route; otherwise
 * it fetches the user's pending invitations into _pendingInvitations. BuildRenderTree draws one
 * card per entry in that list, then fixed create and join cards and a logout link. Each accept
 * button calls AcceptInvitationAsync, which uses _acceptingId to allow one acceptance at a time
 * and to show a spinner on that card while the request runs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Lansanex.MyFinances.Core.Contracts;
using Lansanex.MyFinances.Maui.Services;
using MudBlazor;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace Lansanex.MyFinances.Maui.Pages.Auth;

/// <summary>
/// The page answers only this route. Users who already have a tenant are redirected away in
/// OnInitializedAsync, so only tenant-less sessions see this content.
/// </summary>
[Route("/no-space")]
public class NoSpacePage : ComponentBase
{
    /// <summary>
    /// The three services are injected by the framework before any lifecycle method runs, so the
    /// null! initialisers are never observed by the code below.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IAuthService AuthService { get; set; } = null!;

    /// <summary>
    /// This starts as an empty list rather than null. The first render, which happens while
    /// GetMyInvitationsAsync is still pending, can then loop over it and draw zero invitation
    /// cards. The real cards appear on the render after the await completes.
    /// </summary>
    private List<PendingInvitationDto> _pendingInvitations = new();
    /// <summary>
    /// This holds the Id of the invitation whose acceptance request is in flight, or null when none
    /// is. The render tree compares each card's Id to it to disable that card's button and show a
    /// spinner. AcceptInvitationAsync also checks it to refuse a second acceptance while one is
    /// pending.
    /// </summary>
    private Guid? _acceptingId;

    /// <summary>
    /// The markup is built by hand with RenderTreeBuilder. Each sequence number is a fixed literal
    /// tied to its source position so the diffing algorithm can match frames between renders.
    /// Renumbering or reusing numbers across different positions would make updates mismatch
    /// elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser or window title. Its text goes in as markup, not as encoded
        // text.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Sin espacio — My Finances");
        }));
        builder.CloseComponent();
        // Whitespace-only markup separates the title from the page body and has no visual effect.
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "auth-page-center");
        builder.OpenComponent<MudContainer>(6);
        builder.AddComponentParameter(7, "MaxWidth", MaxWidth.Small);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(container =>
        {
            container.OpenComponent<MudPaper>(9);
            container.AddComponentParameter(10, "Elevation", 2);
            container.AddComponentParameter(11, "Class", "pa-8");
            container.AddAttribute(12, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(13);
                paper.AddComponentParameter(14, "Spacing", 4);
                paper.AddAttribute(15, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenElement(16, "div");
                    stack.OpenComponent<MudText>(17);
                    stack.AddComponentParameter(18, "Typo", Typo.h5);
                    stack.AddAttribute(19, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(20, "Todavia no tenes un espacio");
                    }));
                    stack.CloseComponent();
                    stack.AddMarkupContent(21, "\n                ");
                    stack.OpenComponent<MudText>(22);
                    stack.AddComponentParameter(23, "Typo", Typo.body2);
                    stack.AddComponentParameter(24, "Color", Color.Secondary);
                    stack.AddComponentParameter(25, "Class", "mt-1");
                    stack.AddAttribute(26, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddMarkupContent(27, "\n                    Crea uno nuevo o unite a uno existente para empezar.\n                ");
                    }));
                    stack.CloseComponent();
                    stack.CloseElement();
                    // Every iteration reuses the same sequence numbers 28 to 73, which is expected
                    // for a loop. With no key set, cards are matched by position. If one
                    // invitation is removed, the cards after it shift up and are diffed against
                    // their neighbours' old frames.
                    foreach (PendingInvitationDto inv in _pendingInvitations)
                    {
                        stack.OpenComponent<MudPaper>(28);
                        stack.AddComponentParameter(29, "Outlined", true);
                        stack.AddComponentParameter(30, "Class", "pa-4");
                        stack.AddComponentParameter(31, "Style", "border-radius:12px; border-color: var(--mud-palette-warning);");
                        // Each lambda captures the loop variable inv. A C# foreach variable is
                        // fresh per iteration, so each card's closures, including the accept click
                        // handler, refer to their own invitation rather than the last one.
                        stack.AddAttribute(32, "ChildContent", (RenderFragment)(card =>
                        {
                            card.OpenComponent<MudStack>(33);
                            card.AddComponentParameter(34, "Row", true);
                            card.AddComponentParameter(35, "Spacing", 2);
                            card.AddComponentParameter(36, "AlignItems", AlignItems.Start);
                            card.AddAttribute(37, "ChildContent", (RenderFragment)(row =>
                            {
                                row.OpenComponent<MudIcon>(38);
                                row.AddComponentParameter(39, "Icon", Icons.Material.Filled.Email);
                                row.AddComponentParameter(40, "Color", Color.Warning);
                                row.AddComponentParameter(41, "Style", "margin-top:2px; flex-shrink:0;");
                                row.CloseComponent();
                                row.AddMarkupContent(42, "\n                        ");
                                row.OpenComponent<MudStack>(43);
                                row.AddComponentParameter(44, "Spacing", 1);
                                row.AddComponentParameter(45, "Style", "flex:1; min-width:0;");
                                row.AddAttribute(46, "ChildContent", (RenderFragment)(info =>
                                {
                                    info.OpenComponent<MudText>(47);
                                    info.AddComponentParameter(48, "Typo", Typo.subtitle2);
                                    info.AddComponentParameter(49, "Color", Color.Warning);
                                    info.AddAttribute(50, "ChildContent", (RenderFragment)(text =>
                                    {
                                        text.AddMarkupContent(51, "\n                                Invitacion pendiente\n                            ");
                                    }));
                                    info.CloseComponent();
                                    info.AddMarkupContent(52, "\n                            ");
                                    info.OpenComponent<MudText>(53);
                                    info.AddComponentParameter(54, "Typo", Typo.body2);
                                    info.AddAttribute(55, "ChildContent", (RenderFragment)(text =>
                                    {
                                        // InvitedByName and TenantName are added with AddContent,
                                        // so they are HTML-encoded as text. Only the literal
                                        // closing quote and whitespace after them go in as raw
                                        // markup. For example, the name Ana and the tenant Casa
                                        // render as: Ana te invito a sumarte a "Casa".
                                        text.AddContent(56, inv.InvitedByName);
                                        text.AddContent(57, " te invito a sumarte a \"");
                                        text.AddContent(58, inv.TenantName);
                                        text.AddMarkupContent(59, "\"\n                            ");
                                    }));
                                    info.CloseComponent();
                                    info.AddMarkupContent(60, "\n                            ");
                                    info.OpenComponent<MudButton>(61);
                                    info.AddComponentParameter(62, "Variant", Variant.Outlined);
                                    info.AddComponentParameter(63, "Size", Size.Small);
                                    info.AddComponentParameter(64, "Color", Color.Primary);
                                    info.AddComponentParameter(65, "Class", "mt-1");
                                    // The click handler is created with this as receiver, so the
                                    // component re-renders once the returned task finishes. That
                                    // is how a card removed after a failed accept disappears from
                                    // view.
                                    info.AddComponentParameter(66, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AcceptInvitationAsync(inv)));
                                    // Only the card whose Id matches _acceptingId is disabled.
                                    // Other cards' buttons stay enabled, and their clicks are
                                    // rejected by the early return in AcceptInvitationAsync
                                    // instead.
                                    info.AddComponentParameter(67, "Disabled", _acceptingId == inv.Id);
                                    info.AddComponentParameter(68, "Style", "align-self:flex-start;");
                                    info.AddAttribute(69, "ChildContent", (RenderFragment)(content =>
                                    {
                                        // This branch is chosen on every render. With _acceptingId
                                        // equal to this card's Id the button shows an
                                        // indeterminate spinner; otherwise, including when
                                        // _acceptingId is null, it shows the Aceptar label.
                                        if (_acceptingId == inv.Id)
                                        {
                                            content.OpenComponent<MudProgressCircular>(70);
                                            content.AddComponentParameter(71, "Size", Size.Small);
                                            content.AddComponentParameter(72, "Indeterminate", true);
                                            content.CloseComponent();
                                        }
                                        else
                                        {
                                            content.AddMarkupContent(73, "<span>Aceptar</span>");
                                        }
                                    }));
                                    info.CloseComponent();
                                }));
                                row.CloseComponent();
                            }));
                            card.CloseComponent();
                        }));
                        stack.CloseComponent();
                    }

                    // The create and join cards are drawn regardless of how many invitations were
                    // loaded. A user with zero invitations, or whose invitation fetch failed,
                    // still sees both options.
                    stack.OpenComponent<MudPaper>(74);
                    stack.AddComponentParameter(75, "Outlined", true);
                    stack.AddComponentParameter(76, "Class", "pa-4");
                    stack.AddComponentParameter(77, "Style", "border-radius:12px;");
                    stack.AddAttribute(78, "ChildContent", (RenderFragment)(card =>
                    {
                        card.OpenComponent<MudStack>(79);
                        card.AddComponentParameter(80, "Row", true);
                        card.AddComponentParameter(81, "Spacing", 3);
                        card.AddComponentParameter(82, "AlignItems", AlignItems.Start);
                        card.AddAttribute(83, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<MudAvatar>(84);
                            row.AddComponentParameter(85, "Color", Color.Primary);
                            row.AddComponentParameter(86, "Variant", Variant.Filled);
                            row.AddComponentParameter(87, "Style", "width:36px;height:36px;flex-shrink:0;");
                            row.AddAttribute(88, "ChildContent", (RenderFragment)(avatar =>
                            {
                                avatar.OpenComponent<MudIcon>(89);
                                avatar.AddComponentParameter(90, "Icon", Icons.Material.Filled.Add);
                                avatar.CloseComponent();
                            }));
                            row.CloseComponent();
                            row.AddMarkupContent(91, "\n                    ");
                            row.OpenComponent<MudStack>(92);
                            row.AddComponentParameter(93, "Spacing", 1);
                            row.AddComponentParameter(94, "Style", "flex:1;min-width:0;");
                            row.AddAttribute(95, "ChildContent", (RenderFragment)(info =>
                            {
                                info.OpenComponent<MudText>(96);
                                info.AddComponentParameter(97, "Typo", Typo.subtitle1);
                                info.AddAttribute(98, "ChildContent", (RenderFragment)(text =>
                                {
                                    text.AddContent(99, "Crear un espacio nuevo");
                                }));
                                info.CloseComponent();
                                info.AddMarkupContent(100, "\n                        ");
                                info.OpenComponent<MudText>(101);
                                info.AddComponentParameter(102, "Typo", Typo.body2);
                                info.AddComponentParameter(103, "Color", Color.Secondary);
                                info.AddAttribute(104, "ChildContent", (RenderFragment)(text =>
                                {
                                    text.AddMarkupContent(105, "\n                            Empezas de cero, con tus propias cuentas y categorias.\n                        ");
                                }));
                                info.CloseComponent();
                                info.AddMarkupContent(106, "\n                        ");
                                info.OpenElement(107, "div");
                                info.AddAttribute(108, "class", "mt-2");
                                info.OpenComponent<MudButton>(109);
                                info.AddComponentParameter(110, "Variant", Variant.Outlined);
                                info.AddComponentParameter(111, "Color", Color.Primary);
                                info.AddComponentParameter(112, "Size", Size.Small);
                                // Navigation goes to the create-space route without replace, so
                                // the browser history keeps this page to return to.
                                info.AddComponentParameter(113, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/create-space")));
                                info.AddAttribute(114, "ChildContent", (RenderFragment)(text =>
                                {
                                    text.AddMarkupContent(115, "\n                                Crear espacio\n                            ");
                                }));
                                info.CloseComponent();
                                info.CloseElement();
                            }));
                            row.CloseComponent();
                        }));
                        card.CloseComponent();
                    }));
                    stack.CloseComponent();
                    stack.AddMarkupContent(116, "\n\n            ");
                    stack.OpenComponent<MudPaper>(117);
                    stack.AddComponentParameter(118, "Outlined", true);
                    stack.AddComponentParameter(119, "Class", "pa-4");
                    stack.AddComponentParameter(120, "Style", "border-radius:12px;");
                    stack.AddAttribute(121, "ChildContent", (RenderFragment)(card =>
                    {
                        card.OpenComponent<MudStack>(122);
                        card.AddComponentParameter(123, "Row", true);
                        card.AddComponentParameter(124, "Spacing", 3);
                        card.AddComponentParameter(125, "AlignItems", AlignItems.Start);
                        card.AddAttribute(126, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<MudAvatar>(127);
                            row.AddComponentParameter(128, "Variant", Variant.Outlined);
                            row.AddComponentParameter(129, "Style", "width:36px;height:36px;flex-shrink:0;");
                            row.AddAttribute(130, "ChildContent", (RenderFragment)(avatar =>
                            {
                                avatar.OpenComponent<MudIcon>(131);
                                avatar.AddComponentParameter(132, "Icon", Icons.Material.Filled.GroupAdd);
                                avatar.CloseComponent();
                            }));
                            row.CloseComponent();
                            row.AddMarkupContent(133, "\n                    ");
                            row.OpenComponent<MudStack>(134);
                            row.AddComponentParameter(135, "Spacing", 1);
                            row.AddComponentParameter(136, "Style", "flex:1;min-width:0;");
                            row.AddAttribute(137, "ChildContent", (RenderFragment)(info =>
                            {
                                info.OpenComponent<MudText>(138);
                                info.AddComponentParameter(139, "Typo", Typo.subtitle1);
                                info.AddAttribute(140, "ChildContent", (RenderFragment)(text =>
                                {
                                    text.AddContent(141, "Unirme a un espacio existente");
                                }));
                                info.CloseComponent();
                                info.AddMarkupContent(142, "\n                        ");
                                info.OpenComponent<MudText>(143);
                                info.AddComponentParameter(144, "Typo", Typo.body2);
                                info.AddComponentParameter(145, "Color", Color.Secondary);
                                info.AddAttribute(146, "ChildContent", (RenderFragment)(text =>
                                {
                                    text.AddMarkupContent(147, "\n                            Necesitas un codigo de invitacion del administrador.\n                        ");
                                }));
                                info.CloseComponent();
                                info.AddMarkupContent(148, "\n                        ");
                                info.OpenElement(149, "div");
                                info.AddAttribute(150, "class", "mt-2");
                                info.OpenComponent<MudButton>(151);
                                info.AddComponentParameter(152, "Variant", Variant.Outlined);
                                info.AddComponentParameter(153, "Color", Color.Default);
                                info.AddComponentParameter(154, "Size", Size.Small);
                                // Same as the create card: a plain navigation to the join route,
                                // leaving this page in history.
                                info.AddComponentParameter(155, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/join-space")));
                                info.AddAttribute(156, "ChildContent", (RenderFragment)(text =>
                                {
                                    text.AddMarkupContent(157, "\n                                Unirme a un espacio\n                            ");
                                }));
                                info.CloseComponent();
                                info.CloseElement();
                            }));
                            row.CloseComponent();
                        }));
                        card.CloseComponent();
                    }));
                    stack.CloseComponent();
                    stack.AddMarkupContent(158, "\n\n            ");
                    stack.OpenComponent<MudText>(159);
                    stack.AddComponentParameter(160, "Typo", Typo.body2);
                    stack.AddComponentParameter(161, "Align", Align.Center);
                    stack.AddAttribute(162, "ChildContent", (RenderFragment)(text =>
                    {
                        text.OpenComponent<MudLink>(163);
                        text.AddComponentParameter(164, "Color", Color.Default);
                        // LogoutAsync is passed as a method group. Its task completes only after
                        // the navigation to the login route has been issued.
                        text.AddComponentParameter(165, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LogoutAsync));
                        text.AddAttribute(166, "ChildContent", (RenderFragment)(label =>
                        {
                            label.AddContent(167, "Cerrar sesion");
                        }));
                        text.CloseComponent();
                    }));
                    stack.CloseComponent();
                }));
                paper.CloseComponent();
            }));
            container.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// This runs once when the component is first initialised, before the list is filled.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // A user who already has a tenant is sent to the root route with replace: true. That
        // removes this page from history, so going back does not land here again. The return skips
        // the invitation fetch entirely.
        if (AuthService.TenantId.HasValue) { Nav.NavigateTo("/", replace: true); return; }
        try
        {
            // ToList materialises the returned sequence so the render loop and the Remove call in
            // AcceptInvitationAsync work on one stable list.
            _pendingInvitations = (await AuthService.GetMyInvitationsAsync()).ToList();
        }
        catch { }
    }

    /// <summary>
    /// This keeps the single in-flight rule. A second call while _acceptingId is set returns at
    /// once without contacting the service. The Id is cleared in finally on every path, so a failed
    /// or thrown request does not leave the page stuck in its busy state.
    /// </summary>
    private async Task AcceptInvitationAsync(PendingInvitationDto inv)
    {
        // This guard covers clicks on any card, not just the one being accepted, because only that
        // card's button is disabled.
        if (_acceptingId.HasValue) return;
        _acceptingId = inv.Id;
        // StateHasChanged queues a render now, before the await, so the disabled button and
        // spinner appear while AcceptInvitationAsync waits on the service.
        StateHasChanged();
        try
        {
            var acceptResult = await AuthService.AcceptInvitationByIdAsync(inv.Id);
            // On success the user now belongs to a tenant, so they go to the root route with
            // replace: true, which keeps the back button from returning to this tenant-less
            // screen.
            if (acceptResult.Success)
            {
                Nav.NavigateTo("/", replace: true);
            }
            else
            {
                // The service's error text is shown when present; when Error is null a fixed
                // message is used instead.
                Snackbar.Add(acceptResult.Error ?? "No se pudo aceptar la invitacion.", Severity.Error);
                // The failed invitation is removed from the local list only; the service is not
                // asked again. The card vanishes on the next render, and a later refresh would
                // refetch whatever the service still returns.
                _pendingInvitations.Remove(inv);
            }
        }
        finally
        {
            // Clearing the Id here runs after success, after failure, and when the service call
            // throws. If it throws, the exception still propagates out of the handler after this
            // line runs.
            _acceptingId = null;
        }
    }

    /// <summary>
    /// Logout is awaited before navigating, so the login page is reached only after AuthService has
    /// finished its sign-out work.
    /// </summary>
    private async Task LogoutAsync()
    {
        await AuthService.LogoutAsync();
        // replace: true swaps this page out of history, so pressing back after logging out does
        // not reopen it.
        Nav.NavigateTo("/login", replace: true);
    }
}
