/*
 * These tests run each generated API client against one server started in-process, through
 * `ServerFixture`. The fixture logs in the sample user once, adds a known API key, and hands out
 * clients already carrying that key. Tests that change data undo it, or touch items no other test
 * reads, so the shared server stays consistent whatever the test order. Error cases are checked
 * through `StatusOf`, which awaits an expected `ApiException` and returns its status code.
 */
using System.Net;
using Bralarel.Client;
using BralarelServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;

namespace Bralarel.Client.Tests;

/// <summary>The server replacement, started in-process, with an API key added for the sample user.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    WebApplication _app = null!;
    public string Url { get; private set; } = "";
    public string ApiKey { get; } = Guid.NewGuid().ToString("N");
    public HttpClient Http { get; } = new();

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port, and warnings-only logging keeps the test output
        // quiet.
        _app = ServerApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _app.StartAsync();
        // The real address, with its chosen port, is known only after start.
        Url = _app.Urls.First();
        var session = await new LoginClient(Url, Http).LocalLoginAsync("demo", "demo", false);
        // The key is added through the login session, so the key itself, not a session, is what
        // all later clients use.
        await new CurrentProfileClient(Url, Http) { SessionKey = session }.AddApiKeyAsync(new ApiKey { Key = ApiKey, DisplayName = "tests" });
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    public T Client<T>() where T : ClientBase
    {
        // Relies on every client type having a constructor of (url, `HttpClient`). All clients
        // share the fixture's one `HttpClient`.
        var client = (T)Activator.CreateInstance(typeof(T), Url, Http)!;
        client.ApiKey = ApiKey;
        return client;
    }
}

// Each test works on its own sample items, so they can share one server.
public class ClientTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    ComicLibraryClient Comics => server.Client<ComicLibraryClient>();
    BookLibraryClient Books => server.Client<BookLibraryClient>();
    MovieLibraryClient Movies => server.Client<MovieLibraryClient>();
    MusicLibraryClient Music => server.Client<MusicLibraryClient>();

    /// <summary>
    /// Fails the test unless the call throws `ApiException`, then returns its status code.
    /// </summary>
    static async Task<int> StatusOf(Task call) => (await Assert.ThrowsAsync<ApiException>(() => call)).StatusCode;

    [Fact]
    public async Task Login_SessionKeyAddsApiKey_ThatOpensProfileAndAvatar()
    {
        var session = await new LoginClient(server.Url, server.Http).LocalLoginAsync("demo", "demo", true);
        var bySession = new CurrentProfileClient(server.Url, server.Http) { SessionKey = session };
        var apiKey = new ApiKey { Key = Guid.NewGuid().ToString("N"), DisplayName = "device (maker model)" };

        await bySession.AddApiKeyAsync(apiKey);
        var profile = await new CurrentProfileClient(server.Url, server.Http) { ApiKey = apiKey.Key }.SingleAsync();

        Assert.Equal("Demo User", profile.DisplayName);
        Assert.Contains(profile.ApiKeys, o => o.Key == apiKey.Key && o.DisplayName == apiKey.DisplayName);
        // Adding the same key twice is refused with 409 Conflict.
        Assert.Equal(409, await StatusOf(bySession.AddApiKeyAsync(apiKey)));
        var avatar = await server.Http.GetAsync($"{server.Url}/api/common/avatarimage/{profile.Avatar}/128x128?apiKey={apiKey.Key}");
        // The avatar URL accepts the key as a query parameter and serves a PNG image.
        Assert.Equal("image/png", avatar.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task Login_WrongPassword_Is401()
        => Assert.Equal(401, await StatusOf(new LoginClient(server.Url, server.Http).LocalLoginAsync("demo", "wrong", false)));

    [Fact]
    public async Task Calls_WithoutValidKey_Are401()
    {
        Assert.Equal(401, await StatusOf(new ComicLibraryClient(server.Url, server.Http).StatisticsAsync()));
        Assert.Equal(401, await StatusOf(new NotesClient(server.Url, server.Http) { ApiKey = "unknown" }.ListAsync()));
        // Page images also need a key. Here the request carries none, so it gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.GetAsync(server.Url + "/api/comiclibrary/contentitems/i1/pages/1")).StatusCode);
    }

    [Fact]
    public async Task Configuration_NamesEmbeddedApps_ServedAsPages()
    {
        var configuration = await server.Client<ConfigurationClient>().SingleAsync();

        Assert.Equal(["Calendar", "Files"], configuration.Integrations!.EmbeddedApps!.Values.Order());
        // Each embedded app's address serves a page that contains its display name.
        foreach (var url in configuration.Integrations.EmbeddedApps.Keys)
            Assert.Contains(configuration.Integrations.EmbeddedApps[url], await server.Http.GetStringAsync(server.Url + url));
    }

    [Fact]
    public async Task Series_PagedByPageIndex_FilteredByTextAndViews()
    {
        // The first argument is a page index, not a skip count. Index 1 with size 1 returns the
        // second of the two not-read series.
        var second = await Comics.ContainerItemsListAsync(1, 1, readStatus: "not-read");
        var byInitial = await Comics.ContainerItemsListAsync(0, 20, search: "n", readStatus: "not-read");
        var byText = await Comics.ContainerItemsListAsync(0, 20, search: "EMBER");
        var monitored = await Comics.ContainerItemsListAsync(0, 20, readStatus: "not-read,not-monitored");

        Assert.Equal("Night Owls", Assert.Single(second.CurrentPage).Title);
        Assert.Equal(2, second.TotalItems);
        Assert.Equal("Night Owls", Assert.Single(byInitial.CurrentPage).Title);
        // The initials come from the filtered series, not from the search result alone.
        Assert.Equal(["A", "N"], byInitial.Initials);
        Assert.Equal("Ash and Ember", Assert.Single(byText.CurrentPage).Title);
        Assert.Empty(monitored.CurrentPage);
        Assert.Equal(400, await StatusOf(Comics.ContainerItemsListAsync(0, 20, readStatus: "no-such-view")));
    }

    [Fact]
    public async Task Series_MarkAs_MovesItOutOfAndBackIntoNotRead()
    {
        // The series is marked read and then unread again within this test, so the not-read view
        // is left as it was.
        await Comics.ContainerItemMarkAsAsync("s3", true);
        var read = await Comics.ContainerItemsListAsync(0, 1, readStatus: "not-read", id: "s3");
        var series = Assert.Single((await Comics.ContainerItemsListAsync(0, 1, id: "s3")).CurrentPage);
        await Comics.ContainerItemMarkAsAsync("s3", false);

        Assert.Empty(read.CurrentPage);
        // A series marked read reports progress 1, the full fraction.
        Assert.Equal(1, series.ProgressPercent);
        Assert.Single((await Comics.ContainerItemsListAsync(0, 1, readStatus: "not-read", id: "s3")).CurrentPage);
        Assert.Equal(404, await StatusOf(Comics.ContainerItemMarkAsAsync("unknown", true)));
    }

    [Fact]
    public async Task ComicVine_SearchAndChoose_SetsSeriesId()
    {
        var results = await server.Client<ApiBridgeClient>().SearchVolumesByNameAsync("ash ember");
        await Comics.ContainerItemSetComicVineIdAsync("s1", results[0].Key);
        var series = (await Comics.ContainerItemsListAsync(0, 1, id: "s1")).CurrentPage[0];

        Assert.Equal([4051, 4052], results.Select(o => o.Key));
        Assert.Equal("2019, Kiln Press, 12 issues", results[0].MoreData);
        Assert.Equal(4051, series.ComicVineId);
        Assert.Contains("4050-4051", series.ComicVinePageUrl);
        // Setting an id the search never returned gives 404.
        Assert.Equal(404, await StatusOf(Comics.ContainerItemSetComicVineIdAsync("s1", 1)));
    }

    [Fact]
    public async Task Issues_OfSeries_ReadPagesAndPageImages()
    {
        // Here `skip` is an item count: skipping 1 of the series' issues leaves only i3 in a page
        // of two.
        var notRead = await Comics.ContentItemsListAsync(skip: 0, take: 100, views: "not-read", seriesId: "s1");
        var secondPage = await Comics.ContentItemsListAsync(skip: 1, take: 2, seriesId: "s1");
        var issue = notRead.CurrentPage[1];
        // The second page image of i3 is fetched, then its cache is cleared. The re-fetch must
        // give the same bytes.
        var page = await server.Http.GetByteArrayAsync(server.Url + issue.PagesUrls![1]);
        await Comics.ContentItemClearCacheAsync(issue.Id!);
        // Marking both of the issue's two pages read takes it out of the not-read view.
        await Comics.ContentItemUpdateReadPagesAsync(issue.Id!, 2);

        Assert.Equal(["i2", "i3"], notRead.CurrentPage.Select(o => o.Id));
        Assert.Equal(["i3"], secondPage.CurrentPage.Select(o => o.Id));
        Assert.Equal("0/2", issue.ProgressFormatted);
        // 0x89 is the first byte of the PNG signature.
        Assert.Equal(0x89, page[0]);
        Assert.Equal(page, await server.Http.GetByteArrayAsync(server.Url + issue.PagesUrls[1]));
        // Filters by issue i3 within series s1, passed by position.
        Assert.Empty((await Comics.ContentItemsListAsync(0, 1, null, null, "not-read", null, null, null, null, null, null, null, null, "i3", "s1")).CurrentPage);
        Assert.Equal(404, await StatusOf(Comics.ContentItemUpdateReadPagesAsync("unknown", 1)));
    }

    [Fact]
    public async Task Issue_Reorg_RenamesOnlyWhileMisplaced()
    {
        await Comics.ContentItemReorgAsync("i7");
        var issue = (await Comics.ContentItemsListAsync(0, 1, id: "i7")).CurrentPage[0];

        Assert.False(issue.PotentiallyMisplaced);
        Assert.Equal("Night Owls 002 (2015).cbz", issue.FileName);
        // Once the issue sits where its name belongs, a second reorg is refused with 400.
        Assert.Equal(400, await StatusOf(Comics.ContentItemReorgAsync("i7")));
    }

    [Fact]
    public async Task Statistics_ListRecentlyReadIssues()
    {
        var statistics = await Comics.StatisticsAsync();

        Assert.Equal("ui.comics", statistics.LibraryName);
        Assert.NotEmpty(statistics.Recent!);
        Assert.All(statistics.Recent!, o => Assert.True(o.ProgressPercent > 0));
    }

    [Fact]
    public async Task Remove_IssueThenSeries_UnknownIdIs404()
    {
        await Comics.ContentItemRemoveAsync("i5");
        var left = await Comics.ContentItemsListAsync(seriesId: "s2");
        // Removing the series also removes its remaining issue, i4.
        await Comics.ContainerItemRemoveAsync("s2");

        Assert.Equal(["i4"], left.CurrentPage.Select(o => o.Id));
        Assert.Empty((await Comics.ContainerItemsListAsync(0, 1, id: "s2")).CurrentPage);
        Assert.Empty((await Comics.ContentItemsListAsync(id: "i4")).CurrentPage);
        Assert.Equal(404, await StatusOf(Comics.ContainerItemRemoveAsync("s2")));
    }

    [Fact]
    public async Task Books_AuthorTags_Pages_Positions_Download()
    {
        var authors = await Books.AuthorsAsync();
        // The first author name, passed by position as the author filter, matches a single
        // not-read book.
        var book = Assert.Single((await Books.ContentItemsListAsync(0, 20, null, null, "not-read", null, null, null, null, null, authors[0])).CurrentPage);
        // Page 2 is rendered as HTML whose elements carry paragraph indexes, and the stored first
        // visible paragraph is returned with the page.
        var page = await Books.ContentItemPageAsync(book.Id!, 2);
        await Books.ContentItemUpdateFirstVisibleParagraphAsync(book.Id!, 2, 1);
        var pageAgain = await Books.ContentItemPageAsync(book.Id!, 2);
        var position = new BookReadingPosition { SpineIndex = 2, ChapterPath = "OEBPS/ch3.xhtml", Paragraph = 3, UpdatedAt = DateTimeOffset.UtcNow };
        await Books.ContentItemUpdateReadingPositionAsync(book.Id!, position);
        using var download = await Books.ContentItemDownloadAsync(book.Id!);
        using var bytes = new MemoryStream();
        await download.Stream.CopyToAsync(bytes);

        Assert.Equal(3, book.Length);
        Assert.Contains("<h1 id=\"top\" data-paragraph-index=\"0\">Chapter 2: The Storm</h1>", page.Content);
        Assert.Equal(1, pageAgain.FirstVisibleParagraph);
        Assert.Equal(position.Paragraph, (await Books.ContentItemReadingPositionAsync(book.Id!)).Paragraph);
        Assert.Equal(book.MainFileSize, bytes.Length);
        // The download starts with the ZIP signature "PK" and has the book's stored size.
        Assert.Equal("PK"u8.ToArray(), bytes.ToArray()[..2]);
        Assert.Empty((await Books.ContentItemsListAsync(views: "not-read", id: book.Id)).CurrentPage);
        // The download marks the book read, so it is marked unread here to restore the not-read
        // view.
        await Books.ContentItemMarkAsAsync(book.Id!, read: false);
        Assert.Single((await Books.ContentItemsListAsync(views: "not-read", id: book.Id)).CurrentPage);
        // The book has three pages, so page 4 is 404, and a position at spine index 9 is rejected
        // with 400.
        Assert.Equal(404, await StatusOf(Books.ContentItemPageAsync(book.Id!, 4)));
        Assert.Equal(400, await StatusOf(Books.ContentItemUpdateReadingPositionAsync(book.Id!, new BookReadingPosition { SpineIndex = 9 })));
    }

    [Fact]
    public async Task Movies_MarkSeen_Stream_Remove()
    {
        var notSeen = await Movies.ContentItemsListAsync(0, 20, null, null, "not-seen", null, null, null, null, null, null, null);
        await Movies.ContentItemMarkAsAsync("m1", true);
        // The stream is fetched from the not-seen list taken before m1 was marked seen.
        var stream = await server.Http.GetAsync(server.Url + notSeen.CurrentPage[0].RawStreamUrl);
        await Movies.ContentItemRemoveAsync("m2");

        Assert.Equal(["m1"], notSeen.CurrentPage.Select(o => o.Id));
        Assert.Empty((await Movies.ContentItemsListAsync(0, 1, null, null, "not-seen", null, null, null, null, null, null, null, null, "m1", null)).CurrentPage);
        Assert.Equal("video/mp4", stream.Content.Headers.ContentType?.MediaType);
        // After the removal only m1 is left in the unfiltered list.
        Assert.Equal(["m1"], (await Movies.ContentItemsListAsync()).CurrentPage.Select(o => o.Id));
    }

    [Fact]
    public async Task Tracks_FilteredByViewsArtistsAlbumsAndVideo()
    {
        var albums = await Music.AlbumsByArtistsAsync();
        var gulls = await Music.TracksAsync(includeArtistNames: "The Gulls", onlyWithVideo: true);
        var citySongs = await Music.TracksAsync(views: "exclude-low-rated", includeAlbumNames: "City Songs");
        var withVideo = await Music.TracksAsync(views: "exclude-low-rated", onlyWithVideo: true);

        Assert.Equal(["Shorelines"], albums["The Gulls"]);
        Assert.Equal(["t1", "t2"], gulls.Select(o => o.Id).Order());
        Assert.Equal(["t4"], citySongs.Select(o => o.Id));
        Assert.Equal(["t1", "t2"], withVideo.Select(o => o.Id).Order());
        Assert.Equal(0x52, (await server.Http.GetByteArrayAsync(server.Url + citySongs[0].RawStreamUrl))[0]);
    }

    [Fact]
    public async Task Tracks_VoteAndGeniusLyrics()
    {
        await Music.RateTrackAsync("t4", 1);
        var songs = await server.Client<ApiBridgeClient>().SearchTrackByArtistAndTitleAsync("Morning Tide", "The Gulls");
        // The search result id is cast to int for the lyrics-id call.
        await Music.SetGeniusLyricsIdAsync("t1", (int)songs[0].Id);
        var tracks = await Music.TracksAsync(ids: "t1,t4");

        Assert.Equal(["Morning Tide by The Gulls", "Morning Tide (Live) by The Gulls", "Low Water by The Gulls"], songs.Select(o => o.Full_title));
        Assert.Equal(1, tracks.Single(o => o.Id == "t4").Rating);
        Assert.StartsWith("Morning tide, carry me home", tracks.Single(o => o.Id == "t1").GeniusLyricsLyrics);
        // The upvote raises t4's rating to 1 and puts it in the only-high-rated view.
        Assert.Contains("t4", (await Music.TracksAsync(views: "only-high-rated")).Select(o => o.Id));
        // A rating of 5 is out of range (400), and a lyrics id no search returned is unknown
        // (404).
        Assert.Equal(400, await StatusOf(Music.RateTrackAsync("t4", 5)));
        Assert.Equal(404, await StatusOf(Music.SetGeniusLyricsIdAsync("t1", 999)));
    }

    [Fact]
    public async Task Notes_ListNewestFirst()
        => Assert.Equal(["Ideas", "Reading plan", "Shopping list"], (await server.Client<NotesClient>().ListAsync()).Select(o => o.Title));

    [Fact]
    public async Task WebSocketClient_ConnectsWithKey_RefusedWithWrongKey()
    {
        var client = new WebSocketClient(server.Url, apiKey: server.ApiKey);
        // The hub connection is opened with the fixture's key and reaches the Connected state.
        await client.Connection.StartAsync();
        Assert.Equal(HubConnectionState.Connected, client.Connection.State);
        await client.Connection.DisposeAsync();

        var refused = new WebSocketClient(server.Url, apiKey: "wrong");
        // A wrong key fails the connection's HTTP request with 401.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => refused.Connection.StartAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);

        // With no key at all the server is asked without a key header, and refuses.
        ex = await Assert.ThrowsAsync<HttpRequestException>(() => new WebSocketClient(server.Url).Connection.StartAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
    }
}
