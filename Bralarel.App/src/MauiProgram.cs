using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Bralarel.App.Pages;
using Bralarel.App.Services;
using Cloud.Dralenex.Shared.Maui.Services;
using Cloud.Dralenex.Shared.Shared.Helpers;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.Messaging;
using MauiIcons.Core;
using MauiIcons.Material.Outlined;
using Microsoft.Extensions.Configuration;
using Microsoft.Maui.LifecycleEvents;
using NLog;
using Windows.Media;
using Windows.Media.Core;
using Windows.Media.Playback;
#if WINDOWS
using System.Drawing;
using Cloud.Dralenex.Shared.Maui.Platforms.Windows;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using WinRT.Interop;
#endif

namespace Bralarel.App;

public static class MauiProgram
{
    private static ILogger? _logger;
    private static GlobalStateService? _globalStateService;
#if WINDOWS
    private static TrayIconService? _trayIconService;
#endif

    [UnconditionalSuppressMessage("Trimming", "IL2026:This method accesses members which may be removed by trimming", Justification = "<Pending>")]
    [UnconditionalSuppressMessage("AOT", "IL3050:This method accesses members which may require dynamic code generation", Justification = "<Pending>")]
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        // The app's settings file, overridden by the user's one in the app data folder.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(FileSystem.AppDataDirectory)
            .AddJsonStream(ResourceHelper.EmbeddedStreamResource("Bralarel.App.appsettings.json", Assembly.GetAssembly(typeof(MauiProgram))!))
            .AddJsonFile("appsettings.json", optional: true)
            .Build();
        builder.Configuration.AddConfiguration(configuration);

        // Sentry stays off when no DSN is set.
        if (!string.IsNullOrEmpty(configuration["SentryDsn"]))
        Sentry.SentrySdk.Init(options =>
        {
            options.Dsn = configuration["SentryDsn"];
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
#if WINDOWS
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
                        // Once the window exists: the stored size again, for App to apply.
                        _globalStateService!.WindowSizeSubject.OnNext(_globalStateService.WindowSize);

                        window.Title = "Bralarel";
                    })
                )
            )
#endif
            ;

        builder
            .Services.AddSingleton<GlobalStateService>()
            .AddSingleton<IGlobalStateService>(services => services.GetRequiredService<GlobalStateService>())
            .AddSingleton<BaseStateService>(services => services.GetRequiredService<GlobalStateService>())
            .AddSingleton<IsWorkingService>()
            .AddSingleton<RemoteResourceCacheService>()
            .AddSingleton<UpdateService>()
            .AddSingleton<IMessenger>(WeakReferenceMessenger.Default)
            .AddSingleton<IFileSaver>(FileSaver.Default)
            .AddSingleton<IFilePicker>(FilePicker.Default)
            .AddSingleton<IMusicPlayer, MusicPlayer>()
            .AddSingleton<AppShell>()
            .AddTransient<LoginPage>().AddTransient<LoginPageViewModel>()
            .AddTransient<HomePage>().AddTransient<HomePageViewModel>()
            .AddTransient<SettingsPage>().AddTransient<SettingsPageViewModel>()
            .AddTransient<WebViewPage>().AddTransient<WebViewPageViewModel>()
            .AddTransient<MusicPage>().AddTransient<MusicPageViewModel>()
            .AddTransient<LyricsViewerPage>().AddTransient<LyricsViewerPageViewModel>()
            .AddTransient<SearchOnGeniusLyricsPage>().AddTransient<SearchOnGeniusLyricsPageViewModel>()
            .AddTransient<SeriesPage>().AddTransient<SeriesPageViewModel>()
            .AddTransient<IssuesPage>().AddTransient<IssuesPageViewModel>()
            .AddTransient<ComicViewerPage>().AddTransient<ComicViewerPageViewModel>()
            .AddTransient<SearchOnComicVinePage>().AddTransient<SearchOnComicVinePageViewModel>()
            .AddTransient<BooksPage>().AddTransient<BooksPageViewModel>()
            .AddTransient<BookViewerPage>().AddTransient<BookViewerPageViewModel>()
            .AddTransient<BookViewerPage2>().AddTransient<BookViewerPage2ViewModel>()
            .AddTransient<MoviesPage>().AddTransient<MoviesPageViewModel>()
            .AddTransient<MovieViewerPage>().AddTransient<MovieViewerPageViewModel>()
            .AddTransient<NotesPage>().AddTransient<NotesPageViewModel>();

        var app = builder.Build();
        _globalStateService = (GlobalStateService)
            app.Services.GetRequiredService<IGlobalStateService>();

        _logger = LogManager.GetLogger("MauiBlazor");

        return app;
    }
}
