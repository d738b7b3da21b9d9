// Stands in for the Bralarel server (a personal media-library server that cannot be had here): a
// small ASP.NET Core minimal API over the sample library in data/, answering exactly the calls of
// Bralarel.Client (and the media URLs it hands out), the SignalR hub at /ws, the embedded apps of
// its configuration, and the update manifest and package that UpdateService fetches. Changes are
// kept in memory. Start: dotnet run --project stubs/BralarelServer -- --urls http://127.0.0.1:5080
// In-process: ServerApp.Build(["--urls", "http://127.0.0.1:0"]), StartAsync, then read app.Urls.
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bralarel.Client;
using Microsoft.AspNetCore.SignalR;

namespace BralarelServer;

/// <summary>The hub the app's WebSocketClient connects to (keys are checked like every /api call).</summary>
public sealed class NotificationsHub : Hub { }

public static class ServerApp
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the server over a fresh copy of the sample library; the caller starts it.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
            ApplicationName = typeof(ServerApp).Assembly.GetName().Name
        });
        builder.Services.AddSignalR();
        var lib = Library.Load(Path.Combine(AppContext.BaseDirectory, "data"));
        builder.Services.AddSingleton(lib);

        var app = builder.Build();
        app.UseWebSockets();

        // An unknown view is the caller's fault.
        app.Use(async (context, next) =>
        {
            try { await next(); }
            catch (ArgumentException ex) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsync(ex.Message);
            }
        });

        // Every /api call but login, and the hub, need a valid API key or session key, in the
        // x-bralarel-* headers or (for media URLs) in the apiKey/sessionKey query parameters.
        app.Use(async (context, next) =>
        {
            var request = context.Request;
            if ((request.Path.StartsWithSegments("/api") && !request.Path.StartsWithSegments("/api/login")) || request.Path.StartsWithSegments("/ws"))
            {
                string? Key(string header, string query) => request.Headers[header].FirstOrDefault() ?? request.Query[query].FirstOrDefault();
                string? auth;
                lock (lib) auth = lib.Authenticate(Key("x-bralarel-apikey", "apiKey"), Key("x-bralarel-sessionkey", "sessionKey"));
                if (auth is null)
                {
                    context.Response.StatusCode = 401;
                    return;
                }
                context.Items["auth"] = auth;
            }
            await next();
        });

        MapEndpoints(app, lib);
        app.MapHub<NotificationsHub>("/ws");
        return app;
    }

    static string Auth(HttpContext context) => (string)context.Items["auth"]!;

    /// <summary>Serialized while the caller holds the library's lock.</summary>
    static IResult Json(object value) => Results.Text(JsonSerializer.Serialize(value, Library.Json), "application/json");

    static void MapEndpoints(WebApplication app, Library lib)
    {
        IResult Change<T>(List<T> items, string id, Func<T, IResult?> change) where T : BaseModel
        {
            lock (lib)
            {
                var item = items.FirstOrDefault(o => o.Id == id);
                if (item is null) return Results.NotFound();
                return change(item) ?? Results.NoContent();
            }
        }

        IResult Media(string path, string contentType) => File.Exists(path) ? Results.File(path, contentType, enableRangeProcessing: true) : Results.NotFound();

        string MediaType(string fileName) => Path.GetExtension(fileName) switch { ".mp4" => "video/mp4", ".wav" => "audio/wav", _ => "application/octet-stream" };

        #region Login, profile, configuration, common

        app.MapPost("/api/login/local", (LoginRequest request) =>
        {
            lock (lib)
            {
                if (request.Username != lib.User.Username || request.Password != lib.User.Password) return Results.Unauthorized();
                var key = Library.NewKey();
                lib.SessionKeys.Add(key);
                return Json(key);
            }
        });

        app.MapGet("/api/currentprofile", () => { lock (lib) return Json(lib.Profile); });

        app.MapPost("/api/currentprofile/apikeys", (ApiKey apiKey) =>
        {
            lock (lib)
            {
                if (string.IsNullOrEmpty(apiKey.Key)) return Results.BadRequest("The key is missing.");
                if (lib.Profile.ApiKeys!.Any(o => o.Key == apiKey.Key)) return Results.Conflict("The key exists.");
                lib.Profile.ApiKeys!.Add(new ApiKey { Key = apiKey.Key, DisplayName = apiKey.DisplayName });
                return Results.NoContent();
            }
        });

        app.MapGet("/api/configuration", () => { lock (lib) return Json(lib.Configuration); });

        app.MapGet("/api/common/avatarimage/{avatar}/{size}", (string avatar) =>
            avatar == lib.Profile.Avatar ? Media(lib.DataFile("images", avatar + ".png"), "image/png") : Results.NotFound());

        app.MapGet("/api/common/images/{name}", (string name) => Media(lib.DataFile("images", name), "image/png"));

        #endregion

        #region Content items of the comic, book and movie libraries

        void MapContentItems<T, TPage>(string library, List<T> items, Func<T, string, T> present) where T : ContentItem where TPage : Pageable<T>, new()
        {
            app.MapGet($"/api/{library}/contentitems", (int? skip, int? take, string? text, string? views, string? tags, string? id, string? seriesId, HttpContext context) =>
            {
                lock (lib) return Json(Library.Page<TPage, T>(lib.FilterContent(items, views, tags, id, seriesId), text, skip, take, o => present(o, Auth(context))));
            });
            app.MapPost($"/api/{library}/contentitems/{{id}}/markas", (string id, bool read) => Change(items, id, o => { lib.MarkAs(o, read); return null; }));
            app.MapDelete($"/api/{library}/contentitems/{{id}}", (string id) => Change(items, id, o => { items.Remove(o); return null; }));
        }

        MapContentItems<Issue, IssuePageable>("comiclibrary", lib.Issues, lib.Present);
        MapContentItems<Book, BookPageable>("booklibrary", lib.Books, lib.Present);
        MapContentItems<Movie, MoviePageable>("movielibrary", lib.Movies, lib.Present);

        #endregion

        #region Comic library

        app.MapGet("/api/comiclibrary/statistics", (HttpContext context) =>
        {
            lock (lib)
            {
                return Json(new BaseItemLibraryStatistics
                {
                    LibraryName = "ui.comics",
                    Recent = lib.Issues.Where(o => o.Progress > 0).OrderByDescending(o => o.UpdatedAt ?? DateTimeOffset.MinValue)
                        .Take(5).Select(o => (BaseItem)lib.Present(o, Auth(context))).ToList()
                });
            }
        });

        app.MapGet("/api/comiclibrary/containeritems", (int? skip, int? take, string? search, string? readStatus, string? id, HttpContext context) =>
        {
            lock (lib)
            {
                var series = lib.Series.Where(o => lib.PassesViews(o, readStatus) && (id is null || o.Id == id)).OrderBy(o => o.Title);
                return Json(Library.Page<SeriesPageable, Series>(series, search, skip, take, o => lib.Present(o, Auth(context))));
            }
        });

        app.MapPost("/api/comiclibrary/containeritems/{id}/markas", (string id, bool read) => Change(lib.Series, id, series =>
        {
            foreach (var issue in lib.IssuesOf(series)) lib.MarkAs(issue, read);
            lib.Touch(series);
            return null;
        }));

        app.MapDelete("/api/comiclibrary/containeritems/{id}", (string id) => Change(lib.Series, id, series =>
        {
            lib.Issues.RemoveAll(o => o.ContainerId == series.Id);
            lib.Series.Remove(series);
            return null;
        }));

        app.MapPut("/api/comiclibrary/containeritems/{id}/comicvineid", (string id, int comicVineId) => Change(lib.Series, id, series =>
        {
            if (lib.ComicVine.FirstOrDefault(o => o.Id == comicVineId) is not ComicVineVolume volume) return Results.NotFound();
            series.ComicVineId = volume.Id;
            series.ComicVinePageUrl = volume.SiteUrl;
            lib.Touch(series);
            return null;
        }));

        // Carries out the move or rename the issue's reorg mode proposes.
        app.MapPost("/api/comiclibrary/contentitems/{id}/reorg", (string id) => Change(lib.Issues, id, issue =>
        {
            switch (issue.PotentiallyMisplaced ? issue.ReorgMode : null)
            {
                case "RENAME":
                    break;
                case "MOVETOEXISTINGSERIES" when lib.Series.Any(o => o.Id == issue.ProposedSeriesId):
                    issue.ContainerId = issue.ProposedSeriesId;
                    break;
                case "CREATENEWSERIES":
                    var series = new Series { Id = "s" + Library.NewKey(), Title = issue.ProposedSeriesTitle, FolderName = issue.ProposedSeriesTitle, Year = issue.Year };
                    lib.Series.Add(series);
                    issue.ContainerId = series.Id;
                    break;
                default:
                    return Results.BadRequest("Nothing to reorganize.");
            }
            issue.FileName = issue.ProposedFileName ?? issue.FileName;
            issue.PotentiallyMisplaced = false;
            issue.ReorgMode = issue.ProposedFileName = issue.ProposedSeriesId = issue.ProposedSeriesTitle = null;
            lib.Touch(issue);
            return null;
        }));

        app.MapPost("/api/comiclibrary/contentitems/{id}/clearcache", (string id) => Change(lib.Issues, id, issue =>
        {
            foreach (var key in lib.PageCache.Keys.Where(o => o.IssueId == issue.Id).ToList()) lib.PageCache.Remove(key);
            return null;
        }));

        app.MapPut("/api/comiclibrary/contentitems/{id}/readpages", (string id, int readPages) => Change(lib.Issues, id, issue =>
        {
            issue.Progress = Math.Clamp(readPages, 0, issue.Length);
            lib.Touch(issue);
            return null;
        }));

        app.MapGet("/api/comiclibrary/contentitems/{id}/pages/{page:int}", (string id, int page) => Change(lib.Issues, id, issue =>
        {
            var file = lib.DataFile("comics", issue.Id!, $"{page}.png");
            if (page < 1 || page > issue.Length || !File.Exists(file)) return Results.NotFound();
            if (!lib.PageCache.TryGetValue((issue.Id!, page), out var bytes)) lib.PageCache[(issue.Id!, page)] = bytes = File.ReadAllBytes(file);
            return Results.Bytes(bytes, "image/png");
        }));

        #endregion

        #region Book library

        app.MapGet("/api/booklibrary/authors", () => { lock (lib) return Json(lib.Books.SelectMany(o => o.Authors ?? []).Distinct().Order().ToList()); });

        // Reading a page makes it the book's progress.
        app.MapGet("/api/booklibrary/contentitems/{id}/pages/{page:int}", (string id, int page) => Change(lib.Books, id, book =>
        {
            if (page < 1 || page > book.Length) return Results.NotFound();
            book.Progress = page;
            lib.Touch(book);
            return Json(new BookPage { PageNumber = page, Content = lib.BookPages[book.Id!][page - 1], FirstVisibleParagraph = lib.FirstVisibleParagraphs.GetValueOrDefault((book.Id!, page)) });
        }));

        app.MapPut("/api/booklibrary/contentitems/{id}/pages/{page:int}/firstvisibleparagraph", (string id, int page, int paragraphIndex) => Change(lib.Books, id, book =>
        {
            if (page < 1 || page > book.Length) return Results.NotFound();
            lib.FirstVisibleParagraphs[(book.Id!, page)] = paragraphIndex;
            return null;
        }));

        app.MapGet("/api/booklibrary/contentitems/{id}/download", (string id) => Change(lib.Books, id, book =>
            Results.File(lib.DataFile("books", book.FileName!), "application/epub+zip", book.FileName)));

        app.MapGet("/api/booklibrary/contentitems/{id}/readingposition", (string id) => Change(lib.Books, id, book =>
            Json(lib.ReadingPositions.GetValueOrDefault(book.Id!) ?? new BookReadingPosition())));

        // The position's chapter counts as read progress; progress only grows here.
        app.MapPut("/api/booklibrary/contentitems/{id}/readingposition", (string id, BookReadingPosition position) => Change(lib.Books, id, book =>
        {
            if (position.SpineIndex < 0 || position.SpineIndex >= book.Length) return Results.BadRequest("No such chapter.");
            lib.ReadingPositions[book.Id!] = position;
            book.Progress = Math.Max(book.Progress, position.SpineIndex + 1);
            lib.Touch(book);
            return null;
        }));

        #endregion

        #region Movie and music libraries

        app.MapGet("/api/movielibrary/contentitems/{id}/stream", (string id) => Change(lib.Movies, id, movie =>
            Media(lib.DataFile("movies", movie.FileName!), MediaType(movie.FileName!))));

        // Tracks picked by ids come as they are; otherwise the tracks that pass the filter come
        // shuffled, 20 a page (page counts from 1).
        app.MapGet("/api/musiclibrary/tracks", (string? ids, string? views, string? includeArtistNames, string? includeAlbumNames, bool? onlyWithVideo, int? page, HttpContext context) =>
        {
            lock (lib)
            {
                var tracks = lib.Tracks.Where(o =>
                    (ids is null || Library.Split(ids).Contains(o.Id))
                    && lib.PassesViews(o, views)
                    && (string.IsNullOrEmpty(includeArtistNames) || Library.Split(includeArtistNames).Contains(o.ArtistName))
                    && (string.IsNullOrEmpty(includeAlbumNames) || Library.Split(includeAlbumNames).Contains(o.AlbumName))
                    && (onlyWithVideo != true || o.StreamDescriptor?.VideoCodec != null));
                if (ids is null) tracks = tracks.OrderBy(_ => Random.Shared.Next()).Skip(((page ?? 1) - 1) * 20).Take(20);
                return Json(tracks.Select(o => lib.Present(o, Auth(context))).ToList());
            }
        });

        app.MapGet("/api/musiclibrary/albumsbyartists", () =>
        {
            lock (lib) return Json(lib.Tracks.GroupBy(o => o.ArtistName!).ToDictionary(o => o.Key, o => o.Select(t => t.AlbumName!).Distinct().ToList()));
        });

        app.MapPost("/api/musiclibrary/tracks/{id}/rate", (string id, int rating) => Change(lib.Tracks, id, track =>
        {
            if (rating is not (1 or -1)) return Results.BadRequest("A vote is +1 or -1.");
            track.Rating += rating;
            lib.Touch(track);
            return null;
        }));

        app.MapPut("/api/musiclibrary/tracks/{id}/geniuslyricsid", (string id, int geniusLyricsId) => Change(lib.Tracks, id, track =>
        {
            if (lib.Genius.FirstOrDefault(o => o.Id == geniusLyricsId) is not GeniusSong song) return Results.NotFound();
            track.GeniusLyricsId = song.Id;
            track.GeniusLyricsPageUrl = song.Url;
            track.GeniusLyricsLyrics = song.Lyrics;
            lib.Touch(track);
            return null;
        }));

        app.MapGet("/api/musiclibrary/tracks/{id}/stream", (string id) => Change(lib.Tracks, id, track =>
            Media(lib.DataFile("music", track.FileName!), MediaType(track.FileName!))));

        #endregion

        #region Notes and the API bridge (searches over the server's own ComicVine and Genius catalogues)

        app.MapGet("/api/notes", () => { lock (lib) return Json(lib.Notes.OrderByDescending(o => o.UpdatedAt).ToList()); });

        // Every word of the name must be in the volume's name.
        app.MapGet("/api/apibridge/comicvine/volumes", (string name, HttpContext context) =>
        {
            var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return Results.BadRequest("The name is missing.");
            lock (lib)
            {
                return Json(lib.ComicVine.Where(o => words.All(w => o.Name.Contains(w, StringComparison.OrdinalIgnoreCase))).OrderBy(o => o.Name)
                    .Select(o => new ComicVineVolumeSearchResult { Key = o.Id, Name = o.Name, MoreData = $"{o.StartYear}, {o.Publisher}, {o.IssueCount} issues", ImageUrl = Library.ImageUrl("comicvine.png", Auth(context)) })
                    .ToList());
            }
        });

        // Songs whose title or artist matches, those matching both first.
        app.MapGet("/api/apibridge/genius/tracks", (string? title, string? artist, HttpContext context) =>
        {
            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(artist)) return Results.BadRequest("Title or artist is needed.");
            static bool Has(string value, string? part) => !string.IsNullOrWhiteSpace(part) && value.Contains(part.Trim(), StringComparison.OrdinalIgnoreCase);
            lock (lib)
            {
                return Json(lib.Genius.Select(o => (Song: o, Score: (Has(o.Title, title) ? 2 : 0) + (Has(o.Artist, artist) ? 1 : 0)))
                    .Where(o => o.Score > 0).OrderByDescending(o => o.Score).ThenBy(o => o.Song.Title)
                    .Select(o => new GeniusTrackSearchResult { Id = o.Song.Id, Full_title = $"{o.Song.Title} by {o.Song.Artist}", Url = o.Song.Url, Song_art_image_url = Library.ImageUrl("genius.png", Auth(context)) })
                    .ToList());
            }
        });

        #endregion

        #region Embedded apps and updates (no key: a web view and the updater send none)

        app.MapGet("/apps/{name}", (string name) =>
        {
            lock (lib)
            {
                return lib.Configuration.Integrations?.EmbeddedApps?.GetValueOrDefault("/apps/" + name) is string title
                    ? Results.Content($"<!DOCTYPE html><html><head><title>{WebUtility.HtmlEncode(title)}</title></head><body><h1>{WebUtility.HtmlEncode(title)}</h1></body></html>", "text/html")
                    : Results.NotFound();
            }
        });

        app.MapGet("/updates/manifest.json", (HttpRequest request) =>
            Results.Json(new { version = lib.Update.Version, packageUri = $"{request.Scheme}://{request.Host}/updates/{lib.Update.PackageFileName}" }));

        app.MapGet("/updates/{file}", (string file) => Media(lib.DataFile("updates", file), "application/octet-stream"));

        #endregion
    }
}
