using System.Text.RegularExpressions;

namespace Lansanex.MyFinances.Maui.Services;

/// <summary>
/// Nivel de una pantalla dentro de la navegacion de la app (URLs relativas a
/// la base, con barra inicial).
/// </summary>
public enum ScreenLevel
{
    /// <summary>Raiz ("/"): su entrada reemplaza la pila entera.</summary>
    Root,

    /// <summary>Pantalla fuera de la app del espacio (login, registro, eleccion de espacio, etc.).</summary>
    Outside,

    /// <summary>Listado de un modulo (p.ej. "/purchases").</summary>
    Section,

    /// <summary>Detalle de un registro (p.ej. "/purchases/{id}").</summary>
    Detail,

    /// <summary>Formulario (".../new", ".../edit", ".../pay" o ".../pay/{id}").</summary>
    Form,
}

/// <summary>
/// Historial de navegacion de la app: pila de URLs clasificadas por
/// <see cref="ScreenLevel"/>. Implementa las reglas del back gobernable:
/// relistar no acumula, un listado vuelve a la raiz, etc.
/// </summary>
public sealed class NavigationHistory
{
    // Pantallas fuera de la app del espacio seleccionado.
    private static readonly string[] OutsidePaths =
    [
        "/login", "/register", "/forgot-password",
        "/select-space", "/no-space", "/create-space", "/join-space", "/deleted-spaces",
    ];

    // Gates donde el back del telefono sale de la app en vez de un back logico.
    private static readonly string[] GatePaths = ["/login", "/select-space", "/no-space"];

    // Listados principales (menu lateral): entrar a uno reemplaza el stack entero
    // por [raiz, destino].
    private static readonly string[] SectionPaths =
    [
        "/purchases", "/paychecks", "/transactions", "/accounts", "/cards",
        "/reports", "/settings", "/settings/categories", "/institutions", "/payees",
    ];

    // Formularios, clasificados por segmento exacto /new, /edit, /pay o /pay/{id}
    // al final de la URL, para que URLs como /pending-purchases no lo disparen por error.
    private static readonly Regex FormPattern = new Regex(
        "(/new|/edit|/pay|/pay/[0-9a-fA-F-]{36})$",
        RegexOptions.Compiled);

    /// <summary>
    /// Always holds at least one URL, except where Restore is given an empty sequence; Current and
    /// Pop both cope with that case.
    /// </summary>
    private readonly List<string> _stack = [];

    public NavigationHistory(string initialUrl) => _stack.Add(initialUrl);

    /// <summary>URLs relativas en orden; el ultimo es la pantalla actual.</summary>
    public IReadOnlyList<string> Stack => _stack;

    /// <summary>Pantalla actual (base-relativa), o "/" si la pila esta vacia.</summary>
    public string Current => _stack.Count == 0 ? "/" : _stack[^1];

    /// <summary>Clasifica una URL relativa segun los patrones.</summary>
    public static ScreenLevel Classify(string relativeUrl)
    {
        // The root arrives as "/" (from RelativeUrl), so trimming the trailing slash leaves ""
        // here; "/?x=1" is also treated as Root.
        var p = PathOnly(relativeUrl);
        if (p.Length == 0)
        {
            return ScreenLevel.Root;
        }

        if (OutsidePaths.Contains(p, StringComparer.OrdinalIgnoreCase))
        {
            return ScreenLevel.Outside;
        }

        if (SectionPaths.Contains(p, StringComparer.OrdinalIgnoreCase))
        {
            return ScreenLevel.Section;
        }

        // Anything that is not root, outside or a listed section counts as a detail page unless it
        // ends in a form segment, so an unknown path is treated as a Detail.
        return FormPattern.IsMatch(p) ? ScreenLevel.Form : ScreenLevel.Detail;
    }

    // URL sin query string, fragmento ni barra final, para comparar rutas.
    private static string PathOnly(string relativeUrl) =>
        relativeUrl.Split('?', '#')[0].TrimEnd('/');

    private static bool SamePath(string a, string b) =>
        string.Equals(PathOnly(a), PathOnly(b), StringComparison.OrdinalIgnoreCase);

    private static bool IsGate(string url) => GatePaths.Contains(PathOnly(url), StringComparer.OrdinalIgnoreCase);

    /// <summary>Avance del sistema o navegacion guiada por el app: registra la URL.</summary>
    public void RecordNavigation(string url)
    {
        // This handles system-driven moves such as links or the browser back. Root and gates drop
        // all history. A section rebuilds the stack as ["/", section], so a listing opened from
        // the menu never stacks on top of the previous screen.
        switch (Classify(url))
        {
            case ScreenLevel.Root:
                Reset(url);
                break;
            // Non-gate outside pages such as /register are appended, so back from them returns to
            // the gate they came from.
            case ScreenLevel.Outside when IsGate(url):
                Reset(url);
                break;
            case ScreenLevel.Section:
                Reset("/", url);
                break;
            default:
                Append(url);
                break;
        }
    }

    /// <summary>Navegacion iniciada por una accion de usuario: solo Root reinicia.</summary>
    public void RecordPush(string url)
    {
        // Pushes made by the user keep history even when they target a section, so back goes to
        // the screen they came from instead of the root.
        if (Classify(url) == ScreenLevel.Root)
        {
            Reset(url);
            return;
        }

        Append(url);
    }

    /// <summary>
    /// Agrega una pantalla (URL relativa) al historial. Si ya existe, recorta
    /// hasta ella (relistar no acumula). Antes de agregar algo que no es un
    /// formulario, saca los formularios del tope.
    /// </summary>
    private void Append(string url)
    {
        // The search runs from the top, so reopening a screen already in the stack cuts the stack
        // back to it. For example, [/, /a, /a/1, /a/1/edit] followed by /a gives [/, /a].
        var existing = _stack.FindLastIndex(s => SamePath(s, url));
        if (existing >= 0)
        {
            // The path matches, but the new URL (with its own query) replaces the stored one.
            _stack.RemoveRange(existing, _stack.Count - existing);
            _stack.Add(url);
            return;
        }

        // Opening a non-form screen leaves the form behind, so open forms on top are dropped. This
        // keeps back after "save then view" from landing on the form again.
        if (Classify(url) != ScreenLevel.Form)
        {
            while (_stack.Count > 0 && Classify(_stack[^1]) == ScreenLevel.Form)
            {
                _stack.RemoveAt(_stack.Count - 1);
            }
        }

        _stack.Add(url);
    }

    /// <summary>Navegacion con reemplazo: cambia el ultimo elemento en vez de agregar.</summary>
    public void RecordReplace(string url)
    {
        if (_stack.Count == 0)
        {
            _stack.Add(url);
            return;
        }

        // Only the top entry is swapped, and no duplicate trimming happens here, unlike in Append.
        _stack[^1] = url;
    }

    /// <summary>
    /// Resuelve el back gobernable. Devuelve la URL adonde navegar, o null si
    /// el back debe salir de la app (gates o nivel Root).
    /// <paramref name="hasActiveSpace"/> indica si hay espacio abierto: con el,
    /// el back desde select-space lleva a la raiz en vez de salir.
    /// </summary>
    public string? Back(bool hasActiveSpace = false)
    {
        var current = Current;
        switch (Classify(current))
        {
            case ScreenLevel.Root:
                return null;

            case ScreenLevel.Outside:
                if (IsGate(current))
                {
                    // select-space con un espacio abierto lleva a la raiz;
                    // cualquier otro gate sale de la app.
                    if (hasActiveSpace && PathOnly(current).Equals("/select-space", StringComparison.OrdinalIgnoreCase))
                    {
                        // The stack collapses to ["/"], so the next back from the root exits the
                        // app.
                        Reset("/");
                        return "/";
                    }

                    return null;
                }

                // An outside page with a screen below it, such as /register opened from /login,
                // pops back normally.
                if (_stack.Count > 1)
                {
                    return Pop();
                }

                // Registro o recuperacion de clave sin historial: el back vuelve a /login.
                var path = PathOnly(current);
                if (path.Equals("/register", StringComparison.OrdinalIgnoreCase)
                    || path.Equals("/forgot-password", StringComparison.OrdinalIgnoreCase))
                {
                    Reset("/login");
                    return "/login";
                }

                return null;

            case ScreenLevel.Section:
                // With more than [/, section], the section was pushed on top of other screens, so
                // it pops back to them.
                if (_stack.Count > 2)
                {
                    return Pop();
                }

                // Listado directo sobre la raiz (o solo): vuelve a la raiz.
                Reset("/");
                return "/";

            default:
                return Pop();
        }
    }

    /// <summary>Quita la pantalla actual y devuelve el nuevo tope (URL), siempre al menos Root.</summary>
    public string Pop()
    {
        if (_stack.Count > 0)
        {
            _stack.RemoveAt(_stack.Count - 1);
        }

        if (_stack.Count == 0)
        {
            // Pop never leaves the stack empty, so the back from the last screen ends at the root.
            _stack.Add("/");
        }

        return _stack[^1];
    }

    /// <summary>
    /// Restaura una pila capturada antes de intentar una salida, cuando esta se
    /// cancela (descartar cambios): Replace o Back ya habian modificado el stack
    /// y, sin esto, el back posterior replica el intento fallido (salta una pantalla).
    /// </summary>
    public void Restore(IEnumerable<string> stack)
    {
        // The sequence is copied, so the caller's captured list and the stack stay independent.
        Reset(stack.ToArray());
    }

    /// <summary>Reinicia la pila a una o mas URLs comunes.</summary>
    private void Reset(params string[] urls)
    {
        _stack.Clear();
        _stack.AddRange(urls);
    }
}
