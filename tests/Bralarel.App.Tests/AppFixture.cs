// Shared by the app's tests: the server replacement (stubs/BralarelServer) in-process on a free
// loopback port, and the app started on the headless host (stubs/HeadlessHost) with a data folder of
// its own and a device name of its own (so API keys don't mix between tests). Tests run one at a
// time: the MAUI platform's statics (Application.Current, the Essentials) serve one app at a time.
using System.Reflection;
using Bralarel.App.Views;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Services;
using HeadlessHost;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bralarel.App.Tests;

public sealed class ServerFixture : IAsyncLifetime
{
    private WebApplication? _server;

    public string Url { get; private set; } = "";

    /// <summary>The server's in-memory library (lock it while changing it).</summary>
    public BralarelServer.Library Library => _server!.Services.GetRequiredService<BralarelServer.Library>();

    public async Task InitializeAsync()
    {
        _server = BralarelServer.ServerApp.Build(["--urls", "http://127.0.0.1:0"]);
        await _server.StartAsync();
        Url = _server.Urls.First();
    }

    public async Task DisposeAsync() => await _server!.DisposeAsync();
}

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<ServerFixture>;

[Collection("app")]
public abstract class AppTestBase(ServerFixture server) : IAsyncLifetime
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "bralarel-tests", Guid.NewGuid().ToString("N"));

    protected ServerFixture Server { get; } = server;

    protected HeadlessApp App { get; private set; } = null!;

    protected string DeviceName { get; } = "test-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>The API key's display name the app gives this device.</summary>
    protected string KeyName => $"{DeviceName} (Bralarel HeadlessHost)";

    public virtual Task InitializeAsync() => StartAsync();

    /// <summary>Starts the app (again, on the same data folder when restarted).</summary>
    protected async Task StartAsync()
    {
        if (App != null) await App.DisposeAsync();
        App = await HeadlessPlatform.StartAsync(new HostOptions
        {
            ServerUrl = Server.Url,
            DataDirectory = _data,
            DeviceName = DeviceName,
            Echo = false,
            Settings = { ["UpdaterManifestUri"] = Server.Url + "/updates/manifest.json" },
        });
    }

    /// <summary>Logs in through the login page and waits for home.</summary>
    protected async Task LoginAsync(string user = "demo", string password = "demo")
    {
        await App.WaitForRouteAsync("login");
        await App.LoginAsync(user, password);
        await App.WaitForRouteAsync("//home");
    }

    protected T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    /// <summary>The signed-in profile as the server has it.</summary>
    protected Task<Profile> ServerProfileAsync(string apiKey) =>
        new CurrentProfileClient(Server.Url, new HttpClient()) { ApiKey = apiKey }.SingleAsync();

    /// <summary>The server's in-memory library (lock it while changing it).</summary>
    protected BralarelServer.Library Library => Server.Library;

    protected Task OnUiAsync(Action action) => App.InvokeAsync(() => { action(); return true; });

    /// <summary>Waits for the loads under way to end (the working indicator goes off).</summary>
    protected async Task SettledAsync()
    {
        await Task.Delay(300);
        await App.WaitForAsync(() => !Get<IsWorkingService>().IsWorkingSubject.Value);
    }

    /// <summary>
    /// Starts a load twice at once (from the UI thread, as the list and the buttons do) and waits for
    /// both; true when the bound list changed on the UI thread only.
    /// </summary>
    protected async Task<bool> TwoLoadsAtOnceAsync(System.Collections.Specialized.INotifyCollectionChanged list, Action load)
    {
        var onUi = true;
        list.CollectionChanged += (_, _) => onUi &= !App.Ui.IsDispatchRequired;
        await OnUiAsync(() => { load(); load(); });
        await SettledAsync();
        return onUi;
    }

    /// <summary>The page shown once the shell is at the route.</summary>
    protected async Task<TPage> PageAsync<TPage>(string route) where TPage : Page
    {
        await App.WaitForRouteAsync(route);
        return (TPage)(await App.InvokeAsync(() => App.CurrentPage))!;
    }

    protected async Task<TPage> OpenAsync<TPage>(string route) where TPage : Page
    {
        await App.GoToAsync(route);
        return await PageAsync<TPage>(route);
    }

    /// <summary>The shown page's one view of that type (on the UI thread).</summary>
    protected T Find<T>() where T : Element => App.CurrentPage!.GetVisualTreeDescendants().OfType<T>().Single();

    /// <summary>Scrolls the page's list near its end (the list asks for more items).</summary>
    protected Task LoadMoreAsync() => OnUiAsync(() => Find<LibraryItemsList>().CollectionView_RemainingItemsThresholdReached(null!, EventArgs.Empty));

    /// <summary>What the platform does on a tap (SendTapped is internal).</summary>
    protected static void Tap(IGestureRecognizer tap, View view) =>
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(tap, [view, null]);

    /// <summary>Taps the filter box's view check box with that value.</summary>
    protected Task TapViewAsync(string value) => OnUiAsync(() =>
    {
        var layout = (View)App.CurrentPage!.GetVisualTreeDescendants().OfType<CheckBoxExtended>().Single(o => Equals(o.Model?.Value, value)).Content;
        Tap(layout.GestureRecognizers[0], layout);
    });

    public virtual async Task DisposeAsync()
    {
        await App.DisposeAsync();
        try { Directory.Delete(_data, true); } catch (IOException) { }
    }
}

/// <summary>Tests that change the server's library: each test gets a server of its own, and is logged in.</summary>
public abstract class OwnServerTestBase() : AppTestBase(new ServerFixture())
{
    public override async Task InitializeAsync()
    {
        await Server.InitializeAsync();
        await base.InitializeAsync();
        await LoginAsync();
    }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        await Server.DisposeAsync();
    }
}
