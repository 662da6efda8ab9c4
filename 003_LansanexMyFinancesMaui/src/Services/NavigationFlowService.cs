using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using Lansanex.MyFinances.Maui.Shared;

namespace Lansanex.MyFinances.Maui.Services;

/// <summary>
/// Navegacion gobernable de la app: centraliza toda navegacion por codigo y
/// lleva la pila de historial (<see cref="NavigationHistory"/>) para que el
/// back del telefono y las flechas superiores actuen de una sola forma.
/// Tambien gobierna dialogos y paneles abiertos (el back los cierra antes que
/// navegar).
/// </summary>
public sealed class NavigationFlowService : IDisposable
{
    private enum PendingOp { None, Replace, Back, Push }

    private readonly NavigationManager _nav;
    private readonly IDialogService _dialogs;
    private readonly IJSRuntime _js;
    private readonly IAuthService _auth;
    private readonly NavigationHistory _history;
    private PendingOp _pending;
    private string? _pendingTarget;

    // Salida frenada por cambios sin guardar: lo que queda con la confirmacion.
    // La pila antes de la operacion (para restaurarla si el usuario se queda) y
    // la operacion a reintentar si se confirma.
    private List<string>? _stackBeforeOp;
    /// <summary>
    /// Replays the whole Run, so the stack is re-captured before the operation repeats.
    /// </summary>
    private Action? _replayOp;

    private ChangeTracker? _tracker;
    private bool _confirming;

    // Espera tras quitar el foco del campo activo, para que su valor se confirme.
    private static readonly TimeSpan FieldCommitDelay = TimeSpan.FromMilliseconds(50);

    // Guard de cambios sin guardar contra cualquier cambio de ubicacion (cubre el boton de
    // retroceso del navegador y el back del sistema que no pasan por Run()).
    private readonly IDisposable _locationChangingRegistration;

    /// <summary>Preferencia persistente: avisar antes de salir con cambios sin guardar.</summary>
    public const string ConfirmDiscardPreferenceKey = "nav.confirmDiscard";

    public static bool ConfirmDiscard
    {
        get => AppPreferences.Get(ConfirmDiscardPreferenceKey, true);
        set => AppPreferences.Set(ConfirmDiscardPreferenceKey, value);
    }

    private readonly List<Func<Task>> _overlays = [];
    private readonly List<IDialogReference> _openDialogs = [];

    public NavigationFlowService(
        NavigationManager nav, IDialogService dialogs, IJSRuntime js, IAuthService auth)
    {
        _nav = nav;
        _dialogs = dialogs;
        _js = js;
        _auth = auth;
        // Seeds the stack with the screen the app opened on, so back has a bottom entry before any
        // navigation.
        _history = new NavigationHistory(RelativeUrl(_nav.Uri));
        _nav.LocationChanged += OnLocationChanged;
        _locationChangingRegistration = _nav.RegisterLocationChangingHandler(OnLocationChanging);
        _dialogs.DialogInstanceAddedAsync += OnDialogAdded;
        _dialogs.OnDialogCloseRequested += OnDialogCloseRequested;
    }

    /// <summary>Pila de URLs relativas (para depuracion).</summary>
    public IReadOnlyList<string> Stack => _history.Stack;

    /// <summary>URL absoluta a relativa a la base ("/" en la raiz), con "/" inicial.</summary>
    private string RelativeUrl(string absolute) => "/" + _nav.ToBaseRelativePath(absolute);

    /// <summary>Navega reemplazando la entrada actual del historial (back no regresa a ella).</summary>
    public void ReplaceWith(string url) =>
        Run(() =>
        {
            SetPending(PendingOp.Replace, url);
            _nav.NavigateTo(url, replace: true);
        });

    /// <summary>Navega agregando una entrada nueva al historial.</summary>
    public void Push(string url) =>
        Run(() =>
        {
            SetPending(PendingOp.Push, url);
            _nav.NavigateTo(url);
        });

    /// <summary>
    /// Cierra la pantalla actual desde su propio codigo (guardar, cancelar o
    /// navegar en la seccion) y vuelve a la pantalla anterior del historial.
    /// </summary>
    public void Done() =>
        Run(() => NavigateBack(_history.Pop()));

    /// <summary>
    /// Aplica el back gobernado: primero cierra lo que este abierto encima de
    /// la pantalla (desplegables, dialogos y paneles); si no hay nada, navega
    /// segun la pila (<see cref="NavigationHistory"/>).
    /// </summary>
    public async Task<BackOutcome> BackAsync()
    {
        // Lo que hubiera abierto (desplegables, dialogos y paneles) se cierra
        // primero y cuenta como back atendido.
        if (await CloseTopOverlayAsync())
        {
            AppBackButton.Log("Back: se cerro algo abierto encima");
            return BackOutcome.Handled;
        }

        AppBackButton.Log($"Back con pila [{string.Join(" > ", _history.Stack)}]");
        // The field is blurred before Run, so the leave guard compares a snapshot that includes
        // the value just typed.
        await CommitFocusedFieldAsync();
        string? target = null;
        Run(() =>
        {
            // Con un espacio abierto, el back desde select-space vuelve a la raiz.
            target = _history.Back(hasActiveSpace: _auth.TenantId is not null);
            AppBackButton.Log($"Back: destino {target ?? "(segundo plano)"}");
            if (target is not null)
            {
                NavigateBack(target);
            }
        });
        // Null means the stack sits at a gate or the root. MoveToBackground lets the platform send the
        // app to the background.
        return target is null ? BackOutcome.MoveToBackground : BackOutcome.Handled;
    }

    /// <summary>
    /// Con un formulario seguido, quita el foco del campo activo para que su
    /// valor se confirme antes de comparar cambios.
    /// </summary>
    private async Task CommitFocusedFieldAsync()
    {
        if (_tracker is null)
        {
            return;
        }

        try
        {
            if (await _js.InvokeAsync<bool>("mfBack.blurActive"))
            {
                await Task.Delay(FieldCommitDelay);
            }
        }
        catch (JSException)
        {
            // La pagina aun no esta lista para JS.
        }
    }

    private void Run(Action op)
    {
        // The stack is captured before op changes it, because Back and Pop change the history
        // before the navigation is confirmed.
        _stackBeforeOp = [.. _history.Stack];
        _replayOp = () => Run(op);
        op();
    }

    private void NavigateBack(string url)
    {
        SetPending(PendingOp.Back, url);
        // A back navigation replaces the browser entry, so the WebView history does not grow with
        // each back. The stack was already popped, and OnLocationChanged records nothing for Back.
        _nav.NavigateTo(url, replace: true);
    }

    private void SetPending(PendingOp op, string url)
    {
        _pending = op;
        // The target is stored in the same relative form as the URLs that OnLocationChanged
        // receives, so the two compare equal.
        _pendingTarget = RelativeUrl(_nav.ToAbsoluteUri(url).ToString());
    }

    /// <summary>
    /// Descarta la operacion pendiente (sin consumirla) tras un intento de
    /// navegacion cancelado para no afectar al siguiente cambio de ubicacion.
    /// </summary>
    private void ClearPending()
    {
        _pending = PendingOp.None;
        _pendingTarget = null;
    }

    // Solo el path cuenta para comparar: query string y fragmento se ignoran,
    // asi una operacion con query string casa con la ubicacion real.
    private static string PathOf(string relativeUrl) =>
        relativeUrl.Split('?', '#')[0].TrimEnd('/');

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        var url = RelativeUrl(e.Location);
        // Solo es "nuestra" una ubicacion que coincide con el destino pedido en la
        // operacion pendiente. Si divergen (navegacion externa: enlace, URL o back del
        // navegador) se trata como navegacion del sistema para que la pila siga la
        // URL real de Blazor.
        var op = _pending != PendingOp.None
                 && _pendingTarget is not null
                 && string.Equals(PathOf(url), PathOf(_pendingTarget), StringComparison.OrdinalIgnoreCase)
            ? _pending
            : PendingOp.None;

        if (op != PendingOp.None)
        {
            // La operacion pedida llego: ya no queda pendiente.
            ClearPending();
            // Once the operation has landed, nothing is left to restore or replay.
            _stackBeforeOp = null;
            _replayOp = null;
        }

        // Se dejo la URL del formulario seguido: el seguimiento ya no corresponde.
        if (_tracker is not null && _tracker.Url != _nav.Uri)
        {
            _tracker = null;
        }

        switch (op)
        {
            case PendingOp.Replace:
                _history.RecordReplace(url);
                break;
            case PendingOp.Push:
                _history.RecordPush(url);
                break;
            case PendingOp.Back:
                break;
            default:
                _history.RecordNavigation(url);
                break;
        }

        AppBackButton.Log($"Navegacion {op} a {url}: pila [{string.Join(" > ", _history.Stack)}]");
        AppBackButton.NotifyNavigated();
    }

    /// <summary>
    /// Sigue los cambios de un formulario: la URL actual y los datos tal como
    /// estan al abrir. La pantalla dispone el resultado al salir; el guard de
    /// salida lo consulta con <see cref="ChangeTracker.HasChanges"/>.
    /// </summary>
    public IDisposable TrackChanges(Func<string> snapshot)
    {
        _tracker = new ChangeTracker(this, _nav.Uri, snapshot);
        return _tracker;
    }

    /// <summary>
    /// Frena cualquier cambio de ubicacion si el formulario actual tiene cambios
    /// sin guardar, o mientras se pide la confirmacion. Registrar el guard mas alla
    /// de los botones propios cubre el boton de retroceso del navegador y el back
    /// del sistema.
    /// </summary>
    private ValueTask OnLocationChanging(LocationChangingContext context)
    {
        if (!_confirming && !ShouldConfirmLeaving(context.TargetLocation))
        {
            return ValueTask.CompletedTask;
        }

        context.PreventNavigation();
        var target = context.TargetLocation;
        // If nothing was pending, this was an external navigation, so the retry navigates straight
        // to the target. Otherwise the recorded operation is replayed, which re-runs the history
        // change.
        var op = _pending == PendingOp.None ? () => _nav.NavigateTo(target) : _replayOp;
        if (_stackBeforeOp is not null)
        {
            // The navigation never happened, so the stack goes back to how it was before the
            // operation changed it.
            _history.Restore(_stackBeforeOp);
        }

        ClearPending();
        _stackBeforeOp = null;
        _replayOp = null;
        AppBackButton.Log($"Salida frenada hacia {target}: hay cambios sin guardar");
        // While the dialog is already open, further attempts are blocked silently instead of
        // opening a second dialog.
        if (!_confirming)
        {
            _ = ConfirmDiscardAsync(op);
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// True si el formulario seguido en la URL actual tiene cambios sin guardar,
    /// el aviso esta activo y el destino no es una pantalla fuera de la app del
    /// espacio.
    /// </summary>
    private bool ShouldConfirmLeaving(string targetLocation)
    {
        if (_tracker is null || _tracker.Url != _nav.Uri || !ConfirmDiscard)
        {
            return false;
        }

        // Leaving for login or space screens skips the prompt, so sign-out and space switching are
        // never blocked.
        if (NavigationHistory.Classify(RelativeUrl(_nav.ToAbsoluteUri(targetLocation).ToString()))
            == ScreenLevel.Outside)
        {
            return false;
        }

        try
        {
            return _tracker.HasChanges();
        }
        catch (Exception)
        {
            // A snapshot that fails counts as no changes, so an error never traps the user on the
            // form.
            return false;
        }
    }

    private async Task ConfirmDiscardAsync(Action? replay)
    {
        _confirming = true;
        bool discard;
        try
        {
            var dialog = await _dialogs.ShowAsync<DiscardChangesDialog>(
                string.Empty, new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
            var result = await dialog.Result;
            discard = result is not null && !result.Canceled;
            // The "don't ask again" choice only sticks when the user confirms the discard.
            if (discard && result!.Data is bool remember && remember)
            {
                ConfirmDiscard = false;
            }
        }
        catch (Exception)
        {
            discard = false;
        }
        finally
        {
            _confirming = false;
        }

        if (!discard)
        {
            return;
        }

        // The tracker is cleared before the replay, so the guard lets the retried navigation
        // through.
        _tracker = null;
        replay?.Invoke();
    }

    private sealed class ChangeTracker : IDisposable
    {
        private readonly NavigationFlowService _owner;
        private readonly Func<string> _snapshot;
        private readonly string _initial;

        public ChangeTracker(NavigationFlowService owner, string url, Func<string> snapshot)
        {
            _owner = owner;
            _snapshot = snapshot;
            // The initial snapshot is taken at construction. The form must already hold its loaded
            // data when it calls TrackChanges.
            _initial = snapshot();
            Url = url;
        }

        public string Url { get; }

        public bool HasChanges() => _snapshot() != _initial;

        public void Dispose()
        {
            // A tracker from an older screen must not clear the one registered by the screen that
            // replaced it.
            if (ReferenceEquals(_owner._tracker, this))
            {
                _owner._tracker = null;
            }
        }
    }

    /// <summary>
    /// Registra un panel lateral abierto (el drawer) para que el back lo cierre.
    /// Disponer el token al desmontar el panel.
    /// </summary>
    public IDisposable RegisterOverlay(Func<Task> close)
    {
        _overlays.Add(close);
        return new OverlayToken(this, close);
    }

    private sealed class OverlayToken(NavigationFlowService owner, Func<Task> close) : IDisposable
    {
        /// <summary>
        /// Only the first matching delegate is removed. It may already be gone if back closed it
        /// earlier.
        /// </summary>
        public void Dispose() => owner._overlays.Remove(close);
    }

    private Task OnDialogAdded(IDialogReference reference)
    {
        _openDialogs.Add(reference);
        return Task.CompletedTask;
    }

    // Un dialogo que pide cerrarse sale de la lista.
    private void OnDialogCloseRequested(IDialogReference reference, DialogResult? _) =>
        _openDialogs.Remove(reference);

    /// <summary>
    /// Cierra el dialogo o panel lateral (drawer) mas reciente abierto encima
    /// de la pantalla. Devuelve false si no habia ninguno.
    /// </summary>
    private async Task<bool> CloseTopOverlayAsync()
    {
        // Desplegables hechos con popover: los cierra el JS, antes que dialogos y paneles.
        try
        {
            // Popovers are closed first because they sit above dialogs and drawers.
            if (await _js.InvokeAsync<bool>("mfBack.closeTopPopover"))
            {
                return true;
            }
        }
        catch (JSException)
        {
            // La pagina aun no esta lista para JS.
        }

        if (_overlays.Count > 0)
        {
            var top = _overlays[^1];
            _overlays.RemoveAt(_overlays.Count - 1);
            // The close delegate is removed before it is awaited, so a second back during the
            // close does not run it twice.
            await top();
            return true;
        }

        // Dialogos ya cerrados por otra via: se limpian antes de usar.
        _openDialogs.RemoveAll(d => d.Result.IsCompleted);
        if (_openDialogs.Count > 0)
        {
            var top = _openDialogs[^1];
            _openDialogs.RemoveAt(_openDialogs.Count - 1);
            // Cancel is used so the caller's dialog result reads as dismissed, not confirmed.
            top.Close(DialogResult.Cancel());
            return true;
        }

        return false;
    }

    public void Dispose()
    {
        _nav.LocationChanged -= OnLocationChanged;
        _locationChangingRegistration.Dispose();
        _dialogs.DialogInstanceAddedAsync -= OnDialogAdded;
        _dialogs.OnDialogCloseRequested -= OnDialogCloseRequested;
    }
}
