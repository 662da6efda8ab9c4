/*
 * Renders a hand-built Blazor page where a signed-in user names a new space and posts that name to
 * the tenants API. BuildRenderTree lays out a centered card and hands its contents to BuildForm.
 * In the form, the text field writes into _name, and both the button and the Enter key run
 * CreateAsync. CreateAsync shares _name, _error and _loading with the render code. _loading
 * disables the inputs and shows a spinner while a request runs, and _error appears as an alert on
 * the next render. On success, the returned auth response is applied before navigating home.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Core.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace Lansanex.MyFinances.Maui.Pages.Auth;

[Route("/create-space")]
public class CreateSpacePage : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;
    [Inject] private IAuthService AuthService { get; set; } = default!;

    private string _name = string.Empty;
    private string? _error;
    /// <summary>
    /// Set for the whole request; it disables both inputs and makes a repeated CreateAsync call
    /// return at once.
    /// </summary>
    private bool _loading;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "Crear espacio — My Finances")));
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
            container.AddAttribute(11, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(12);
                paper.AddComponentParameter(13, "Spacing", 3);
                paper.AddAttribute(14, "ChildContent", (RenderFragment)BuildForm);
                paper.CloseComponent();
            }));
            container.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Sequence numbers run in blocks of ten per component, starting at 20, so each call site keeps
    /// a fixed number. The conditional alert has its own block (60–64), so showing or hiding it
    /// leaves the other components matched by the render diff.
    /// </summary>
    private void BuildForm(RenderTreeBuilder form)
    {
        form.OpenComponent<MudButton>(20);
        form.AddComponentParameter(21, "Variant", Variant.Text);
        form.AddComponentParameter(22, "StartIcon", Icons.Material.Filled.ArrowBack);
        // The back target depends on whether the auth service holds a tenant id: "/" if it does,
        // "/no-space" if not.
        form.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Nav.NavigateTo(AuthService.TenantId.HasValue ? "/" : "/no-space")));
        form.AddComponentParameter(24, "Style", "align-self:flex-start; padding-left:0; min-width:0;");
        form.AddAttribute(25, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(26, "Volver")));
        form.CloseComponent();

        form.OpenComponent<MudText>(30);
        form.AddComponentParameter(31, "Typo", Typo.h5);
        form.AddAttribute(32, "ChildContent", (RenderFragment)(content =>
            content.AddContent(33, "Crear tu espacio")));
        form.CloseComponent();

        form.OpenComponent<MudText>(40);
        form.AddComponentParameter(41, "Typo", Typo.body2);
        form.AddComponentParameter(42, "Color", Color.Secondary);
        form.AddAttribute(43, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(44, "Un espacio es donde viven tus cuentas y movimientos. Podes invitar gente despues.")));
        form.CloseComponent();

        form.OpenComponent<MudTextField<string>>(50);
        form.AddComponentParameter(51, "Label", "Nombre del espacio");
        form.AddComponentParameter(52, "Placeholder", "Ej: Personal");
        form.AddComponentParameter(53, "MaxLength", 60);
        form.AddComponentParameter(54, "Variant", Variant.Outlined);
        form.AddComponentParameter(55, "Disabled", _loading);
        // Immediate pushes each keystroke into _name, so an Enter press handled by OnKeyDown
        // submits the current text rather than the value from the last blur.
        form.AddComponentParameter(56, "Immediate", true);
        form.AddComponentParameter(57, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        form.AddComponentParameter(58, "Value", _name);
        form.AddComponentParameter(59, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _name = value));
        form.CloseComponent();

        if (!string.IsNullOrEmpty(_error))
        {
            form.OpenComponent<MudAlert>(60);
            form.AddComponentParameter(61, "Severity", Severity.Error);
            form.AddComponentParameter(62, "Dense", true);
            form.AddAttribute(63, "ChildContent", (RenderFragment)(content =>
                content.AddContent(64, _error)));
            form.CloseComponent();
        }

        form.OpenComponent<MudButton>(70);
        form.AddComponentParameter(71, "Variant", Variant.Filled);
        form.AddComponentParameter(72, "Color", Color.Primary);
        form.AddComponentParameter(73, "FullWidth", true);
        form.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
        form.AddComponentParameter(75, "Disabled", _loading);
        form.AddAttribute(76, "ChildContent", (RenderFragment)(content =>
        {
            // While loading, the button holds only the spinner; the return skips the label.
            if (_loading)
            {
                content.OpenComponent<MudProgressCircular>(77);
                content.AddComponentParameter(78, "Size", Size.Small);
                content.AddComponentParameter(79, "Indeterminate", true);
                content.CloseComponent();
                return;
            }

            content.AddMarkupContent(80, "<span>Crear espacio</span>");
        }));
        form.CloseComponent();
    }

    private async Task CreateAsync()
    {
        // Clicks and Enter presses both land here, so a second trigger during an in-flight request
        // is ignored.
        if (_loading)
        {
            return;
        }

        // Cleared first so a message from an earlier attempt does not stay next to a new result.
        _error = null;
        // Names such as "" or "   " are rejected locally without any request; other names are sent
        // exactly as typed.
        if (string.IsNullOrWhiteSpace(_name))
        {
            _error = "El nombre del espacio es obligatorio.";
            return;
        }

        _loading = true;
        // Queues a render so the disabled field and spinner appear while the awaits below are
        // pending.
        StateHasChanged();

        try
        {
            // A null token means no usable session, so the user goes to login; replace keeps this
            // page out of history.
            var token = await AuthService.GetValidAccessTokenAsync();
            if (token is null)
            {
                Nav.NavigateTo("/login", replace: true);
                return;
            }

            // The anonymous object is sent as a JSON body with a single Name property.
            var response = await Api.PostAuthenticatedAsync("api/tenants", new { Name = _name }, token);
            if (response.IsSuccessStatusCode)
            {
                AuthResponse? auth;
                try
                {
                    // A body that is not valid AuthResponse JSON throws here; it is reported as an
                    // error, and the finally block still clears _loading.
                    auth = await response.Content.ReadFromJsonAsync<AuthResponse>();
                }
                catch
                {
                    _error = "Respuesta inesperada del servidor. Intenta de nuevo.";
                    return;
                }

                if (auth is null)
                {
                    _error = "Respuesta vacia del servidor. Intenta de nuevo.";
                    return;
                }

                // Awaited before navigating, so the session update finishes before the home route
                // loads.
                await AuthService.ApplyAuthResponseAsync(auth);
                Nav.NavigateTo("/", replace: true);
                return;
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A 401 ends the local session through LogoutAsync and then sends the user to
                // login.
                await AuthService.LogoutAsync();
                Nav.NavigateTo("/login", replace: true);
                return;
            }

            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                // Any 400 maps to this fixed message; the response body is not read.
                _error = "El nombre del espacio no puede estar vacio.";
                return;
            }

            // Every other status shows its numeric code plus the body text. For example, a 409
            // with body "taken" shows "Error 409: taken", and a 409 with an empty or unreadable
            // body shows "Error 409.".
            var detail = string.Empty;
            try
            {
                detail = await response.Content.ReadAsStringAsync();
            }
            catch
            {
            }

            _error = string.IsNullOrWhiteSpace(detail)
                ? $"Error {(int)response.StatusCode}."
                : $"Error {(int)response.StatusCode}: {detail}";
        }
        catch (HttpRequestException)
        {
            _error = "No se pudo conectar con el servidor.";
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports timeouts as TaskCanceledException, so they get the same
            // connection message as network failures.
            _error = "No se pudo conectar con el servidor.";
        }
        finally
        {
            // Runs on every path, including early returns and navigation. Because the handler is
            // an EventCallback, the component re-renders after it completes, which re-enables the
            // inputs and shows any new _error.
            _loading = false;
        }
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // Only the Enter key value submits; all other keys pass through to the text field
        // unchanged.
        if (e.Key == "Enter")
        {
            await CreateAsync();
        }
    }
}
