/*
 * Builds the single app window and forwards its lifecycle events to the injected sync manager.
 * Created, Resumed and Activated all report foreground, and Stopped reports background, so the
 * manager learns of each transition without depending on the window itself.
 */
using Lansanex.MyFinances.Maui.Services;

namespace Lansanex.MyFinances.Maui
{
    public partial class App : Application
    {
        private readonly ISyncManager _syncManager;

        public App(ISyncManager syncManager)
        {
            InitializeComponent();
            _syncManager = syncManager;
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            var win = new Window(new MainPage())
            {
                Title = "My Finances"
            };
            // Because three events map to foreground, OnAppForeground can run more than once in a
            // row.
            win.Created += (_, _) => _syncManager.OnAppForeground();
            win.Resumed += (_, _) => _syncManager.OnAppForeground();
            win.Activated += (_, _) => _syncManager.OnAppForeground();
            win.Stopped += (_, _) => _syncManager.OnAppBackground();
            return win;
        }
    }
}
