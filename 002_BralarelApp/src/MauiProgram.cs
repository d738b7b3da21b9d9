using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Reflection;
using Bralarel.App.Resources.Backgrounds;
using Bralarel.App.Services;
using Cloud.Dralenex.Shared.Maui.Platforms.Windows;
using Cloud.Dralenex.Shared.Shared.Helpers;
using Cloud.Dralenex.Shared.Shared.Services;
using CommunityToolkit.Maui;
using MauiIcons.Core;
using MauiIcons.Material.Outlined;
using Microsoft.Extensions.Configuration;
using Microsoft.Maui.LifecycleEvents;
using NLog;
using Windows.Media;
using Windows.Media.Core;
using Windows.Media.Playback;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using WinRT.Interop;

namespace Bralarel.App;

public static class MauiProgram
{
    private static ILogger? _logger;
    private static GlobalStateService? _globalStateService;
    private static TrayIconService? _trayIconService;

    [UnconditionalSuppressMessage("Trimming", "IL2026:This method accesses members which may be removed by trimming", Justification = "<Pending>")]
    [UnconditionalSuppressMessage("AOT", "IL3050:This method accesses members which may require dynamic code generation", Justification = "<Pending>")]
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        Sentry.SentrySdk.Init(options =>
        {
            options.Dsn = "<sentry-dsn>";
            options.AutoSessionTracking = true;
            options.IsGlobalModeEnabled = false;
#if DEBUG
            options.Debug = true;
            options.DiagnosticLevel = Sentry.SentryLevel.Error;
#endif
        });
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkitMediaElement()
            .UseMaterialOutlinedMauiIcons()
            .UseMauiIconsCore(x =>
            {
                x.SetDefaultIconSize(22);
                x.SetDefaultFontOverride(true);
                x.SetDefaultIconAutoScaling(true);
            })
            .UseMauiCommunityToolkit(options =>
            {
                options.SetShouldEnableSnackbarOnWindows(true);
            })
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("GandhiSerif-Regular.otf", "GandhiSerifRegular");
                fonts.AddFont("AbhayaLibre-Regular.ttf", "AbhayaLibreRegular");
                fonts.AddFont("Galatia-Regular.ttf", "GalatiaRegular");
            })
            .ConfigureLifecycleEvents(events =>
                events.AddWindows(windows =>
                    windows.OnWindowCreated(window =>
                    {
                        var hwnd = WindowNative.GetWindowHandle(window);
                        var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
                        var appWindow = AppWindow.GetFromWindowId(windowId);

                        var icon = new Icon(
                            ResourceHelper.EmbeddedStreamResource(
                                "Bralarel.App.Embedded.icon.ico",
                                Assembly.GetAssembly(typeof(MauiProgram))!
                            )
                        );

                        _trayIconService = new TrayIconService(hwnd, icon);

                        appWindow.Changed += (_, args) =>
                        {
                            if (args.DidSizeChange)
                            {
                                _globalStateService!.WindowSize = new Microsoft.Maui.Graphics.Size(
                                    appWindow.Size.Width,
                                    appWindow.Size.Height
                                );
                            }

                            if (appWindow.Presenter is OverlappedPresenter presenter
                                && presenter.State == OverlappedPresenterState.Minimized)
                            {
                                NativeMethods.ShowWindow(hwnd, 0);
                            }
                        };

                        window.Title = "Bralarel";
                    })
                )
            );

        var configuration = new ConfigurationBuilder()
            .SetBasePath(FileSystem.AppDataDirectory)
            .Build();

        builder
            .Services.AddSingleton<Client.Services.ICacheService, IndexedDbCacheService>()
            .AddSingleton<IBrowserAuthenticationService, BrowserAuthenticationService>()
            .AddScoped<IMauiLocalStore, MauiLocalStore>()
            .AddScoped<ILocalStore>(services => services.GetRequiredService<IMauiLocalStore>())
            .AddScoped<IClientAuthenticationService, ClientAuthenticationService>()
            .AddScoped<Client.Services.ILocalApi, MauiHttpClientService>()
            .AddScoped<Client.Services.IApi, MauiHttpClientService>()
            .AddScoped<IOfflineCache, OfflineCache>()
            .AddScoped<IGlobalStateService, GlobalStateService>()
            .AddScoped<ISynchronizationService, SynchronizationService>()
            .AddScoped<ICustomGlobalStateService>(services =>
                services.GetRequiredService<IGlobalStateService>()
            )
            .AddSingleton<Client.Services.IClientSettingsProvider, AppClientSettingsProvider>()
            .AddSingleton<Client.IAudioService, AudioService>()
            .AddSingleton<Client.INavigationService, NavigationService>()
            .AddSingleton<Client.ILocalizationStateProvider, LocalizationStateProvider>()
            .AddSingleton<Client.ChildEnvironmentDefinition>()
            .AddSingleton<LocalJsonProvider>()
            .AddSingleton<IFilePicker>(FilePicker.Default)
            .AddSingleton<IMusicPlayer, MusicPlayer>();

        var app = builder.Build();
        _globalStateService = (GlobalStateService)
            app.Services.GetRequiredService<IGlobalStateService>();

        _logger = LogManager.GetLogger("MauiBlazor");

        return app;
    }
}
