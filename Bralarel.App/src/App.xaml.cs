/*
 * Builds the app window around the shell taken from the service helper, and resizes the first open
 * window from the first size values pushed by the global state service.
 */
using Bralarel.App.Services;
using Cloud.Dralenex.Shared.Maui.Helpers;
using System.Reactive.Linq;

namespace Bralarel.App
{
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "MAUI framework code")]
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050:RequiresDynamicCode", Justification = "MAUI framework code")]
    internal partial class App : Application
    {
        private readonly GlobalStateService _globalStateService;

        public App(GlobalStateService globalStateService)
        {
            InitializeComponent();
            _globalStateService = globalStateService;
            // Only the first two size values are applied before the subscription completes; a
            // value that arrives while no window exists is dropped, not kept for later.
            _globalStateService.WindowSizeSubject.Take(2).Subscribe(o =>
            {
                if (Windows.Count > 0)
                {
                    var window = Windows[0];
                    // Both sides must exceed 400, so 800x300 is ignored while 800x600 resizes the
                    // window.
                    if (o.Width > 400 && o.Height > 400 && window != null)
                    {
                        window.Width = o.Width;
                        window.Height = o.Height;
                    }
                }
            });
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            return new Window(ServiceHelper.GetService<AppShell>());
        }
    }
}
