/*
 * Runs the server app in process on a free loopback port and counts every request by path, so
 * tests can prove how often the client really downloaded. One fixture instance is shared by each
 * test class that declares it, so counts add up across that class's tests. The cache test checks
 * that concurrent requests share one download, that files are kept five days, that stale files are
 * purged, and that failed downloads leave nothing behind. The update test checks version
 * comparison against a manifest fetched from the same server.
 */
using System.Reactive.Linq;
using Cloud.Dralenex.Shared.Maui.Services;
using CommunityToolkit.Maui.Storage;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Cloud.Dralenex.Shared.Maui.Tests;

/// <summary>The server replacement (stubs/BralarelServer) on a free loopback port, counting requests per path.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync; null until xUnit has run it.
    /// </summary>
    public WebApplication App = null!;
    public string BaseUrl = null!;
    /// <summary>
    /// Keyed by request path; Kestrel serves requests concurrently, so every access takes a lock on
    /// this dictionary.
    /// </summary>
    public readonly Dictionary<string, int> Requests = [];

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port, and logging is switched off to keep test output
        // quiet.
        App = BralarelServer.ServerApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=None"]);
        // Registered before the endpoints run, so every request, including /broken, is counted
        // before it is handled.
        App.Use(async (context, next) =>
        {
            lock (Requests) Requests[context.Request.Path] = Requests.GetValueOrDefault(context.Request.Path) + 1;
            await next();
        });
        // A download that breaks off after its first bytes.
        App.MapGet("/broken", async context =>
        {
            // Announcing 1000 bytes but sending only 10 before aborting makes the client see a
            // truncated body rather than a complete short file.
            context.Response.ContentLength = 1000;
            await context.Response.Body.WriteAsync(new byte[10]);
            await context.Response.Body.FlushAsync();
            // The delay lets the headers and first bytes reach the client before the connection is
            // cut.
            await Task.Delay(300);
            context.Abort();
        });
        await App.StartAsync();
        // Urls holds the address actually bound, with the port the OS chose.
        BaseUrl = App.Urls.First();
    }

    public int Count(string path) { lock (Requests) return Requests.GetValueOrDefault(path); }

    public async Task DisposeAsync() => await App.DisposeAsync();
}

public class RemoteResourceCacheServiceTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    const string PackagePath = "/updates/Bralarel.App_2.0.0.0.msix";

    [Fact]
    public async Task A_file_is_downloaded_once_kept_five_days_and_cleared_on_request()
    {
        TestHost.Init();
        var uri = new Uri(server.BaseUrl + PackagePath);
        var cache = new RemoteResourceCacheService();

        // Five concurrent Gets return one path and cause one request, so simultaneous callers
        // share a single download.
        var paths = await Task.WhenAll(Enumerable.Range(0, 5).Select(_ => cache.Get(uri)));
        Assert.Single(paths.Distinct());
        Assert.Equal(1, server.Count(PackagePath));
        Assert.Equal(await new HttpClient().GetByteArrayAsync(uri), await File.ReadAllBytesAsync(paths[0]!));

        // A file four days old is still within the five-day limit, so Get serves it without a
        // request.
        File.SetLastWriteTimeUtc(paths[0]!, DateTime.UtcNow.AddDays(-4));
        await cache.Get(uri);
        Assert.Equal(2, server.Count(PackagePath)); // the comparison download above
        // At six days the file is stale, so Get downloads again and the count goes from 2 to 3.
        File.SetLastWriteTimeUtc(paths[0]!, DateTime.UtcNow.AddDays(-6));
        await cache.Get(uri);
        Assert.Equal(3, server.Count(PackagePath));

        File.SetLastWriteTimeUtc(paths[0]!, DateTime.UtcNow.AddDays(-6));
        // Constructing a service purges stale files, so the first instance no longer finds the
        // six-day-old entry.
        _ = new RemoteResourceCacheService();
        Assert.Null(cache.GetFromCache(uri));

        await cache.EnsureCache(uri);
        // A zero maximum age clears every cached file.
        cache.ClearCache(TimeSpan.Zero);
        Assert.Null(cache.GetFromCache(uri));

        var broken = new Uri(server.BaseUrl + "/broken");
        // The truncated download throws and must leave no partial file in the cache.
        await Assert.ThrowsAnyAsync<Exception>(() => cache.Get(broken));
        Assert.Null(cache.GetFromCache(broken));
    }
}

public class UpdateServiceTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Builds the service from in-memory configuration holding only the manifest address and the
    /// current version.
    /// </summary>
    UpdateService Create(string manifestUri, string version) => new(
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["UpdaterManifestUri"] = manifestUri, ["Version"] = version }).Build(),
        FileSaver.Default, new IsWorkingService(), new BaseStateService());

    [Fact]
    public async Task Only_a_newer_version_in_a_fetchable_manifest_is_an_update()
    {
        var manifestUri = server.BaseUrl + "/updates/manifest.json";
        var outdated = Create(manifestUri, "1.0");
        // FirstAsync waits for the first true signal, and Timeout fails the test if none arrives
        // within ten seconds.
        Assert.True(await outdated.NewVersionAvailableSubject.FirstAsync(o => o).Timeout(TimeSpan.FromSeconds(10)));
        var update = await outdated.GetAvailableUpdateAsync();
        Assert.Equal(2.0m, update!.Version);
        Assert.EndsWith(".msix", update.PackageUri);

        // An equal version gives no update, and an unfetchable manifest yields null instead of an
        // exception.
        Assert.Null(await Create(manifestUri, "2.0").GetAvailableUpdateAsync());
        Assert.Null(await Create(server.BaseUrl + "/updates/missing.json", "1.0").GetAvailableUpdateAsync());
    }
}
