// Stands in for the MAUI platform (WinUI on Windows) with no screen: the UI thread and dispatcher,
// the Essentials, a MauiContext through stub handlers for the application, its window and the shown
// page, IPlatformApplication.Current, and dialogs answered as a setting says (the user's click).
// What the app shows is reported as lines: the shell's route and page after start and after each
// navigation, alerts, and (through the stand-ins) toasts and browser/launcher/share requests.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace HeadlessHost;

public sealed class HostOptions
{
    /// <summary>The server the login fills in (the field the user would type it into).</summary>
    public string? ServerUrl { get; set; }

    /// <summary>Folder for the app's preferences, secure storage, app data, cache and saved files.</summary>
    public string DataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "bralarel-host");

    /// <summary>The answer to every accept/decline dialog.</summary>
    public bool AlertAnswer { get; set; } = true;

    public string DeviceName { get; set; } = "headless";

    /// <summary>The user's settings override (AppData/appsettings.json), e.g. the update manifest URI.</summary>
    public Dictionary<string, string> Settings { get; } = [];

    /// <summary>Echo reported lines to the console.</summary>
    public bool Echo { get; set; } = true;
}

public static class HeadlessPlatform
{
    /// <summary>Starts the app (MauiProgram.CreateMauiApp, App, its window and AppShell) with no screen.</summary>
    public static async Task<HeadlessApp> StartAsync(HostOptions options)
    {
        var app = new HeadlessApp(options);
        await app.StartAsync();
        return app;
    }
}

public sealed class HeadlessApp : IAsyncDisposable
{
    private readonly List<string> _lines = [];
    private readonly TextWriter _console = Console.Out;
    private MauiApp? _mauiApp;
    private Window? _window;

    internal HeadlessApp(HostOptions options)
    {
        Options = options;
        AlertAnswer = options.AlertAnswer;
    }

    public HostOptions Options { get; }

    public UiThread Ui { get; } = new();

    public IServiceProvider Services => _mauiApp!.Services;

    public Shell Shell => (Shell)_window!.Page!;

    public bool AlertAnswer { get; set; }

    /// <summary>Everything reported so far (route changes, alerts, toasts, requests).</summary>
    public IReadOnlyList<string> Lines
    {
        get { lock (_lines) return _lines.ToList(); }
    }

    public string Location => Shell.CurrentState?.Location?.OriginalString ?? "";

    public Page? CurrentPage => Shell.CurrentPage;

    internal async Task StartAsync()
    {
        // The app runs from its own folder, as an installed one does (language files and the like).
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Console.SetOut(new LineWriter(this));
        Essentials.Install(Options, Report);
        DispatcherProvider.SetCurrent(Ui);
        DependencyService.Register<IFontNamedSizeService, FontNamedSizes>();
        CommunityToolkit.Maui.Storage.FileSaver.Folder = Path.Combine(Options.DataDirectory, "Saved");
        if (Options.Settings.Count > 0)
        {
            File.WriteAllText(Path.Combine(FileSystem.AppDataDirectory, "appsettings.json"), System.Text.Json.JsonSerializer.Serialize(Options.Settings));
        }

        await Ui.InvokeAsync(() =>
        {
            _mauiApp = Bralarel.App.MauiProgram.CreateMauiApp();
            var context = new MauiContext(_mauiApp.Services);
            AddSpecific(context, AlertProxy.Create(this));

            var application = _mauiApp.Services.GetRequiredService<IApplication>();
            IPlatformApplication.Current = new PlatformApplication(_mauiApp.Services, application);
            Attach(application, new StubElementHandler<IApplication>(), context);

            _window = (Window)application.CreateWindow(new ActivationState(context));
            Attach(_window, new StubElementHandler<IWindow>(), context);
            Attach(_window.Page!, new StubViewHandler(), context);
            var alertManager = typeof(Window).GetProperty("AlertManager", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(_window)!;
            alertManager.GetType().GetMethod("Subscribe")!.Invoke(alertManager, null);

            Shell.Navigated += (_, _) => ReportRoute();
            // What the platform's shell views do: the shown section's page is built and given a view.
            Shell.PropertyChanged += (_, _) => ShowCurrentContent(context);
            ShowCurrentContent(context);
            ((IWindow)_window).Created();
            ((IWindow)_window).Activated();
        });
        // The window shows its first page; what follows (login, or home with a saved key) is the app's.
        await WaitForAsync(() => !string.IsNullOrEmpty(Location) && Shell.CurrentPage != null);
        await Ui.InvokeAsync(() =>
        {
            if (Lines.LastOrDefault(o => o.StartsWith("[shell]")) != RouteLine) Report(RouteLine);
        });
    }

    /// <summary>Runs on the UI thread.</summary>
    public Task<T> InvokeAsync<T>(Func<T> function) => Ui.InvokeAsync(function);

    public Task InvokeAsync(Func<Task> function) => Ui.InvokeAsync(async () => { await function(); return true; });

    /// <summary>Waits until the condition (checked on the UI thread) holds.</summary>
    public async Task WaitForAsync(Func<bool> condition, TimeSpan? timeout = null)
    {
        var end = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(15));
        while (!await Ui.InvokeAsync(condition))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException($"Condition not met; shell at {await Ui.InvokeAsync(() => Location)}");
            await Task.Delay(50);
        }
    }

    public Task WaitForRouteAsync(string route, TimeSpan? timeout = null) =>
        WaitForAsync(() => Location == route || Location.EndsWith("/" + route.TrimStart('/')), timeout);

    public async Task<string> WaitForLineAsync(string contains, TimeSpan? timeout = null)
    {
        string? line = null;
        await WaitForAsync(() => (line = Lines.FirstOrDefault(o => o.Contains(contains))) != null, timeout);
        return line!;
    }

    public Task GoToAsync(string route) => InvokeAsync(() => Shell.GoToAsync(route));

    /// <summary>Fills the login page's fields (the server from the options when given) and presses log in.</summary>
    public Task LoginAsync(string user, string password) => InvokeAsync(() =>
    {
        var page = CurrentPage ?? throw new InvalidOperationException("No page shown");
        var entries = page.GetVisualTreeDescendants().OfType<Entry>().ToList();
        if (Options.ServerUrl != null) entries[0].Text = Options.ServerUrl;
        entries[1].Text = user;
        entries[2].Text = password;
        var button = page.GetVisualTreeDescendants().OfType<Button>().First();
        button.Command.Execute(button.CommandParameter);
        return Task.CompletedTask;
    });

    /// <summary>The flyout's menu items as the flyout lists them (on the UI thread).</summary>
    public List<MenuItem> MenuItems =>
        ((IShellController)Shell).GenerateFlyoutGrouping().SelectMany(o => o)
            .Select(o => o as MenuItem ?? o.GetType().GetProperty("MenuItem")?.GetValue(o) as MenuItem)
            .OfType<MenuItem>().ToList();

    public Task<List<MenuItem>> MenuItemsAsync() => InvokeAsync(() => MenuItems);

    /// <summary>Chooses the flyout menu item with that text.</summary>
    public async Task ChooseMenuAsync(string text)
    {
        var item = (await MenuItemsAsync()).FirstOrDefault(o => o.Text == text)
                   ?? throw new InvalidOperationException($"No menu item '{text}'");
        await InvokeAsync(() => { item.Command.Execute(item.CommandParameter); return true; });
    }

    public void Report(string line)
    {
        lock (_lines) _lines.Add(line);
        if (Options.Echo) _console.WriteLine(line);
    }

    private string RouteLine => $"[shell] {Location} ({CurrentPage?.GetType().Name})";

    private void ReportRoute() => Report(RouteLine);

    public async ValueTask DisposeAsync()
    {
        try
        {
            await Ui.InvokeAsync(() => ((IWindow)_window!).Destroying());
            if (_mauiApp != null) await _mauiApp.DisposeAsync();
        }
        finally
        {
            Ui.Stop();
            Console.SetOut(_console);
        }
    }

    private void ShowCurrentContent(IMauiContext context)
    {
        if (Shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content
            && content.GetOrCreateContent() is { Handler: null } page)
        {
            Attach(page, new StubViewHandler(), context);
        }
    }

    private static void Attach(IElement element, IElementHandler handler, IMauiContext context)
    {
        handler.SetMauiContext(context);
        element.Handler = handler;
    }

    private static void AddSpecific(MauiContext context, object service)
    {
        var type = typeof(Window).Assembly.GetType("Microsoft.Maui.Controls.Platform.IAlertManagerSubscription")!;
        typeof(MauiContext).GetMethod("AddSpecific", BindingFlags.Instance | BindingFlags.NonPublic)!
            .MakeGenericMethod(type).Invoke(context, [service]);
    }

    /// <summary>Named font sizes ("Medium" and the like) as WinUI gives them.</summary>
    private sealed class FontNamedSizes : IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 15.667,
            NamedSize.Small => 18.667,
            NamedSize.Medium => 22.667,
            NamedSize.Large => 32,
            NamedSize.Body => 14,
            NamedSize.Caption => 12,
            NamedSize.Header => 46,
            NamedSize.Subtitle => 20,
            NamedSize.Title => 24,
            _ => 14,
        };
    }

    private sealed record PlatformApplication(IServiceProvider Services, IApplication Application) : IPlatformApplication;

    private sealed class StubElementHandler<T>() : ElementHandler<T, object>(new PropertyMapper<T, IElementHandler>())
        where T : class, IElement
    {
        protected override object CreatePlatformElement() => new();
    }

    private sealed class StubViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, IViewHandler>())
    {
        protected override object CreatePlatformView() => new();
    }

    /// <summary>The window's dialogs, answered as AlertAnswer says.</summary>
    public class AlertProxy : DispatchProxy
    {
        private HeadlessApp _app = null!;

        internal static object Create(HeadlessApp app)
        {
            var type = typeof(Window).Assembly.GetType("Microsoft.Maui.Controls.Platform.IAlertManagerSubscription")!;
            var proxy = DispatchProxy.Create(type, typeof(AlertProxy));
            ((AlertProxy)proxy)._app = app;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (args?[1] is AlertArguments alert)
            {
                _app.Report($"[alert] {alert.Title}: {alert.Message} -> {(_app.AlertAnswer ? alert.Accept : alert.Cancel)}");
                alert.SetResult(_app.AlertAnswer);
            }

            return null;
        }
    }

    /// <summary>Console output (the stand-ins' toasts among it) goes to the reported lines.</summary>
    private sealed class LineWriter(HeadlessApp app) : TextWriter
    {
        private readonly System.Text.StringBuilder _line = new();

        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;

        public override void Write(char value)
        {
            lock (_line)
            {
                if (value == '\n')
                {
                    app.Report(_line.ToString().TrimEnd('\r'));
                    _line.Clear();
                }
                else _line.Append(value);
            }
        }
    }
}
