// Comics: the series page (//comics), the issues page, the comic viewer and the ComicVine search,
// through the real shell against a server replacement of each test's own (the tests mark, reorganize
// and remove the sample series). A row's actions are clicked as its card shows them (Card).
using System.Collections.ObjectModel;
using Bralarel.App.Pages;
using Bralarel.App.Views;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Models;
using Cloud.Dralenex.Shared.Maui.Services;
using Cloud.Dralenex.Shared.Maui.Views;

namespace Bralarel.App.Tests;

/// <summary>
/// Each test drives the app through the shell while reading and changing the server's data through
/// Library. Every direct access to Library is locked, including the helpers' reads, because the
/// same object answers the app's requests while the test runs.
/// </summary>
public sealed class ComicsTests : OwnServerTestBase
{
    [Fact]
    public async Task SeriesPageShowsNotReadSeriesAndLoadsMoreNearTheEnd()
    {
        lock (Library)
        {
            // Twenty-five extra series with one unread issue each join the two unread sample
            // series. The not-read view then has 27 rows: a full first page of 20 and a second
            // page of 7.
            for (var i = 10; i < 35; i++)
            {
                Library.Series.Add(new Series { Id = $"z{i}", Title = $"Zine {i}" });
                Library.Issues.Add(new Issue { Id = $"zi{i}", ContainerId = $"z{i}", Title = "One", Number = 1, Length = 1 });
            }
        }
        var comics = await ComicsAsync();
        // With no saved choice, the page starts on the not-read view alone.
        Assert.Equal(["not-read"], comics.Filter.Views.Where(o => o.IsChecked).Select(o => o.Value));
        await App.WaitForAsync(() => comics.Items.Count == 20);
        // Rows come sorted by title, so the two sample series come before "Zine 10".
        Assert.Equal(["Ash and Ember", "Night Owls", "Zine 10"], Titles(comics.Items).Take(3));

        await LoadMoreAsync();
        await App.WaitForAsync(() => comics.Items.Count == 27);
        // The second page adds 7 rows and repeats none of the first page's ids.
        Assert.Equal(27, comics.Items.ToArray().Select(o => o.Id).Distinct().Count());

        // Two loads at once ask for the pages in turn.
        await OnUiAsync(() => comics.ReloadCommand.Execute(null));
        // A reload drops the loaded pages and starts again from the first page of 20.
        await App.WaitForAsync(() => comics.Items.Count == 20);
        Assert.True(await TwoLoadsAtOnceAsync(comics.Items, () => comics.LoadItemsPageCommand.Execute(false)));
        // Had both loads fetched the second page, its 7 rows would appear twice (34). The count of
        // 27 means the second load found nothing more.
        Assert.Equal(27, comics.Items.Count);
    }

    [Fact]
    public async Task SeriesFilterByTextInitialAndViewsWhichAreSavedAndRestored()
    {
        var comics = await ComicsAsync();
        // Blue Harbor is read, so the default not-read view hides it.
        await ShowsAsync(comics.Items, "Ash and Ember", "Night Owls");

        // The text filter matches regardless of case: "owl" keeps only "Night Owls".
        await OnUiAsync(() => Find<SearchBar>().Text = "owl");
        await ShowsAsync(comics.Items, "Night Owls");

        // The initials are built from the loaded series, so the "A" button appears only after the
        // rows arrive.
        await App.WaitForAsync(() => comics.Filter.Initials.Contains("A"));
        await OnUiAsync(() => Find<LibraryFilterBox>().GetVisualTreeDescendants().OfType<Button>().First(o => o.Text == "A").SendClicked());
        await ShowsAsync(comics.Items, "Ash and Ember");
        // Clicking an initial writes it into the same text filter that the search bar sets.
        Assert.Equal("A", comics.Filter.Text);

        await OnUiAsync(() => Find<SearchBar>().Text = "");
        await ShowsAsync(comics.Items, "Ash and Ember", "Night Owls");
        // Tapping not-read switches that view off, so the read Blue Harbor shows as well.
        await TapViewAsync("not-read");
        await ShowsAsync(comics.Items, "Ash and Ember", "Blue Harbor", "Night Owls");
        // The reading view keeps only the series with some progress but not finished.
        await TapViewAsync("reading");
        await ShowsAsync(comics.Items, "Ash and Ember");

        // After the app restarts at //home, the comics page reopens on the saved reading view
        // rather than the not-read default.
        await StartAsync();
        await App.WaitForRouteAsync("//home");
        comics = await ComicsAsync();
        Assert.Equal(["reading"], comics.Filter.Views.Where(o => o.IsChecked).Select(o => o.Value));
        await ShowsAsync(comics.Items, "Ash and Ember");
    }

    [Fact]
    public async Task SeriesMarkedReadDropsAndMarkedNotReadReloads()
    {
        var comics = await ComicsAsync();
        // Marking a series read sets every issue's Progress to its Length on the server and drops
        // the row from the not-read view.
        await ClickAsync(comics.Commands, Row(comics.Items, "Ash and Ember"), "Mark as read");
        await ShowsAsync(comics.Items, "Night Owls");
        Assert.All(ServerIssues("s1"), o => Assert.Equal(o.Length, o.Progress));

        await TapViewAsync("not-read");
        await ShowsAsync(comics.Items, "Ash and Ember", "Blue Harbor", "Night Owls");
        var harbor = Row(comics.Items, "Blue Harbor");
        // The card hides Mark as not read for Night Owls, which is still unread.
        Assert.DoesNotContain("Mark as not read", Shown(await CardAsync(comics.Commands, Row(comics.Items, "Night Owls"))));
        await ClickAsync(comics.Commands, harbor, "Mark as not read");
        // The list swaps in a reloaded Series object rather than changing the old one, so the wait
        // compares references.
        await App.WaitForAsync(() => Row(comics.Items, "Blue Harbor") != harbor);
        // "0/2" counts the series' read issues out of its two issues, all of them reset here.
        Assert.Equal("0/2", ((Series)Row(comics.Items, "Blue Harbor")).ProgressFormatted);
        Assert.Contains("Mark as read", Shown(await CardAsync(comics.Commands, Row(comics.Items, "Blue Harbor"))));
    }

    [Fact]
    public async Task SeriesRemovedOnlyAfterConfirm()
    {
        var comics = await ComicsAsync();
        // AlertAnswer sets the answer given to the next confirm: false answers No.
        App.AlertAnswer = false;
        await ClickAsync(comics.Commands, Row(comics.Items, "Night Owls"), "Remove");
        await App.WaitForLineAsync("[alert] Please confirm: Do you want to remove this item? -> No");
        // The pause leaves time for a removal that should not happen to reach the list before the
        // rows are checked.
        await Task.Delay(300);
        await ShowsAsync(comics.Items, "Ash and Ember", "Night Owls");

        App.AlertAnswer = true;
        await ClickAsync(comics.Commands, Row(comics.Items, "Night Owls"), "Remove");
        await ShowsAsync(comics.Items, "Ash and Ember");
        // s3 is the id of Night Owls on the server.
        lock (Library) Assert.DoesNotContain(Library.Series, o => o.Id == "s3");
    }

    [Fact]
    public async Task ComicVineSearchChoiceSetsTheIdAndOpenOnComicVineShowsItsPage()
    {
        var comics = await ComicsAsync();
        var ash = Row(comics.Items, "Ash and Ember");
        // The series has no ComicVine id yet, so its card offers only the search.
        Assert.DoesNotContain("Open on ComicVine", Shown(await CardAsync(comics.Commands, ash)));

        await ClickAsync(comics.Commands, ash, "Search on ComicVine");
        // The search page opens with the series title as its search text.
        var search = (await PageAsync<SearchOnComicVinePage>("//comics/searchoncomicvine")).DefaultViewModel;
        Assert.Equal("Ash and Ember", search.SearchText);
        await OnUiAsync(() => { Find<Entry>().Text = "Ash"; search.SearchCommand.Execute(null); });
        // The pause lets any late result arrive before the test asserts that "Ash" found nothing.
        await Task.Delay(300);
        Assert.Empty(search.Results);
        await OnUiAsync(() => { Find<Entry>().Text = "ash ember"; search.SearchCommand.Execute(null); });
        await App.WaitForAsync(() => search.Results.Count == 2);
        // Each result reads as title, year, publisher and issue count.
        Assert.Equal(["Ash and Ember, 2019, Kiln Press, 12 issues", "Ash and Ember: Cinders, 2020, Kiln Press, 4 issues"], Titles(search.Results));
        Assert.True(await TwoLoadsAtOnceAsync(search.Results, () => search.SearchCommand.Execute(null)));
        // A second search while one runs still leaves two results, not four.
        Assert.Equal(2, search.Results.Count);

        await ClickAsync(search.Commands!, search.Results[0], "Choose this");
        await App.WaitForRouteAsync("//comics");
        // Choosing the first result stores its id, 4051, on series s1 and returns to the list.
        lock (Library) Assert.Equal(4051, Library.Series.Single(o => o.Id == "s1").ComicVineId);
        await App.WaitForAsync(() => Row(comics.Items, "Ash and Ember") != ash);
        await ClickAsync(comics.Commands, Row(comics.Items, "Ash and Ember"), "Open on ComicVine");
        // The browser line carries the id that was just stored.
        await App.WaitForLineAsync("[browser] https://comicvine.gamespot.com/ash-and-ember/4050-4051/");
    }

    [Fact]
    public async Task OpenFirstNotReadIssueOpensTheViewerOrToastsWhenNone()
    {
        var comics = await ComicsAsync();
        await OnUiAsync(() => comics.OpenFirstNotReadIssue((Series)Row(comics.Items, "Ash and Ember")));
        var viewer = (await PageAsync<ComicViewerPage>("//comics/comicviewer")).DefaultViewModel;
        // #1 Sparks is read, so the first unread issue of Ash and Ember is i2, #2 Kindling.
        Assert.Equal("i2", viewer.CurrentIssue!.Id);

        await App.GoToAsync("..");
        await App.WaitForRouteAsync("//comics");
        // Blue Harbor is built by hand here; its issues are all read on the server, so the call
        // only toasts and the route stays at //comics.
        await OnUiAsync(() => comics.OpenFirstNotReadIssue(new Series { Id = "s2", Title = "Blue Harbor" }));
        await App.WaitForLineAsync("toast: No unread issue in this series");
        Assert.Equal("//comics", App.Location);
    }

    [Fact]
    public async Task IssuesPageListsFiltersPagesAndOpensTheViewer()
    {
        lock (Library)
        {
            // Series s1 gets 106 extra one-page issues, #4 to #109, for 109 in all. #1 Sparks is
            // read, so the not-read view holds 108: a first page of 100 and a second of 8.
            for (var i = 4; i < 110; i++) Library.Issues.Add(new Issue { Id = $"x{i}", ContainerId = "s1", Title = "Extra", Number = i, Volume = 1, Length = 1 });
        }
        var issues = await IssuesAsync("Ash and Ember");
        Assert.Equal("Ash and Ember", issues.Series.Title);
        await App.WaitForAsync(() => issues.Items.Count == 100);
        // Issue rows are titled "#" plus the number, then the issue title.
        Assert.Equal(["#2 Kindling", "#3 Blaze", "#4 Extra"], Titles(issues.Items).Take(3));
        await LoadMoreAsync();
        await App.WaitForAsync(() => issues.Items.Count == 108);
        await OnUiAsync(() => issues.ReloadCommand.Execute(null));
        await App.WaitForAsync(() => issues.Items.Count == 100);
        Assert.True(await TwoLoadsAtOnceAsync(issues.Items, () => issues.LoadItemsPageCommand.Execute(false)));
        // 108 rather than 116 shows the concurrent loads did not both take the second page.
        Assert.Equal(108, issues.Items.Count);

        await TapViewAsync("not-read");
        // With not-read off, the read #1 Sparks leads the list again.
        await App.WaitForAsync(() => issues.Items.Count == 100 && issues.Items[0].Title == "#1 Sparks");

        await ClickAsync(issues.Commands, issues.Items[1], "Open");
        var viewer = (await PageAsync<ComicViewerPage>("//comics/issues/comicviewer")).DefaultViewModel;
        // The viewer title joins the series title and the issue number.
        Assert.Equal("Ash and Ember #2", viewer.PageTitle);
    }

    [Fact]
    public async Task IssueMarkedReadDropsAndUpdatesTheSeriesRow()
    {
        var comics = await ComicsAsync();
        var issues = await IssuesAsync("Ash and Ember");
        await ShowsAsync(issues.Items, "#2 Kindling", "#3 Blaze");

        // Items[0] is #2 Kindling; once read, it leaves the not-read view.
        await ClickAsync(issues.Commands, issues.Items[0], "Mark as read");
        await ShowsAsync(issues.Items, "#3 Blaze");
        // The series row follows the issue change: Sparks and Kindling read gives 2/3.
        await App.WaitForAsync(() => ((Series)Row(comics.Items, "Ash and Ember")).ProgressFormatted == "2/3");

        await TapViewAsync("not-read");
        await ShowsAsync(issues.Items, "#1 Sparks", "#2 Kindling", "#3 Blaze");
        await ClickAsync(issues.Commands, issues.Items[0], "Mark as not read");
        // An issue's "0/3" counts pages read out of its three pages.
        await App.WaitForAsync(() => ((Issue)issues.Items[0]).ProgressFormatted == "0/3");
        // With not-read off, the unmarked issue keeps its place at the top.
        Assert.Equal("#1 Sparks", issues.Items[0].Title);
        // Only Kindling is still read, so the series row drops to 1/3.
        await App.WaitForAsync(() => ((Series)Row(comics.Items, "Ash and Ember")).ProgressFormatted == "1/3");
    }

    [Fact]
    public async Task IssueReorgShowsTheSuggestedActionAndCarriesItOut()
    {
        var issues = await IssuesAsync("Night Owls");
        await ShowsAsync(issues.Items, "#1 Dusk", "#2 Midnight");
        Assert.Empty((await CardAsync(issues.Commands, issues.Items[0])).StatusMessages);
        var card = await CardAsync(issues.Commands, issues.Items[1]);
        // #2 Midnight's file name differs from the suggested one, so its card carries the
        // suggestion as a status message.
        Assert.Equal(["Suggested action: rename the file to 'Night Owls 002 (2015).cbz'"], card.StatusMessages);
        // The display control built for the same row shows the message as one of its labels.
        var display = await App.InvokeAsync(() => new LibraryItemDisplay { BindingContext = issues.Items[1], Item = issues.Items[1], Commands = issues.Commands });
        Assert.Contains(card.StatusMessages[0], await App.InvokeAsync(() => display.GetVisualTreeDescendants().OfType<Label>().Select(o => o.Text).ToList()));

        // The suggestion is also offered as a command named by its own text; running it renames
        // the file on the server.
        await ClickAsync(issues.Commands, issues.Items[1], card.StatusMessages[0]);
        await App.WaitForAsync(() => !((Issue)issues.Items[1]).PotentiallyMisplaced);
        Assert.Equal("#2 Midnight", issues.Items[1].Title);
        Assert.Equal("Night Owls 002 (2015).cbz", ServerIssues("s3")[1].FileName);
        // After the rename, the card shows no status message.
        Assert.Empty((await CardAsync(issues.Commands, issues.Items[1])).StatusMessages);
    }

    [Fact]
    public async Task IssueRemovedOnlyAfterConfirm()
    {
        var issues = await IssuesAsync("Ash and Ember");
        await ShowsAsync(issues.Items, "#2 Kindling", "#3 Blaze");
        App.AlertAnswer = false;
        await ClickAsync(issues.Commands, issues.Items[1], "Remove");
        // Only the end of the alert line is awaited, which is enough to know the confirm was
        // answered No.
        await App.WaitForLineAsync("-> No");
        await Task.Delay(300);
        Assert.Equal(3, ServerIssues("s1").Count);

        App.AlertAnswer = true;
        await ClickAsync(issues.Commands, issues.Items[1], "Remove");
        await ShowsAsync(issues.Items, "#2 Kindling");
        // Items[1] was #3 Blaze, i3, so only i1 and i2 remain on the server.
        Assert.Equal(["i1", "i2"], ServerIssues("s1").Select(o => o.Id));
    }

    [Fact]
    public async Task ViewerOpensAtProgressCachesAroundAndSavesOnlyFurtherProgress()
    {
        var viewer = await ViewerAsync("#2 Kindling");
        var cache = Get<RemoteResourceCacheService>();
        // Kindling has no progress yet, so it opens on page index 0, numbered 1.
        Assert.Equal((0, 1, "Ash and Ember #2"), (viewer.CurrentPageIndex, viewer.CurrentPageNumber, viewer.PageTitle));
        Assert.Equal([1, 2, 3], viewer.PageNumbers);
        // Pages near the current one are fetched ahead, so index 2 gets cached while index 0 is
        // shown.
        await App.WaitForAsync(() => viewer.CurrentPageUrl != null && Cached(viewer, 2));
        // The viewer shows the local cache file of the page, not its server URL.
        Assert.Equal(cache.GetFromCache(PageUri(viewer, 0)), viewer.CurrentPageUrl);
        var image = (Image)Find<PinchToZoomContainer>().Content;
        await App.WaitForAsync(() => ((FileImageSource)image.Source).File == viewer.CurrentPageUrl);

        await OnUiAsync(viewer.NextPage);
        // Moving forward saves the new page number as the issue's progress.
        await App.WaitForAsync(() => ServerIssues("s1")[1].Progress == 2);
        Assert.Equal((1, false), (viewer.CurrentPageIndex, viewer.CurrentPageIsLast));
        await OnUiAsync(viewer.PreviousPage);
        await App.WaitForAsync(() => viewer.CurrentPageIndex == 0);
        await Task.Delay(300);
        // Going back a page does not lower the saved progress; the pause gives a wrong save time
        // to land.
        Assert.Equal(2, ServerIssues("s1")[1].Progress);

        await OnUiAsync(() => Find<Picker>().SelectedItem = 3);
        await App.WaitForAsync(() => viewer.CurrentPageIsLast && ServerIssues("s1")[1].Progress == 3);

        // The whole local cache is cleared. Setting CurrentIssue again reloads the issue at its
        // saved last page, index 2.
        cache.ClearCache(TimeSpan.Zero);
        await OnUiAsync(() => viewer.CurrentIssue = viewer.CurrentIssue);
        await App.WaitForAsync(() => Cached(viewer, 1));
        await Task.Delay(300);
        // Only the neighbours of index 2 get cached: index 1 does, while index 0, two pages away,
        // does not.
        Assert.False(Cached(viewer, 0));
    }

    [Fact]
    public async Task ViewerGoesToTheNextUnreadIssueThenToastsAndGoesBack()
    {
        var viewer = await ViewerAsync("#2 Kindling");
        await OnUiAsync(() => viewer.GoToPage(2));
        // Page index 2 is Kindling's last page, so its progress becomes 3.
        await App.WaitForAsync(() => ServerIssues("s1")[1].Progress == 3);
        await OnUiAsync(viewer.NextIssue);
        await App.WaitForAsync(() => viewer.CurrentIssue!.Id == "i3");
        // The next issue, #3 Blaze, opens at its first page.
        Assert.Equal((0, "Ash and Ember #3"), (viewer.CurrentPageIndex, viewer.PageTitle));

        await OnUiAsync(() => viewer.GoToPage(1));
        await App.WaitForAsync(() => ServerIssues("s1")[2].Progress == 2);
        await OnUiAsync(viewer.NextIssue);
        // Blaze is the last issue, so NextIssue only toasts and leaves the viewer for the series
        // list.
        await App.WaitForLineAsync("toast: This is the last issue of the series");
        await App.WaitForRouteAsync("//comics");
    }

    [Fact]
    public async Task ViewerRemovesTheSeriesAfterConfirmAndExits()
    {
        var comics = await ComicsAsync();
        var viewer = await ViewerAsync("#2 Kindling");
        App.AlertAnswer = false;
        await OnUiAsync(viewer.RemoveSeries);
        await App.WaitForLineAsync("Do you want to remove this series? -> No");
        // After a No, the series stays and Exit returns to the issues page.
        await OnUiAsync(viewer.Exit);
        await App.WaitForRouteAsync("//comics/issues");

        viewer = await ViewerAsync("#2 Kindling");
        App.AlertAnswer = true;
        await OnUiAsync(viewer.RemoveSeries);
        await App.WaitForRouteAsync("//comics");
        await ShowsAsync(comics.Items, "Night Owls");
        // A Yes removes series s1 on the server, leaves the viewer and drops the row.
        lock (Library) Assert.DoesNotContain(Library.Series, o => o.Id == "s1");
    }

    [Fact]
    public async Task ViewerClearsTheServerAndLocalCacheAndReloadsThePage()
    {
        var viewer = await ViewerAsync("#2 Kindling");
        await App.WaitForAsync(() => Cached(viewer, 2));
        // The page-1 image of i2 that ships with the tests; a cleared cache must deliver these
        // bytes again.
        var page1 = Path.Combine(AppContext.BaseDirectory, "data", "comics", "i2", "1.png");
        File.WriteAllText(viewer.CurrentPageUrl!, "stale");
        // Both caches now hold wrong data: the local file contains "stale", and the server's page
        // cache holds three bytes for page 1.
        lock (Library) Library.PageCache[("i2", 1)] = [1, 2, 3];

        await OnUiAsync(viewer.ClearCache);
        await App.WaitForLineAsync("toast: Done");
        // The file matches the original image only if the server's cache entry was dropped as well
        // as the local file, and the page was fetched again.
        Assert.Equal(File.ReadAllBytes(page1), File.ReadAllBytes(viewer.CurrentPageUrl!));
    }

    #region Helpers

    private async Task<SeriesPageViewModel> ComicsAsync()
    {
        // Opening the page loads rows in the background, so callers get the view model only once
        // the first rows are there.
        var comics = (await OpenAsync<SeriesPage>("//comics")).DefaultViewModel;
        await App.WaitForAsync(() => comics.Items.Count > 0);
        return comics;
    }

    private async Task<IssuesPageViewModel> IssuesAsync(string series)
    {
        var comics = await ComicsAsync();
        // The series is opened through its card's Open command, as a tap would.
        await ClickAsync(comics.Commands, Row(comics.Items, series), "Open");
        var issues = (await PageAsync<IssuesPage>("//comics/issues")).DefaultViewModel;
        await App.WaitForAsync(() => issues.Items.Count > 0);
        return issues;
    }

    private async Task<ComicViewerPageViewModel> ViewerAsync(string issue)
    {
        // The viewer is always reached through Ash and Ember's issues page, so its route is
        // //comics/issues/comicviewer.
        var issues = await IssuesAsync("Ash and Ember");
        await ClickAsync(issues.Commands, Row(issues.Items, issue), "Open");
        return (await PageAsync<ComicViewerPage>("//comics/issues/comicviewer")).DefaultViewModel;
    }

    /// <summary>The card the list shows for the item (its shown commands and status messages).</summary>
    private Task<Card> CardAsync(List<DynamicCommand> commands, BaseItem item) => App.InvokeAsync(() => new Card { Commands = commands, Item = item });

    /// <summary>
    /// Single throws unless the card shows exactly one command of that name, so a hidden command
    /// fails the test. The command runs on the UI thread with the item as its parameter.
    /// </summary>
    private async Task ClickAsync(List<DynamicCommand> commands, BaseItem item, string name)
    {
        var card = await CardAsync(commands, item);
        await OnUiAsync(() => card.ShownCommands.Single(o => o.DisplayName == name).Command!.Execute(item));
    }

    private static string[] Shown(Card card) => card.ShownCommands.Select(o => o.DisplayName!).ToArray();

    /// <summary>
    /// The collection is copied first because the UI thread may change it while the test reads it.
    /// </summary>
    private static string[] Titles(IEnumerable<BaseItem> items) => items.ToArray().Select(o => o.Title!).ToArray();

    /// <summary>
    /// Takes the first row with the title from a copy of the collection; throws when there is none.
    /// </summary>
    private static BaseItem Row(ObservableCollection<BaseItem> items, string title) => items.ToArray().First(o => o.Title == title);

    /// <summary>
    /// Waits until the list holds exactly these titles, in this order.
    /// </summary>
    private Task ShowsAsync(ObservableCollection<BaseItem> items, params string[] titles) => App.WaitForAsync(() => Titles(items).SequenceEqual(titles));

    private List<Issue> ServerIssues(string series)
    {
        // Returns a copy made under the lock, so the caller can read it after the lock is
        // released.
        lock (Library) return Library.IssuesOf(Library.Series.Single(o => o.Id == series)).ToList();
    }

    /// <summary>
    /// The cache is keyed by the absolute page URL: the server address joined with the issue's
    /// relative page URL.
    /// </summary>
    private Uri PageUri(ComicViewerPageViewModel viewer, int index) => new(Server.Url + viewer.CurrentIssue!.PagesUrls[index]);

    private bool Cached(ComicViewerPageViewModel viewer, int index) => Get<RemoteResourceCacheService>().GetFromCache(PageUri(viewer, index)) != null;

    #endregion
}
