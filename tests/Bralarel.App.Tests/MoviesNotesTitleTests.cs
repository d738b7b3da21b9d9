// Movies (list and viewer), notes and the page title (busy, refresh, update) through the real shell
// against a server replacement of each test's own (the tests mark and remove the sample movies m1,
// not seen, and m2, seen). Notes n1-n3; the server's update manifest names version 2.0.
using Bralarel.App.Pages;
using Bralarel.App.Services;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Services;
using Cloud.Dralenex.Shared.Maui.Views;
using Cloud.Dralenex.Shared.Models;
using CommunityToolkit.Maui.Views;

namespace Bralarel.App.Tests;

/// <summary>
/// Each test reaches the server's movies both through the app and directly, via ServerMovieAsync,
/// with the app's own API key.
/// </summary>
public sealed class MoviesNotesTitleTests : OwnServerTestBase
{
    [Fact]
    public async Task MoviesPageViewsTextPagingMarkingAndRemoval()
    {
        // Twenty-four unseen movies, m3 to m26, join the unseen m1, for 25 rows in the not-seen
        // view: a first page of 20 and a second of 5. m2 is seen and stays hidden.
        lock (Library)
            for (var i = 3; i <= 26; i++)
                Library.Movies.Add(new Movie { Id = $"m{i}", Title = $"Movie {i}", Length = 1, FileName = "m1.mp4" });
        var movies = (await OpenAsync<MoviesPage>("//movies")).DefaultViewModel;
        Assert.Equal(["not-seen"], movies.Filter.Views.Where(o => o.IsChecked).Select(o => o.Value));
        await App.WaitForAsync(() => movies.Items.Count == 20);
        await LoadMoreAsync();
        await App.WaitForAsync(() => movies.Items.Count == 25);
        await OnUiAsync(() => movies.ReloadCommand.Execute(null));
        await App.WaitForAsync(() => movies.Items.Count == 20);
        Assert.True(await TwoLoadsAtOnceAsync(movies.Items, () => movies.LoadItemsPageCommand.Execute(false)));
        // 25 rather than 30 shows the concurrent loads did not both take the second page.
        Assert.Equal(25, movies.Items.Count);
        Assert.DoesNotContain(movies.Items, o => o.Id == "m2");

        // Typed into the filter box's search bar, which raises the change.
        await OnUiAsync(() => movies.Filter.Text = "harbor");
        // Only m1 matches "harbor".
        await App.WaitForAsync(() => movies.Items.Count == 1 && movies.Items[0].Id == "m1");
        movies.MarkAsSeen((Movie)movies.Items[0]);
        await App.WaitForAsync(() => movies.Items.Count == 0);
        // Marking a movie seen sets its server progress to at least 99 percent.
        Assert.True((await ServerMovieAsync("m1"))!.ProgressPercent >= .99);

        // Views are saved: a new page starts from them.
        await OnUiAsync(() => { movies.Filter.Views[0].IsChecked = false; movies.FilterChanged(); });
        // With no view checked, the seen m1 matching the text shows again.
        await App.WaitForAsync(() => movies.Items.Count == 1);
        var again = Get<MoviesPageViewModel>();
        // The new view model lists 20 rows, so it restores the views but not the "harbor" text.
        await App.WaitForAsync(() => again.Items.Count == 20);
        Assert.DoesNotContain(again.Filter.Views, o => o.IsChecked);

        movies.MarkAsNotSeen((Movie)movies.Items[0]);
        await App.WaitForAsync(() => ((Movie)movies.Items[0]).ProgressPercent < .99);

        App.AlertAnswer = false;
        movies.Remove((Movie)movies.Items[0]);
        await App.WaitForLineAsync("-> No");
        // The round trip through the UI thread lets queued work run before the server is checked.
        await App.InvokeAsync(() => true);
        Assert.NotNull(await ServerMovieAsync("m1"));
        App.AlertAnswer = true;
        movies.Remove((Movie)movies.Items[0]);
        await App.WaitForAsync(() => movies.Items.Count == 0);
        Assert.Null(await ServerMovieAsync("m1"));
        // Removing m1 leaves m2 on the server.
        Assert.NotNull(await ServerMovieAsync("m2"));
    }

    [Fact]
    public async Task MovieViewerStreamsFromServerAndRemoveGoesBack()
    {
        var movies = (await OpenAsync<MoviesPage>("//movies")).DefaultViewModel;
        // m1 is the only unseen movie.
        await App.WaitForAsync(() => movies.Items.Count == 1);
        var movie = (Movie)movies.Items[0];
        movies.OpenMovie(movie);
        var viewer = await PageAsync<MovieViewerPage>("movieviewer");
        var source = await App.InvokeAsync(() => viewer.GetVisualTreeDescendants().OfType<MediaElement>().Single().Source?.ToString());
        // The player streams straight from the server: its source is the server address joined
        // with the movie's relative stream URL, and that URL answers with success.
        Assert.Equal(Server.Url + movie.RawStreamUrl, source);
        Assert.True((await new HttpClient().GetAsync(source)).IsSuccessStatusCode);

        viewer.DefaultViewModel.RemoveMovieCommand.Execute(null);
        await App.WaitForRouteAsync("//movies");
        Assert.Null(await ServerMovieAsync(movie.Id));
        await App.WaitForAsync(() => movies.Items.Count == 0);
    }

    [Fact]
    public async Task NotesPageListsNotesAddPopUpAndOpensNote()
    {
        var page = await OpenAsync<NotesPage>("//notes");
        var notes = page.DefaultViewModel;
        var list = await App.InvokeAsync(() => Find<CollectionView>());
        await App.WaitForAsync(() => notes.Items.Count == 3);
        // The list is bound to the view model's own collection, not a copy.
        Assert.Same(notes.Items, list.ItemsSource);
        Assert.Equal(["Ideas", "Reading plan", "Shopping list"], notes.Items.Select(o => o.Title));
        Assert.True(await TwoLoadsAtOnceAsync(notes.Items, () => notes.ReloadCommand.Execute(null)));
        // A reload while one runs still leaves the three notes once each, in title order.
        Assert.Equal(["Ideas", "Reading plan", "Shopping list"], notes.Items.Select(o => o.Title));

        // The pop-up counts as open only while its border shows and the Add button is hidden.
        bool PopUp() => page.FindByName<Border>("AddItemPopUp").IsVisible && !page.FindByName<Button>("AddButton").IsVisible;
        await OnUiAsync(() => page.FindByName<Button>("AddButton").Command.Execute(null));
        Assert.True(await App.InvokeAsync(PopUp));
        await OnUiAsync(() => page.FindByName<Button>("CancelAddButton").Command.Execute(null));
        Assert.False(await App.InvokeAsync(PopUp));
        await OnUiAsync(() => page.FindByName<Button>("AddButton").Command.Execute(null));
        await OnUiAsync(() => page.FindByName<Button>("ConfirmAddButton").Command.Execute(null));
        // Confirming closes the pop-up as Cancel does.
        await App.WaitForAsync(() => !PopUp());

        notes.OpenNoteCommand.Execute(notes.Items[0]);
        await App.WaitForRouteAsync("note");
        // Opening a note routes to "note", and the page there is again a NotesPage.
        Assert.IsType<NotesPage>(await App.InvokeAsync(() => App.CurrentPage));
    }

    [Fact]
    public async Task PageTitleFollowsWorkRefreshesAndDownloadsTheUpdate()
    {
        var notes = (await OpenAsync<NotesPage>("//notes")).DefaultViewModel;
        // The page's title control sits in the shell's title view for the current page.
        var title = await App.InvokeAsync(() => ((View)Shell.GetTitleView(App.CurrentPage)).GetVisualTreeDescendants().OfType<PageTitle>().Single());
        Button Button(string name) => title.FindByName<Button>(name);
        await App.WaitForAsync(() => notes.Items.Count == 3 && !title.IsBusy);

        using (Get<IsWorkingService>().GetWorkingScope())
            await App.WaitForAsync(() => title.FindByName<ActivityIndicator>("IsWorkingIndicator").IsRunning);
        // Disposing the working scope ends the busy state.
        await App.WaitForAsync(() => !title.IsBusy);

        // The page's command (the notes reload); without one, the action.
        await OnUiAsync(() => { notes.Items.Clear(); Button("RefreshButton").SendClicked(); });
        await App.WaitForAsync(() => notes.Items.Count == 3);
        var ran = false;
        await OnUiAsync(() => { title.RefreshCommand = null; title.RefreshAction = () => ran = true; Button("RefreshButton").SendClicked(); });
        // The Refresh button stays visible when only an action is set.
        Assert.True(ran && await App.InvokeAsync(() => Button("RefreshButton").IsVisible));

        // The Download button appears because the server's update manifest names version 2.0.
        await App.WaitForAsync(() => Button("DownloadUpdateButton").IsVisible);
        var package = Path.Combine(KnownFolders.GetPath(KnownFolder.Downloads), "Bralarel.App_2.0.0.0.msix");
        File.WriteAllBytes(package, new byte[1000]); // an earlier, longer file of the same name
        await OnUiAsync(() => Button("DownloadUpdateButton").SendClicked());
        await App.WaitForLineAsync("[launcher] " + package);
        // The file equals the server's package byte for byte, so the download replaced the
        // 1000-byte file rather than writing over its start.
        Assert.Equal(await new HttpClient().GetByteArrayAsync(Server.Url + "/updates/Bralarel.App_2.0.0.0.msix"), File.ReadAllBytes(package));
        File.Delete(package);

        // The title of a page that was closed no longer follows the work.
        await OpenAsync<NotesPage>("note");
        var closed = await App.InvokeAsync(() => ((View)Shell.GetTitleView(App.CurrentPage)).GetVisualTreeDescendants().OfType<PageTitle>().Single());
        Assert.NotSame(title, closed);
        await SettledAsync();
        await App.GoToAsync("..");
        await App.WaitForRouteAsync("//notes");
        using (Get<IsWorkingService>().GetWorkingScope())
        {
            await App.WaitForAsync(() => title.IsBusy);
            // Only the title of the page still shown follows the working scope.
            Assert.False(closed.IsBusy);
        }
    }

    /// <summary>
    /// Returns null when the server has no movie with that id.
    /// </summary>
    private async Task<Movie?> ServerMovieAsync(string id) =>
        (await new MovieLibraryClient(Server.Url, new HttpClient()) { ApiKey = Get<GlobalStateService>().ApiKey }.ContentItemsListAsync(id: id)).CurrentPage.SingleOrDefault();
}
