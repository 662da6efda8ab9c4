/*
 * Lets a user join an existing space by typing an invitation code or pasting a full invitation
 * link. The page renders a single form. JoinAsync runs from the button or from Enter; it validates
 * the input, reduces a pasted link to its token with ExtractCode, and passes the result to
 * IAuthService.AcceptInvitationAsync. On success it navigates to the home route and replaces this
 * page in history. On failure it puts the service's error, or a generic message, into _error for
 * the alert. Where the back button leads depends on whether AuthService already holds a tenant id.
 */
using Lansanex.MyFinances.Maui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace Lansanex.MyFinances.Maui.Pages.Auth;

[Route("/join-space")]
public class JoinSpacePage : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Supplies TenantId for the back button's target and performs AcceptInvitationAsync.
    /// </summary>
    [Inject] private IAuthService AuthService { get; set; } = default!;

    /// <summary>
    /// Raw field text, which may be a bare code or a whole link. It is trimmed and reduced only
    /// inside JoinAsync.
    /// </summary>
    private string _code = string.Empty;
    private string? _error;
    private bool _loading;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Unirme a un espacio — My Finances")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "auth-page-center");
        builder.OpenComponent<MudContainer>(5);
        builder.AddComponentParameter(6, "MaxWidth", MaxWidth.Small);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(container =>
        {
            container.OpenComponent<MudPaper>(8);
            container.AddComponentParameter(9, "Elevation", 2);
            container.AddComponentParameter(10, "Class", "pa-8");
            container.AddAttribute(11, "ChildContent", new RenderFragment(RenderForm));
            container.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudButton>(3);
            stack.AddComponentParameter(4, "Variant", Variant.Text);
            stack.AddComponentParameter(5, "StartIcon", Icons.Material.Filled.ArrowBack);
            // TenantId is read at click time because it sits inside the lambda. A user who already
            // has a space goes to "/", and anyone else goes to "/no-space".
            stack.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(AuthService.TenantId.HasValue ? "/" : "/no-space")));
            stack.AddComponentParameter(7, "Style", "align-self:flex-start; padding-left:0; min-width:0;");
            stack.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(9, "Volver")));
            stack.CloseComponent();

            stack.OpenElement(10, "div");
            stack.OpenComponent<MudText>(11);
            stack.AddComponentParameter(12, "Typo", Typo.h5);
            stack.AddAttribute(13, "ChildContent", (RenderFragment)(text => text.AddContent(14, "Unirme a un espacio existente")));
            stack.CloseComponent();
            stack.OpenComponent<MudText>(15);
            stack.AddComponentParameter(16, "Typo", Typo.body2);
            stack.AddComponentParameter(17, "Color", Color.Secondary);
            stack.AddComponentParameter(18, "Class", "mt-1");
            stack.AddAttribute(19, "ChildContent", (RenderFragment)(text => text.AddContent(20, "Pedile el codigo de invitacion al administrador.")));
            stack.CloseComponent();
            stack.CloseElement();

            stack.OpenComponent<MudTextField<string>>(21);
            stack.AddComponentParameter(22, "Label", "Codigo de invitacion");
            stack.AddComponentParameter(23, "Variant", Variant.Outlined);
            stack.AddComponentParameter(24, "Disabled", _loading);
            stack.AddComponentParameter(25, "Placeholder", "K7XQ2LMN");
            // Updates _code on every keystroke so Enter submits the text currently shown.
            stack.AddComponentParameter(26, "Immediate", true);
            stack.AddComponentParameter(27, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
            stack.AddComponentParameter(28, "HelperText", "Tambien podes pegar el link completo de la invitacion.");
            stack.AddComponentParameter(29, "Value", _code);
            stack.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _code = value));
            stack.CloseComponent();

            // The alert is added only when _error has text. Its sequence numbers are fixed, so the
            // button's identity stays stable across renders.
            if (!string.IsNullOrEmpty(_error))
            {
                stack.OpenComponent<MudAlert>(31);
                stack.AddComponentParameter(32, "Severity", Severity.Error);
                stack.AddComponentParameter(33, "Dense", true);
                stack.AddAttribute(34, "ChildContent", (RenderFragment)(alert => alert.AddContent(35, _error)));
                stack.CloseComponent();
            }

            stack.OpenComponent<MudButton>(36);
            stack.AddComponentParameter(37, "Variant", Variant.Filled);
            stack.AddComponentParameter(38, "Color", Color.Primary);
            stack.AddComponentParameter(39, "FullWidth", true);
            stack.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, JoinAsync));
            stack.AddComponentParameter(41, "Disabled", _loading);
            stack.AddAttribute(42, "ChildContent", (RenderFragment)(content =>
            {
                if (_loading)
                {
                    content.OpenComponent<MudProgressCircular>(43);
                    content.AddComponentParameter(44, "Size", Size.Small);
                    content.AddComponentParameter(45, "Indeterminate", true);
                    content.CloseComponent();
                }
                else
                {
                    content.AddMarkupContent(46, "<span>Continuar</span>");
                }
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private async Task JoinAsync()
    {
        // Clears the previous attempt's message before validating again.
        _error = null;
        // Whitespace-only input is rejected here before any service call.
        if (string.IsNullOrWhiteSpace(_code))
        {
            _error = "Ingresa el codigo de invitacion.";
            return;
        }

        // StateHasChanged is called so the spinner and the disabled controls render before the
        // await yields.
        _loading = true;
        StateHasChanged();
        try
        {
            // Acepta tanto el codigo pelado como un link completo pegado.
            var code = ExtractCode(_code.Trim());
            var result = await AuthService.AcceptInvitationAsync(code);
            // replace: true replaces this page in history, so going back does not land on the join
            // form. There is no catch here, so exceptions from AcceptInvitationAsync propagate
            // after finally resets _loading.
            if (result.Success)
                Nav.NavigateTo("/", replace: true);
            else
                _error = result.Error ?? "No se pudo unir al espacio.";
        }
        finally { _loading = false; }
    }

    /// <summary>Si pegaron "https://app/...?token=ABC" extrae "ABC"; si no, devuelve el texto tal cual.</summary>
    private static string ExtractCode(string input)
    {
        // The search is case-insensitive, so "TOKEN=" matches too. The first occurrence wins.
        var idx = input.IndexOf("token=", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return input;
        var start = idx + "token=".Length;
        // The '&' search begins at start, so a parameter before the token does not cut it short.
        // Without a later '&' the token runs to the end of the input.
        var end = input.IndexOf('&', start);
        return end < 0 ? input[start..] : input[start..end];
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // Only the Enter key submits. Other keys are ignored.
        if (e.Key == "Enter") await JoinAsync();
    }
}
