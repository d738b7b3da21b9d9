// Music: the music page, its player (Services/MusicPlayer over the Windows.Media stand-in), the
// lyrics viewer and the Genius search, through the real shell against a server replacement of each
// test's own (the tests vote and set lyrics ids). Sample tracks with video: t1, t2 (The Gulls,
// Shorelines, ratings 0 and 1) and t3 (Mara Vell, City Songs, rating -1); each lasts one second.
using System.Reflection;
using Bralarel.App.Pages;
using Bralarel.App.Services;
using Bralarel.App.Views;
using Bralarel.Client;
using Windows.Media.Playback;

namespace Bralarel.App.Tests;

/// <summary>
/// Every test builds a fresh app against its own server, and `DisposeAsync` stops the player first.
/// The player tests reach into the player's private `_list` and `_player` by reflection, so
/// renaming those fields breaks them. Rating and lyrics changes go through `Client` straight to the
/// server, and the page only sees them after its own reload or vote.
/// </summary>
public sealed class MusicTests : OwnServerTestBase
{
    /// <summary>
    /// Stops playback on the UI thread before the base teardown, so a test never ends with the
    /// player still running its list.
    /// </summary>
    public override async Task DisposeAsync()
    {
        await OnUiAsync(() => Get<IMusicPlayer>().Stop());
        await base.DisposeAsync();
    }

    [Fact]
    public async Task TracksLoadWithTheViewFilterAndArtistAlbumTags()
    {
        var music = await OpenMusicAsync();
        // On first open only the exclude-low-rated view is checked. So t3, rated -1, is left out,
        // while the tag tree still lists both artists with their one album each.
        Assert.Equal(["exclude-low-rated"], music.Filter.Views.Where(o => o.IsChecked).Select(o => o.Value));
        // `Order()` is needed because the page shows tracks in the server's shuffled order.
        Assert.Equal(["t1", "t2"], music.Tracks!.Select(o => o.Id).Order());
        Assert.Equal(["Mara Vell/City Songs", "The Gulls/Shorelines"], music.Filter.Tags.SelectMany(o => o.Children.Select(c => $"{o.Label}/{c.Label}")));
        // The player's list must equal the page's list in the same order, which shows the page
        // hands its loaded tracks to the player as they are.
        Assert.Equal(music.Tracks!.Select(o => o.Id), await App.InvokeAsync(PlayerIds));
    }

    [Fact]
    public async Task FilterChangeSavesReloadsAndIsRestoredOnStart()
    {
        var music = await OpenMusicAsync();
        // Checking only-high-rated on top of exclude-low-rated leaves t2, the one track rated 1.
        // The restart below then proves both checked views were saved and restored.
        await TapViewAsync("only-high-rated");
        await App.WaitForAsync(() => Ids(music) == "t2");

        await StartAsync();
        music = await OpenMusicAsync();
        Assert.Equal(["exclude-low-rated", "only-high-rated"], music.Filter.Views.Where(o => o.IsChecked).Select(o => o.Value));
        Assert.Equal("t2", Ids(music));
    }

    [Fact]
    public async Task SameArtistAndSameAlbumLinksSelectThatTagAndReload()
    {
        var music = await OpenMusicAsync();
        // Tapping the already checked view unchecks it, so all three tracks show, and t3 is there
        // to tap a link on.
        await TapViewAsync("exclude-low-rated");
        await App.WaitForAsync(() => Ids(music) == "t1,t2,t3");

        // The artist span of t3 selects that artist as the only tag and leaves the album level
        // empty, as the assertion below shows.
        await TapLinkAsync("t3", "Mara Vell");
        await App.WaitForAsync(() => Ids(music) == "t3");
        Assert.Equal(("Mara Vell", ""), (music.Filter.JoinedSelectedTags(0), music.Filter.JoinedSelectedTags(1)));

        // Unchecking the artist in the tag tree (a collection view, not built with no screen).
        await OnUiAsync(() => { music.Filter.Tags[0].IsChecked = false; music.FilterChanged(); });
        // With the artist unchecked no tag filters any more, so the list widens back to all three
        // tracks before the album link is tried.
        await App.WaitForAsync(() => Ids(music) == "t1,t2,t3");
        await TapLinkAsync("t1", "Shorelines");
        // The album link selects the album and its artist together, which narrows the list to the
        // two tracks of that album.
        await App.WaitForAsync(() => Ids(music) == "t1,t2");
        Assert.Equal(("The Gulls", "Shorelines"), (music.Filter.JoinedSelectedTags(0), music.Filter.JoinedSelectedTags(1)));
    }

    [Fact]
    public async Task PlayPauseResumeStopAndResumeWithNothingCurrentPlaysTheFirst()
    {
        var music = await OpenMusicAsync();
        // The ids are read from the shuffled list instead of being assumed, and "first" is what a
        // resume with nothing current must later pick.
        var first = await App.InvokeAsync(() => music.Tracks![0].Id);
        var second = await App.InvokeAsync(() => music.Tracks![1].Id);
        // The click and the read share one UI call, so the current track must be set as soon as
        // the command runs, before playback actually starts.
        Assert.Equal(second, await App.InvokeAsync(() => { Button(music.PlayTrackCommand, second).SendClicked(); return music.CurrentTrack?.Id; }));
        // Waits for the session, the page's paused flag and the pause button to agree, because
        // they update separately.
        await App.WaitForAsync(() => Player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing && !music.CurrentTrackIsPaused && Button(music.PauseTrackCommand).IsVisible);

        await ClickAsync(music.PauseTrackCommand);
        await App.WaitForAsync(() => Player.PlaybackSession.PlaybackState == MediaPlaybackState.Paused && Button(music.ResumeTrackCommand).IsVisible);

        await ClickAsync(music.ResumeTrackCommand);
        await App.WaitForAsync(() => Player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing && !music.CurrentTrackIsPaused);

        // Stop is run through the command itself, without looking up a button.
        await OnUiAsync(() => music.StopTrackCommand.Execute(null));
        // Stopping leaves the session paused at position zero with no current track, not in some
        // other state.
        await App.WaitForAsync(() => music.CurrentTrack == null && Player.PlaybackSession.PlaybackState == MediaPlaybackState.Paused);
        Assert.Equal(TimeSpan.Zero, Player.PlaybackSession.Position);

        // With no current track, resume starts the first listed track, again read within the same
        // UI call as the click.
        Assert.Equal(first, await App.InvokeAsync(() => { Button(music.ResumeTrackCommand).SendClicked(); return music.CurrentTrack?.Id; }));
        await App.WaitForAsync(() => Player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing);
    }

    [Fact]
    public async Task CurrentTrackProgressUpdatesEachSecond()
    {
        var music = await OpenMusicAsync();
        await ClickAsync(music.PlayTrackCommand, "t1");
        // Each sample track lasts one second, so progress passes zero well within the five-second
        // wait.
        await App.WaitForAsync(() => music.CurrentTrackProgress > 0, TimeSpan.FromSeconds(5));
        // Exactly one progress bar is visible, and it must show the page's value, which stays
        // within 0 to 1.
        Assert.True(await App.InvokeAsync(() => Page.GetVisualTreeDescendants().OfType<ProgressBar>()
            .Single(o => o.IsVisible).Progress == music.CurrentTrackProgress && music.CurrentTrackProgress <= 1));
    }

    [Fact]
    public async Task VolumeIsKeptAndApplied()
    {
        var music = await OpenMusicAsync();
        // A fresh app starts at volume 0. Setting the slider reaches the player before the UI call
        // returns.
        Assert.Equal(0d, Player.Volume);
        await OnUiAsync(() => Find<Slider>().Value = 0.4);
        Assert.Equal(0.4, Player.Volume);

        await StartAsync();
        music = await OpenMusicAsync();
        // After the restart both the page and the player come back at 0.4.
        Assert.Equal((0.4, 0.4), (music.Volume, Player.Volume));
    }

    [Fact]
    public async Task AtTheLastTrackMoreTracksAreAppendedWithoutRepeats()
    {
        var music = await OpenMusicAsync();
        // The vote brings t3 into the exclude-low-rated view on the server, so it becomes
        // available to the next fetch.
        await Client.RateTrackAsync("t3", 1);
        // Playing the last listed track makes the page fetch more tracks, and the already listed
        // t1 and t2 are not added twice.
        await ClickAsync(music.PlayTrackCommand, await App.InvokeAsync(() => music.Tracks![^1].Id));

        await App.WaitForAsync(() => music.Tracks!.Count == 3);
        // The new track goes at the end of the list, not into the shuffled order.
        Assert.Equal("t3", music.Tracks![2].Id);
        Assert.Equal("t1,t2,t3", Ids(music));
        Assert.Equal(music.Tracks.Select(o => o.Id), await App.InvokeAsync(PlayerIds));
    }

    [Fact]
    public async Task VotesAreEnabledPerRatingAndReloadTheTrack()
    {
        var music = await OpenMusicAsync();
        // The tuple is (down, up). At rating 0 both votes are allowed, and at rating 1 (t2) only
        // the downvote is.
        Assert.Equal((true, true), await VoteButtonsAsync("t1"));
        Assert.Equal((true, false), await VoteButtonsAsync("t2"));

        await ClickAsync(music.UpvoteTrackCommand, "t1");
        await App.WaitForAsync(() => music.Tracks!.Single(o => o.Id == "t1").Rating == 1);
        Assert.Equal((true, false), await VoteButtonsAsync("t1"));
        // The vote is also stored on the server, not only shown in the list.
        Assert.Equal(1, (await Client.TracksAsync(ids: "t1"))[0].Rating);

        await ClickAsync(music.UpvoteTrackCommand, "t1");
        await ClickAsync(music.DownvoteTrackCommand, "t1");
        await App.WaitForAsync(() => music.Tracks!.Single(o => o.Id == "t1").Rating == 0);
        // Lets any vote request still running finish before the server's stored rating is read.
        await SettledAsync();
        Assert.Equal(0, (await Client.TracksAsync(ids: "t1"))[0].Rating);
    }

    [Fact]
    public async Task ReplaceSwapsInTheFirstTrackOfTheFilterInListAndPlayer()
    {
        var music = await OpenMusicAsync();
        // These votes push t1 and t2 out of the exclude-low-rated view and bring t3 into it, so t3
        // is the only track the filter can offer as a replacement. The expected list is the
        // current one with t1 swapped for t3 in its place.
        foreach (var (id, vote) in new[] { ("t1", -1), ("t2", -1), ("t2", -1), ("t3", 1) }) await Client.RateTrackAsync(id, vote);
        var ids = await App.InvokeAsync(() => music.Tracks!.Select(o => o.Id == "t1" ? "t3" : o.Id).ToList());

        await ClickAsync(music.ReplaceTrackCommand, "t1");
        await App.WaitForAsync(() => music.Tracks!.Select(o => o.Id).SequenceEqual(ids));
        // The player's list gets the same swap in the same position.
        Assert.Equal(ids, await App.InvokeAsync(PlayerIds));
    }

    [Fact]
    public async Task DownloadSavesTheStreamThroughTheFileSaver()
    {
        var music = await OpenMusicAsync();
        await ClickAsync(music.DownloadTrackCommand, "t1");
        // The toast marks the end of the save, so the file is complete before its bytes are
        // compared with the sample.
        await App.WaitForLineAsync("toast: File saved");
        Assert.Equal(Sample("t1.mp4"), File.ReadAllBytes(Path.Combine(CommunityToolkit.Maui.Storage.FileSaver.Folder, "t1.mp4")));
    }

    [Fact]
    public async Task ShareWritesToTheCacheAndRequestsAShareRefusingNamesLeavingIt()
    {
        var music = await OpenMusicAsync();
        // Sharing writes the stream into the cache folder under the track's file name, then
        // reports that path.
        var path = Path.Combine(FileSystem.CacheDirectory, "t1.mp4");
        await ClickAsync(music.ShareTrackCommand, "t1");
        await App.WaitForLineAsync("[share] " + path);
        Assert.Equal(Sample("t1.mp4"), File.ReadAllBytes(path));

        // A file name with a parent segment would point outside the cache folder. The share is
        // refused, so no second share line appears and no file is written one level up.
        await OnUiAsync(() => music.Tracks!.Single(o => o.Id == "t2").FileName = "../t2.mp4");
        await ClickAsync(music.ShareTrackCommand, "t2");
        await SettledAsync();
        Assert.Single(App.Lines, o => o.StartsWith("[share]"));
        Assert.False(File.Exists(Path.Combine(FileSystem.CacheDirectory, "..", "t2.mp4")));
    }

    [Fact]
    public async Task LyricsOpenOnGeniusAndInTheViewerAsLabelsKeepingTheFontSize()
    {
        // Only t1 gets a lyrics id, so t2 must show no Genius button.
        await Client.SetGeniusLyricsIdAsync("t1", 501);
        var music = await OpenMusicAsync();
        Assert.False(await App.InvokeAsync(() => Button(music.OpenOnGeniusLyricsCommand, "t2").IsVisible));

        await ClickAsync(music.OpenOnGeniusLyricsCommand, "t1");
        await App.WaitForLineAsync("[browser] https://genius.com/The-gulls-morning-tide-lyrics");

        await ClickAsync(music.OpenLyricsViewerCommand, "t1");
        // The viewer shows one label per lyrics line, at a default font size of 15.
        Assert.Equal(["Morning tide, carry me home", "Over the sand and the foam", "Gulls on the wire, sun on the sea", "Morning tide, come back to me"],
            (await LyricsAsync(15)).Select(o => o.Text));
        // Changing the stepper resizes the shown labels. Leaving and reopening the viewer must
        // keep 25.
        await OnUiAsync(() => Find<Stepper>().Value = 25);
        await LyricsAsync(25);

        await App.GoToAsync("..");
        await App.WaitForRouteAsync("music");
        await ClickAsync(music.OpenLyricsViewerCommand, "t1");
        await LyricsAsync(25);
    }

    [Fact]
    public async Task GeniusSearchAndChoiceSetsTheLyricsIdUpdatesTheTrackAndGoesBack()
    {
        var music = await OpenMusicAsync();
        await ClickAsync(music.SearchOnGeniusLyricsCommand, "t1");
        // The search page opens with its entry fields already filled from the track's artist and
        // title.
        var search = (await PageAsync<SearchOnGeniusLyricsPage>("searchongeniuslyrics")).DefaultViewModel;
        Assert.Equal(["The Gulls", "Morning Tide"], await App.InvokeAsync(() => Page.GetVisualTreeDescendants().OfType<Entry>().Select(o => o.Text).ToList()));

        await ClickAsync(search.SearchCommand);
        await App.WaitForAsync(() => search.Results.Count == 3);
        Assert.Equal(["Morning Tide by The Gulls", "Morning Tide (Live) by The Gulls", "Low Water by The Gulls"], search.Results.Select(o => o.Title));
        // Two overlapping searches must still leave three results, not six.
        Assert.True(await TwoLoadsAtOnceAsync(search.Results, () => search.SearchCommand.Execute(null)));
        Assert.Equal(3, search.Results.Count);

        // The list's first command chooses a result. The first result's id, 501, becomes the
        // track's lyrics id, and the app goes back to the music page.
        await OnUiAsync(() => Find<LibraryItemsList>().Commands[0].Command.Execute(search.Results[0]));
        await App.WaitForRouteAsync("music");
        // Once the track has a lyrics id, its viewer button becomes visible.
        await App.WaitForAsync(() => music.Tracks!.Single(o => o.Id == "t1").GeniusLyricsId == 501 && Button(music.OpenLyricsViewerCommand, "t1").IsVisible);
        Assert.Equal(501, (await Client.TracksAsync(ids: "t1"))[0].GeniusLyricsId);
    }

    // The player's list rules, over the player alone (no music page).

    [Fact]
    public async Task SetPlaylistMergesAroundTheCurrentTrack()
    {
        // These tests drive the player service directly. Its private list is read through `List`,
        // and each item's id comes from `IdOf`.
        var player = Get<IMusicPlayer>();
        var (last, changes) = (0, 0);
        player.LastTrackReached += (_, _) => last++;
        player.CurrentTrackChanged += (_, _) => changes++;
        await OnUiAsync(() => { player.SetPlaylist([Item("a"), Item("b"), Item("c")]); player.PlayItem("b"); player.Pause(); });
        // Reported when playback starts and once per move of the list (to a when filled, then to b).
        await App.WaitForAsync(() => changes == 3);
        // The current item is kept by reference, to prove that later merges keep the same object
        // rather than a copy with the same id.
        var current = List.CurrentItem;

        // The current track is in the new list, so the new order is taken as given.
        await OnUiAsync(() => player.SetPlaylist([Item("d"), Item("b"), Item("a")]));
        Assert.Equal(["d", "b", "a"], PlayerIds());
        await OnUiAsync(() => player.SetPlaylist([Item("c"), Item("a")]));
        // The current b is missing from [c, a], so it is kept in front of them until playback
        // leaves it.
        Assert.Equal(["b", "c", "a"], PlayerIds());
        Assert.Same(current, List.CurrentItem);
        Assert.Equal(0, last);

        await OnUiAsync(() => player.SetPlaylist([Item("a"), Item("b")]));
        Assert.Equal(["a", "b"], PlayerIds());
        // A merge that leaves the current track last raises LastTrackReached, here once.
        Assert.Equal(1, last);
        Assert.Same(current, List.CurrentItem);

        // A current track absent from the new list goes once playback leaves it.
        await OnUiAsync(() => player.SetPlaylist([Item("c")]));
        Assert.Equal(["b", "c"], PlayerIds());
        await OnUiAsync(() => { player.PlayItem("c"); player.Pause(); });
        // Playing c leaves b, and b, no longer in the list, is dropped.
        await App.WaitForAsync(() => string.Join(",", PlayerIds()) == "c");
    }

    [Fact]
    public async Task ReplaceAndRemoveOfThePlayingTrackWaitUntilPlaybackLeavesIt()
    {
        var player = Get<IMusicPlayer>();
        await OnUiAsync(() => { player.SetPlaylist([Item("a"), Item("b"), Item("c")]); player.PlayItem("a"); player.Pause(); });

        // The playing a is replaced and removed only later: its replacement A goes in after it.
        // The other calls apply at once: c becomes C, and b goes. Result: a, A, C.
        await OnUiAsync(() => { player.Replace("a", Item("A")); player.Replace("c", Item("C")); player.Remove("b"); player.Remove("a"); });
        Assert.Equal(["a", "A", "C"], PlayerIds());

        await OnUiAsync(() => { player.PlayItem("A"); player.Pause(); });
        // Playing A leaves a, and a is then dropped.
        await App.WaitForAsync(() => string.Join(",", PlayerIds()) == "A,C");
        await OnUiAsync(() => player.Remove("A"));
        // Removing the playing A is deferred the same way.
        Assert.Equal(["A", "C"], PlayerIds());
        await OnUiAsync(() => { player.PlayItem("C"); player.Pause(); });
        await App.WaitForAsync(() => string.Join(",", PlayerIds()) == "C");

        // Replaced by a version with its own id, the old version is the one that goes.
        await OnUiAsync(() => { player.Append([Item("d")]); player.Replace("C", Item("C")); });
        // The replacement was inserted after the playing C: [C, new C, d], so index 1 holds it.
        var replacement = List.Items[1];
        await OnUiAsync(() => { player.PlayItem("d"); player.Pause(); });
        await App.WaitForAsync(() => List.Items.Count == 2);
        // Once playback moves to d, the old C goes and the replacement is first.
        Assert.Same(replacement, List.Items[0]);
    }

    [Fact]
    public async Task LastTrackReachedWhenPlaybackMovesOnToTheLastTrack()
    {
        var player = Get<IMusicPlayer>();
        string? reached = null;
        // `??=` records only the current track's id at the first raise.
        player.LastTrackReached += (_, _) => reached ??= IdOf(List.CurrentItem);
        await OnUiAsync(() => { player.SetPlaylist([Item("a"), Item("b")]); player.PlayItem("a"); });
        // Starting at a, which is not the last track, raises nothing.
        Assert.Null(reached);
        // The one-second track ends and b, the last track, becomes current, which raises the event
        // within the wait.
        await App.WaitForAsync(() => reached != null, TimeSpan.FromSeconds(5));
        Assert.Equal("b", reached);
    }

    [Fact]
    public async Task FailedItemsAreSkippedUntilEveryItemFailedInARow()
    {
        var player = Get<IMusicPlayer>();
        var failures = 0;
        List.ItemFailed += (_, _) => Interlocked.Increment(ref failures);
        // Both items stream the unknown track "none", so each fails.
        await OnUiAsync(() => { player.SetPlaylist([Item("x", "none"), Item("y", "none")]); player.PlayItem("x"); });
        await App.WaitForAsync(() => failures == 2);
        // After a full second with no third failure, the player has stopped retrying once every
        // item failed in a row.
        await Task.Delay(1000);
        Assert.Equal((2, "y"), (failures, IdOf(List.CurrentItem)));

        // With a playable third item, the two failures are skipped and a plays, for four failures
        // in total.
        await OnUiAsync(() => { player.Stop(); player.SetPlaylist([Item("x", "none"), Item("y", "none"), Item("a")]); player.PlayItem("x"); });
        await App.WaitForAsync(() => IdOf(List.CurrentItem) == "a" && Player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing);
        Assert.Equal(4, failures);
    }

    private async Task<MusicPageViewModel> OpenMusicAsync()
    {
        var music = (await OpenAsync<MusicPage>("//music")).DefaultViewModel;
        // Tracks and tags load separately. Tests need both, plus a settled app.
        await App.WaitForAsync(() => music.Tracks != null && music.Filter.Tags.Count > 0);
        await SettledAsync();
        return music;
    }

    /// <summary>A player item with the given id that streams the given track from the server.</summary>
    private MusicPlayerItem Item(string id, string track = "t1") =>
        new(id, $"{Server.Url}/api/musiclibrary/tracks/{track}/stream?apiKey={Get<GlobalStateService>().ApiKey}", id, null, null);

    /// <summary>
    /// May only be read on the UI thread, like the visual-tree helpers below that use it.
    /// </summary>
    private Page Page => App.CurrentPage!;

    /// <summary>The shown tracks' ids, sorted (the server shuffles them).</summary>
    private static string Ids(MusicPageViewModel music) => string.Join(",", music.Tracks!.Select(o => o.Id).Order());

    /// <summary>The button running the command for the track, or the page's own one (on the UI thread).</summary>
    private Button Button(System.Windows.Input.ICommand command, string? trackId = null) => Page.GetVisualTreeDescendants().OfType<Button>()
        .Single(o => o.Command == command && (trackId == null ? o.BindingContext is Page : (o.BindingContext as Track)?.Id == trackId));

    /// <summary>
    /// Runs on the UI thread, because the button lookup walks the visual tree.
    /// </summary>
    private Task ClickAsync(System.Windows.Input.ICommand command, string? trackId = null) => OnUiAsync(() => Button(command, trackId).SendClicked());

    private Task<(bool Down, bool Up)> VoteButtonsAsync(string trackId)
    {
        // Takes the view model from whatever page is current, so the music page must already be
        // shown.
        var music = ((MusicPage)Page).DefaultViewModel;
        return App.InvokeAsync(() => (Button(music.DownvoteTrackCommand, trackId).IsEnabled, Button(music.UpvoteTrackCommand, trackId).IsEnabled));
    }

    /// <summary>Taps the artist or album link of a track.</summary>
    private Task TapLinkAsync(string trackId, string text) => OnUiAsync(() =>
    {
        // Each track has one label with formatted text. It holds its artist and album spans, and
        // `Single` fails if a track shows more.
        var label = Page.GetVisualTreeDescendants().OfType<Label>().Single(o => o.FormattedText != null && (o.BindingContext as Track)?.Id == trackId);
        Tap(label.FormattedText.Spans.Single(o => o.Text == text).GestureRecognizers[0], label);
    });

    /// <summary>Waits for the lyrics viewer to show its lines in that font size.</summary>
    private async Task<List<Label>> LyricsAsync(double fontSize)
    {
        List<Label> labels = [];
        // `labels` is filled inside the predicate, so the list returned is the one that last met
        // the condition.
        await App.WaitForAsync(() => Page is LyricsViewerPage && (labels = Page.GetVisualTreeDescendants().OfType<VerticalStackLayout>().Single().Children.OfType<Label>().ToList())
            .Count > 0 && labels.All(o => o.FontSize == fontSize));
        return labels;
    }

    /// <summary>
    /// Builds a new client on each access, using the app's saved key, so calls act as the logged-in
    /// user.
    /// </summary>
    private MusicLibraryClient Client => new(Server.Url, new HttpClient()) { ApiKey = Get<GlobalStateService>().ApiKey! };

    private static byte[] Sample(string fileName) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "music", fileName));

    /// <summary>The track ids in the player's playback list, in order.</summary>
    private List<string> PlayerIds() => List.Items.Select(IdOf).ToList()!;

    /// <summary>
    /// Each item's id is read from its "TrackId" custom property. It is null for an item with none.
    /// </summary>
    private static string? IdOf(MediaPlaybackItem? item) => item?.Source.CustomProperties["TrackId"] as string;

    private MediaPlaybackList List => Field<MediaPlaybackList>("_list");

    private MediaPlayer Player => Field<MediaPlayer>("_player");

    /// <summary>
    /// Reads a private instance field of the registered player. The cast fails if the service is
    /// not `MusicPlayer`.
    /// </summary>
    private T Field<T>(string name) => (T)typeof(MusicPlayer).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Get<IMusicPlayer>())!;
}
