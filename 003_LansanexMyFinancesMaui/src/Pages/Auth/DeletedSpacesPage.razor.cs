/*
 * Shows the user's deleted spaces and lets them reactivate one. On initialization the page loads
 * the list through TenantApiService. While the list loads, a spinner stands in its place, and an
 * empty result shows a message instead of cards. Each card shows initials, name, deletion time and
 * days left, and an admin of a space with days left gets a button that calls ReactivateAsync.
 * _reactivatingId links that handler to rendering: it disables the clicked button, swaps its label
 * for a spinner and blocks other reactivations until the request ends, while success hands the
 * returned auth response to IAuthService and navigates to the root.
 */
using Lansanex.MyFinances.Core.Contracts;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Maui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace Lansanex.MyFinances.Maui.Pages.Auth;

/// <summary>
/// Listado de espacios eliminados del usuario con boton "Reactivar" cuando
/// el grace-period todavia no vencio. Al reactivar emite nuevo JWT y al
/// default tenant pasa al estado normal.
/// </summary>
[Route("/deleted-spaces")]
public class DeletedSpacesPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private TenantApiService TenantApi { get; set; } = null!;
    [Inject] private IAuthService AuthService { get; set; } = null!;

    /// <summary>
    /// Starts true so the first render, which Blazor runs before OnInitializedAsync's await
    /// completes, shows the spinner; it becomes false only after the list arrives.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Starts empty rather than null so RenderContent can call Any() on it before or after loading;
    /// the loaded list replaces it wholesale.
    /// </summary>
    private List<DeletedTenantDto> _spaces = new();
    /// <summary>
    /// Id of the space whose reactivation request is in flight, or null when none is; RenderSpace
    /// compares each row against it and ReactivateAsync uses it as a one-at-a-time guard.
    /// </summary>
    private Guid? _reactivatingId;

    /// <summary>
    /// Builds the page shell: the browser title, then a centered div holding container, paper and a
    /// stack whose content comes from RenderContent. Each nested RenderFragment renders through its
    /// own builder, so its sequence numbers are independent of the outer ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "Espacios eliminados — My Finances")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "auth-page-center");
        builder.OpenComponent<MudContainer>(5);
        builder.AddComponentParameter(6, "MaxWidth", MaxWidth.ExtraExtraLarge);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(container =>
        {
            container.OpenComponent<MudPaper>(8);
            container.AddComponentParameter(9, "Elevation", 2);
            container.AddComponentParameter(10, "Class", "pa-8");
            container.AddAttribute(11, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(12);
                paper.AddComponentParameter(13, "Spacing", 4);
                paper.AddAttribute(14, "ChildContent", (RenderFragment)RenderContent);
                paper.CloseComponent();
            }));
            container.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Text);
        builder.AddComponentParameter(2, "StartIcon", Icons.Material.Filled.ArrowBack);
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Nav.NavigateTo(AuthService.TenantId.HasValue ? "/settings?tab=espacio" : "/no-space")));
        builder.AddComponentParameter(4, "Style", "align-self:flex-start; padding-left:0; min-width:0;");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(6, "Volver")));
        builder.CloseComponent();

        builder.OpenElement(7, "div");
        builder.OpenComponent<MudText>(8);
        builder.AddComponentParameter(9, "Typo", Typo.h5);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(b => b.AddContent(11, "Espacios eliminados")));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(12);
        builder.AddComponentParameter(13, "Typo", Typo.body2);
        builder.AddComponentParameter(14, "Color", Color.Secondary);
        builder.AddComponentParameter(15, "Class", "mt-1");
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(b =>
            b.AddMarkupContent(17, "Tenes 30 dias desde la eliminacion para recuperar un espacio.")));
        builder.CloseComponent();
        builder.CloseElement();

        // Three mutually exclusive states are shown: still loading, loaded but empty, or one card
        // per deleted space.
        if (_loading)
        {
            builder.OpenComponent<MudProgressCircular>(18);
            builder.AddComponentParameter(19, "Indeterminate", true);
            builder.CloseComponent();
        }
        else if (!_spaces.Any())
        {
            builder.OpenComponent<MudText>(20);
            builder.AddComponentParameter(21, "Color", Color.Secondary);
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(b => b.AddContent(23, "No tenes espacios eliminados.")));
            builder.CloseComponent();
        }
        else
        {
            // Every card reuses the same sequence numbers, and RenderSpace builds a separate
            // fragment that captures its own space, so each card's button acts on its own entry.
            foreach (var space in _spaces)
            {
                builder.OpenComponent<MudPaper>(24);
                builder.AddComponentParameter(25, "Outlined", true);
                builder.AddComponentParameter(26, "Class", "pa-4");
                builder.AddComponentParameter(27, "Style", "border-radius:12px;");
                builder.AddAttribute(28, "ChildContent", RenderSpace(space));
                builder.CloseComponent();
            }
        }
    }

    /// <summary>
    /// Returns the fragment for one card row: avatar with initials, the details column from
    /// RenderSpaceDetails, and the reactivate button when the conditions below hold.
    /// </summary>
    private RenderFragment RenderSpace(DeletedTenantDto space) => builder =>
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Spacing", 3);
        builder.AddComponentParameter(3, "AlignItems", AlignItems.Center);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<MudAvatar>(5);
            row.AddComponentParameter(6, "Color", Color.Default);
            row.AddComponentParameter(7, "Variant", Variant.Filled);
            row.AddComponentParameter(8, "Style", "width:40px;height:40px;flex-shrink:0;font-size:14px;");
            row.AddAttribute(9, "ChildContent", (RenderFragment)(b => b.AddContent(10, GetInitials(space.Name))));
            row.CloseComponent();

            row.OpenComponent<MudStack>(11);
            row.AddComponentParameter(12, "Spacing", 0);
            row.AddComponentParameter(13, "Style", "flex:1; min-width:0;");
            row.AddAttribute(14, "ChildContent", RenderSpaceDetails(space));
            row.CloseComponent();

            // Only admins see the button, and only while days remain. At 0 or below, the details
            // show the expired notice instead.
            if (space.Role == TenantRole.Admin && space.DaysRemaining > 0)
            {
                row.OpenComponent<MudButton>(15);
                row.AddComponentParameter(16, "Variant", Variant.Outlined);
                row.AddComponentParameter(17, "Color", Color.Primary);
                row.AddComponentParameter(18, "Size", Size.Small);
                // Only the row being reactivated is disabled. Buttons for other spaces stay
                // clickable during the request, but ReactivateAsync ignores their clicks until it ends.
                row.AddComponentParameter(19, "Disabled", _reactivatingId == space.TenantId);
                row.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReactivateAsync(space)));
                row.AddComponentParameter(21, "Style", "flex-shrink:0;");
                row.AddAttribute(22, "ChildContent", (RenderFragment)(b =>
                {
                    // The label reads _reactivatingId at render time, so the spinner appears once
                    // ReactivateAsync sets the id and the text returns after it clears the id and
                    // the page re-renders.
                    if (_reactivatingId == space.TenantId)
                    {
                        b.OpenComponent<MudProgressCircular>(23);
                        b.AddComponentParameter(24, "Size", Size.Small);
                        b.AddComponentParameter(25, "Indeterminate", true);
                        b.CloseComponent();
                    }
                    else
                    {
                        b.AddMarkupContent(26, "<span>Reactivar</span>");
                    }
                }));
                row.CloseComponent();
            }
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Static because it only reads the given space; it shows the name, the deletion time and
    /// either the expired notice or the remaining-days count.
    /// </summary>
    private static RenderFragment RenderSpaceDetails(DeletedTenantDto space) => builder =>
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(2, "Style", "font-weight:500;");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(4, space.Name)));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.caption);
        builder.AddComponentParameter(7, "Color", Color.Secondary);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(b =>
        {
            b.AddMarkupContent(9, "Eliminado: ");
            // Converted to local time first, then formatted day first with a 24-hour clock.
            b.AddContent(10, space.DeletedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));
        }));
        builder.CloseComponent();

        // Uses the same threshold as RenderSpace's button check, so a card never shows the expired
        // notice and the button together.
        if (space.DaysRemaining <= 0)
        {
            builder.OpenComponent<MudText>(11);
            builder.AddComponentParameter(12, "Typo", Typo.caption);
            builder.AddComponentParameter(13, "Style", "color:var(--mud-palette-error);");
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(b =>
                b.AddMarkupContent(15, "Periodo de recuperacion expirado")));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudText>(16);
            builder.AddComponentParameter(17, "Typo", Typo.caption);
            builder.AddComponentParameter(18, "Color", Color.Warning);
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(b =>
            {
                // Pluralizes both words together: 1 gives "1 dia restante", 7 gives "7 dias
                // restantes". Zero or negative values take the expired branch and never reach
                // here.
                var plural = space.DaysRemaining == 1 ? "" : "s";
                b.AddContent(20, space.DaysRemaining);
                b.AddContent(21, " dia");
                b.AddContent(22, plural);
                b.AddContent(23, " restante");
                b.AddContent(24, plural);
            }));
            builder.CloseComponent();
        }
    };

    /// <summary>
    /// Loads the list once; setting _loading to false afterwards lets the next render choose
    /// between the empty message and the cards.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _spaces = await TenantApi.GetDeletedTenantsAsync();
        _loading = false;
    }

    private async Task ReactivateAsync(DeletedTenantDto space)
    {
        // Marking the row before the await and forcing a render disables its button and shows the
        // spinner while the request runs, so a second click on the same space cannot start another
        // reactivation. A click on another space while one is in flight does nothing.
        if (_reactivatingId.HasValue) return;
        _reactivatingId = space.TenantId;
        StateHasChanged();

        try
        {
            // A non-null response means success; otherwise error may carry a message from the
            // service.
            var (response, error) = await TenantApi.ReactivateTenantAsync(space.TenantId);

            if (response != null)
            {
                // The response is applied before navigating so the root page is reached with the
                // new auth state for the reactivated space; replace: true keeps this page out of
                // the back history.
                await AuthService.ApplyAuthResponseAsync(response);
                Nav.NavigateTo("/", replace: true);
            }
            else
            {
                // Falls back to a generic message when the service gives no error text.
                Snackbar.Add(error ?? "No se pudo reactivar el espacio.", Severity.Error);
            }
        }
        finally
        {
            // Cleared in finally so a failed or throwing request re-enables the button; the
            // EventCallback created with this as receiver re-renders the component once the
            // handler's task completes.
            _reactivatingId = null;
        }
    }

    /// <summary>
    /// Builds up to two uppercase letters for the avatar. With two or more words it takes the first
    /// letter of the first two, so "Casa Familiar" gives "CF"; one word gives its first two
    /// characters, so "Ahorros" gives "AH"; a one-character name is returned uppercased and an
    /// empty one as empty.
    /// </summary>
    private static string GetInitials(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2) return $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant();
        // Slices the raw name rather than parts[0], so a single word with a leading space, " Ab",
        // gives " A".
        return name.Length >= 2 ? name[..2].ToUpperInvariant() : name.ToUpperInvariant();
    }
}
