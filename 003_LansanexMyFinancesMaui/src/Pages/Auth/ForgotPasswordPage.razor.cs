/*
 * Renders a password-recovery screen that takes an email, posts it without authentication to
 * api/auth/forgot-password, and then replaces the form with a confirmation panel. BuildRenderTree
 * builds the page shell and, on every render, picks RenderSent or RenderForm from the _sent flag,
 * so setting that flag is all the switch needs. SendAsync runs from the button or from Enter in
 * the email field. It validates the input, sets _loading for the length of the request, and
 * records either success in _sent or a message in _error, which RenderForm shows as an alert. The
 * confirmation text reads the same whether or not the address is registered.
 */
using Lansanex.MyFinances.Maui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace Lansanex.MyFinances.Maui.Pages.Auth;

[Route("/forgot-password")]
public class ForgotPasswordPage : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;

    /// <summary>
    /// Bound two-way to the email field through Value and ValueChanged. It starts empty, so
    /// SendAsync's blank check catches a field the user never touched.
    /// </summary>
    private string _email = string.Empty;
    /// <summary>
    /// A null or empty value hides the alert. SendAsync clears it at the start of each attempt so a
    /// message from an earlier attempt does not stay on screen.
    /// </summary>
    private string? _error;
    /// <summary>
    /// While true, the field and the button are disabled and the button label becomes a spinner.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Nothing in this component sets this back to false. Once the confirmation panel appears, the
    /// form does not return until the page is created again.
    /// </summary>
    private bool _sent;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Recuperar contraseña — My Finances")));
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
            // A new delegate is chosen on each render, so flipping _sent and re-rendering swaps
            // the whole panel content.
            container.AddAttribute(11, "ChildContent", _sent ? new RenderFragment(RenderSent) : new RenderFragment(RenderForm));
            container.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderSent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudIcon>(4);
            stack.AddComponentParameter(5, "Icon", Icons.Material.Filled.MarkEmailRead);
            stack.AddComponentParameter(6, "Color", Color.Primary);
            stack.AddComponentParameter(7, "Style", "font-size:56px;");
            stack.CloseComponent();

            stack.OpenComponent<MudText>(8);
            stack.AddComponentParameter(9, "Typo", Typo.h6);
            stack.AddComponentParameter(10, "Align", Align.Center);
            stack.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(12, "Revisa tu email")));
            stack.CloseComponent();

            stack.OpenComponent<MudText>(13);
            stack.AddComponentParameter(14, "Typo", Typo.body2);
            stack.AddComponentParameter(15, "Color", Color.Secondary);
            stack.AddComponentParameter(16, "Align", Align.Center);
            stack.AddAttribute(17, "ChildContent", (RenderFragment)(text => text.AddContent(18, "Si ese email esta registrado, te enviamos instrucciones para recuperar tu contraseña.")));
            stack.CloseComponent();

            stack.OpenComponent<MudText>(19);
            stack.AddComponentParameter(20, "Typo", Typo.caption);
            stack.AddComponentParameter(21, "Color", Color.Secondary);
            stack.AddComponentParameter(22, "Align", Align.Center);
            stack.AddAttribute(23, "ChildContent", (RenderFragment)(text => text.AddContent(24, "Revisa tambien la carpeta de spam.")));
            stack.CloseComponent();

            stack.OpenComponent<MudButton>(25);
            stack.AddComponentParameter(26, "Variant", Variant.Outlined);
            stack.AddComponentParameter(27, "Color", Color.Primary);
            // Navigates to the same login route as the back arrow on the form.
            stack.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/login")));
            stack.AddAttribute(29, "ChildContent", (RenderFragment)(text => text.AddContent(30, "Volver a iniciar sesion")));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudStack>(3);
            stack.AddComponentParameter(4, "Row", true);
            stack.AddComponentParameter(5, "AlignItems", AlignItems.Center);
            stack.AddComponentParameter(6, "Spacing", 1);
            stack.AddAttribute(7, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudIconButton>(8);
                header.AddComponentParameter(9, "Icon", Icons.Material.Filled.ArrowBack);
                header.AddComponentParameter(10, "Color", Color.Default);
                header.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/login")));
                header.CloseComponent();

                header.OpenComponent<MudText>(12);
                header.AddComponentParameter(13, "Typo", Typo.h5);
                header.AddAttribute(14, "ChildContent", (RenderFragment)(text => text.AddContent(15, "Recuperar contraseña")));
                header.CloseComponent();
            }));
            stack.CloseComponent();

            stack.OpenComponent<MudText>(16);
            stack.AddComponentParameter(17, "Typo", Typo.body2);
            stack.AddComponentParameter(18, "Color", Color.Secondary);
            stack.AddAttribute(19, "ChildContent", (RenderFragment)(text => text.AddContent(20, "Ingresa tu email y te enviamos un link para restablecer tu contraseña.")));
            stack.CloseComponent();

            stack.OpenComponent<MudTextField<string>>(21);
            stack.AddComponentParameter(22, "Label", "Email");
            stack.AddComponentParameter(23, "InputType", InputType.Email);
            stack.AddComponentParameter(24, "Variant", Variant.Outlined);
            stack.AddComponentParameter(25, "Disabled", _loading);
            // Immediate makes the field push its value on every keystroke instead of on blur. This
            // keeps _email current when Enter reaches SendAsync through OnKeyDown before the field
            // loses focus.
            stack.AddComponentParameter(26, "Immediate", true);
            stack.AddComponentParameter(27, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
            stack.AddComponentParameter(28, "Value", _email);
            stack.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _email = value));
            stack.CloseComponent();

            // The alert is emitted only when there is a message. Its sequence numbers are fixed,
            // so the diff still matches the button below whether or not the alert is present.
            if (!string.IsNullOrEmpty(_error))
            {
                stack.OpenComponent<MudAlert>(30);
                stack.AddComponentParameter(31, "Severity", Severity.Error);
                stack.AddComponentParameter(32, "Dense", true);
                stack.AddAttribute(33, "ChildContent", (RenderFragment)(alert => alert.AddContent(34, _error)));
                stack.CloseComponent();
            }

            stack.OpenComponent<MudButton>(35);
            stack.AddComponentParameter(36, "Variant", Variant.Filled);
            stack.AddComponentParameter(37, "Color", Color.Primary);
            stack.AddComponentParameter(38, "FullWidth", true);
            stack.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SendAsync));
            stack.AddComponentParameter(40, "Disabled", _loading);
            stack.AddAttribute(41, "ChildContent", (RenderFragment)(content =>
            {
                // The spinner replaces the label while _loading is true, so the button keeps
                // showing that work is in progress.
                if (_loading)
                {
                    content.OpenComponent<MudProgressCircular>(42);
                    content.AddComponentParameter(43, "Size", Size.Small);
                    content.AddComponentParameter(44, "Indeterminate", true);
                    content.CloseComponent();
                }
                else
                {
                    content.AddMarkupContent(45, "<span>Enviar instrucciones</span>");
                }
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private async Task SendAsync()
    {
        _error = null;
        if (string.IsNullOrWhiteSpace(_email))
        {
            _error = "El email es obligatorio.";
            return;
        }

        // StateHasChanged is called before the await so the disabled controls and the spinner
        // appear while the request is pending. The EventCallback re-renders again after the task
        // ends, which shows either the _sent panel or _error.
        _loading = true;
        StateHasChanged();
        try
        {
            // The response is not inspected. Reaching the next line only means this call did not
            // throw.
            await Api.PostAnonymousAsync("api/auth/forgot-password", new { Email = _email });
            _sent = true;
        }
        catch (HttpRequestException) { _error = "No se pudo conectar con el servidor."; }
        catch (TaskCanceledException) { _error = "No se pudo conectar con el servidor."; }
        finally { _loading = false; }
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // Only the Enter key submits. Every other key is ignored.
        if (e.Key == "Enter") await SendAsync();
    }
}
