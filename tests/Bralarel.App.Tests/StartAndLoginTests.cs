/*
 * These tests start the app against the shared server fixture and cover login, the saved key,
 * restart, logout, the home page, the flyout header, the cached image and the menu. Login, profile
 * and key checks are made both in the app's `GlobalStateService` and by asking the server
 * directly. After a restart, the saved key alone is expected to lead home without passing the
 * login page.
 */
using System.Reflection;
using Bralarel.App.Pages;
using Bralarel.App.Services;
using Bralarel.App.Views;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Services;

namespace Bralarel.App.Tests;

public class StartAndLoginTests(ServerFixture server) : AppTestBase(server)
{
    [Fact]
    public async Task LoginReachesHomeAndSecondLoginReusesDeviceKey()
    {
        await LoginAsync();
        var key = Get<GlobalStateService>().ApiKey!;
        // Exactly one key with this device's name exists on the server after the first login.
        Assert.Single((await ServerProfileAsync(key)).ApiKeys, o => o.DisplayName == KeyName);

        await App.ChooseMenuAsync("Log out");
        await App.WaitForRouteAsync("login");
        Assert.Null(Get<GlobalStateService>().Profile);
        await LoginAsync();

        // The second login reuses the saved device key rather than adding a new one, so the server
        // still holds a single such key.
        Assert.Equal(key, Get<GlobalStateService>().ApiKey);
        Assert.Single((await ServerProfileAsync(key)).ApiKeys, o => o.DisplayName == KeyName);
    }

    [Theory]
    [InlineData("", "Please fill in all fields")]
    [InlineData("wrong", "Authentication failed")]
    public async Task StartWithoutSavedKeyShowsLoginThatToastsOnEmptyFieldOrWrongPassword(string password, string toast)
    {
        Assert.IsType<LoginPage>(await PageAsync<Page>("login"));
        // An empty password gives the empty-fields toast, and a wrong one the authentication
        // toast. Either way the app stays on login with no key saved.
        await App.LoginAsync("demo", password);

        await App.WaitForLineAsync("toast: " + toast);
        Assert.EndsWith("/login", await App.InvokeAsync(() => App.Location));
        Assert.Null(Get<GlobalStateService>().ApiKey);
    }

    [Fact]
    public async Task RestartWithSavedKeyGoesStraightHome()
    {
        await LoginAsync();

        await StartAsync();
        await App.WaitForAsync(() => Get<GlobalStateService>().Profile != null);
        await App.WaitForRouteAsync("//home");
        // No output line may mention login, so the restart never passed through the login page.
        Assert.DoesNotContain(App.Lines, o => o.Contains("login"));
    }

    [Fact]
    public async Task LogoutFromSettingsReturnsToLogin()
    {
        await LoginAsync();

        await OnUiAsync(() => Get<SettingsPage>().DefaultViewModel.LogoutCommand.Execute(null));

        await App.WaitForRouteAsync("login");
        Assert.Null(Get<GlobalStateService>().Profile);
    }

    [Fact]
    public async Task HomeListsComicStatisticsAndFlyoutHeaderShowsProfile()
    {
        await LoginAsync();
        var apiKey = Get<GlobalStateService>().ApiKey;
        var profile = await ServerProfileAsync(apiKey!);

        var home = await PageAsync<HomePage>("//home");
        await App.WaitForAsync(() => home.DefaultViewModel.Statistics.Count > 0);
        Assert.Equal("Comics", home.DefaultViewModel.Statistics[0].LibraryName);
        Assert.All(home.DefaultViewModel.Statistics[0].Recent!, o => Assert.NotNull(o.ProgressFormatted));
        // Loaded again, the statistics replace the shown ones.
        Assert.True(await TwoLoadsAtOnceAsync(home.DefaultViewModel.Statistics, () => home.DefaultViewModel.LoadCommand.Execute(null)));
        Assert.Equal("Comics", Assert.Single(home.DefaultViewModel.Statistics).LibraryName);

        var header = await App.InvokeAsync(() => ((Element)App.Shell.FlyoutHeader).GetVisualTreeDescendants().OfType<ProfileDisplay>().Single());
        await App.WaitForAsync(() => header.GetVisualTreeDescendants().OfType<Label>().Single().Text == profile.DisplayName);
        Assert.Equal($"{Server.Url}/api/common/avatarimage/{profile.Avatar}/128x128?apiKey={apiKey}", header.ProfileAvatarUrl);

        // An image whose address changes before the first download ends shows the newer address.
        var newer = Server.Url + "/updates/Bralarel.App_2.0.0.0.msix?newer";
        // CachedImage keeps the cache service of the first app started in this process (whose
        // folder may have gone with its test).
        var cache = (RemoteResourceCacheService)typeof(CachedImage).GetField("_remoteResourceCacheService", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Creates the cache folder again, in case an earlier test's cleanup removed it.
        Directory.CreateDirectory((string)typeof(RemoteResourceCacheService).GetField("_cachePath", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(cache)!);
        // Downloads the newer address first, so its cached path is known for the check below.
        var newerPath = await cache.Get(new Uri(newer));
        var image = await App.InvokeAsync(() => new CachedImage { Url = Server.Url + "/updates/Bralarel.App_2.0.0.0.msix?older" });
        await OnUiAsync(() => image.Url = newer);
        // A fixed wait gives the older download time to finish and try to overwrite the source.
        await Task.Delay(500);
        Assert.Equal(newerPath, ((FileImageSource)await App.InvokeAsync(() => image.Source)).File);
    }

    [Fact]
    public async Task MenuGainsBackgroundTasksAndEmbeddedAppsThatOpenInWebView()
    {
        await LoginAsync();
        var configuration = await new ConfigurationClient(Server.Url, new HttpClient()) { ApiKey = Get<GlobalStateService>().ApiKey }.SingleAsync();
        var apps = configuration.Integrations!.EmbeddedApps!;

        await App.WaitForAsync(() => App.MenuItems.Count > 1);
        // Log out comes first, then Background tasks, then each embedded app's name in the
        // configuration's order.
        Assert.Equal(["Log out", "Background tasks", .. apps.Values], (await App.MenuItemsAsync()).Select(o => o.Text));

        var (url, name) = apps.First();
        await App.ChooseMenuAsync(name);
        var page = await PageAsync<WebViewPage>("webview");
        // The web view opens the app's relative address resolved against the server.
        Assert.Equal(new Uri(new Uri(Server.Url), url).AbsoluteUri, page.DefaultViewModel.Item.Url);
    }
}
