namespace Lansanex.MyFinances.Maui.Services;

/// <summary>Resolves the system back: the UI decides what "back" means on each screen.</summary>
public static class AppBackButton {
    public static event Func<Task<BackOutcome>>? Requested;
    /// <summary>
    /// Clears the WebView's history: after a SPA navigation the system back must NOT
    /// go back a Blazor page.
    /// </summary>
    public static Action? ClearWebViewHistory { get; set; }

    /// <summary>
    /// Notifies that the user navigated the SPA (page change): clears the system back history
    /// so it doesn't go back a Blazor page.
    /// </summary>
    public static void NotifyNavigated() {
        // A local copy so a setter clearing the property between the check and the call cannot
        // leave a null delegate.
        var clear = ClearWebViewHistory;
        if (clear is null) return;
        // The WebView may only be touched on the main thread, so the call is queued even when the
        // caller is already on it.
        MainThread.BeginInvokeOnMainThread(() => {
            try { clear(); }
            catch (Exception ex) { Log($"No se pudo vaciar el historial del WebView: {ex.Message}"); }
        });
    }

    /// <summary>
    /// Navigation traces written to the console (off unless enabled).
    /// </summary>
    public static bool TraceEnabled { get; set; }

    /// <summary>
    /// Messages are built by the caller even when tracing is off; only the write is skipped.
    /// </summary>
    public static void Log(string message) {
        if (!TraceEnabled) return;
        Console.WriteLine("[MF-NAV] " + message);
    }

    /// <summary>
    /// Zero means free and one means a press is being resolved; it is changed only through
    /// Interlocked.
    /// </summary>
    private static int _busy;

    /// <summary>
    /// Runs on the UI thread: resolves the active handler's outcome; one press at a time.
    /// </summary>
    public static void Press() {
        Log($"Back recibido (handler suscripto: {Requested is not null})");
        // A press that arrives while another is resolving is dropped, not queued, so one back
        // never runs twice.
        if (Interlocked.Exchange(ref _busy, 1) == 1) {
            Log("Back ignorado: hay uno en curso");
            return;
        }
        MainThread.BeginInvokeOnMainThread(async () => {
            try {
                var handler = Requested;
                // With no screen subscribed, back falls through to sending the app to the
                // background.
                var outcome = handler is not null ? await handler() : BackOutcome.MoveToBackground;
                Log($"Back resuelto: {outcome}");
                if (outcome == BackOutcome.MoveToBackground) MoveToBackground();
            } catch (Exception ex) {
                // The handler is external UI code (the WebView page): swallowing the error
                // here avoids crashing the app on the UI thread; the next Back still works.
                Log($"Error resolviendo el Back: {ex}");
            } finally {
                // Released in finally so an exception or a handler outcome never leaves back stuck
                // as busy.
                Interlocked.Exchange(ref _busy, 0);
            }
        });
    }

    private static void MoveToBackground() {
    }
}
