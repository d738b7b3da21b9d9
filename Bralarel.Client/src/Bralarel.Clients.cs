// The server's HTTP clients, with the methods the app calls; every call goes through the one send
// helper of ClientBase (key headers from CreateHttpRequestMessageAsync, System.Text.Json, a
// non-success answer throws ApiException).
#nullable enable

namespace Bralarel.Client;

using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

public partial class ClientBase
{
    /// <summary>
    /// Built once, on the first request of any client, and shared by every client instance, because
    /// the field is static in ClientBase; UpdateJsonSerializerSettings can change the options
    /// before they are first used for request bodies and response reads.
    /// </summary>
    private static readonly System.Lazy<System.Text.Json.JsonSerializerOptions> _settings = new(() =>
    {
        // Plain default options, not the web defaults, so property names are matched
        // case-sensitively unless UpdateJsonSerializerSettings changes that; the models'
        // JsonPropertyName attributes supply the camelCase names.
        var settings = new System.Text.Json.JsonSerializerOptions();
        UpdateJsonSerializerSettings(settings);
        return settings;
    });

    /// <summary>
    /// ClientBase never disposes this client: whoever creates it owns it, as GlobalStateService
    /// does with its using block.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Kept as given; a trailing slash is trimmed only when a request is built in SendAsync.
    /// </summary>
    private readonly string _baseUrl;

    /// <summary>
    /// A client holds nothing but these two values, so one can be built for a single call and
    /// thrown away, as GlobalStateService does.
    /// </summary>
    protected ClientBase(string baseUrl, HttpClient httpClient)
    {
        _baseUrl = baseUrl;
        _httpClient = httpClient;
    }

    /// <summary>Appends the parameters that have a value as a query string.</summary>
    protected static string Url(string path, params (string Name, object? Value)[] parameters)
    {
        // Parameters with a null value are dropped, bools are written as lowercase true or false,
        // and other values use the invariant culture so a double stays "1.5"; values are escaped
        // but names are not. For example, ("skip", 2), ("text", "a b"), ("read", true), ("id",
        // null) gives "skip=2&text=a%20b&read=true".
        var query = string.Join("&", parameters.Where(o => o.Value != null).Select(o =>
            o.Name + "=" + System.Uri.EscapeDataString(o.Value is bool b ? (b ? "true" : "false") : System.Convert.ToString(o.Value, System.Globalization.CultureInfo.InvariantCulture)!)));
        // When every value is null the path comes back without a trailing "?".
        return query.Length == 0 ? path : path + "?" + query;
    }

    /// <summary>
    /// Escapes a whole id for one path segment, so "a/b" becomes "a%2Fb" and cannot add a segment
    /// to the route.
    /// </summary>
    protected static string Id(string id) => System.Uri.EscapeDataString(id);

    /// <summary>
    /// Sends one request to the base URL + path. T is read from the JSON body; a FileResponse keeps the
    /// answer open as a stream; object reads nothing (calls that answer no content).
    /// </summary>
    protected async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null, CancellationToken cancellationToken = default)
    {
        // The hook's request is used as it comes, and the method and URI are then set on it, which
        // replaces any it set itself.
        var request = await CreateHttpRequestMessageAsync(cancellationToken).ConfigureAwait(false);
        request.Method = method;
        request.RequestUri = new System.Uri(_baseUrl.TrimEnd('/') + "/" + path, System.UriKind.RelativeOrAbsolute);
        if (body != null)
        {
            // The body is serialized with its runtime type, so the fields of a derived model are
            // written too, using the shared options.
            request.Content = JsonContent.Create(body, body.GetType(), options: _settings.Value);
        }

        // ResponseHeadersRead returns as soon as the headers arrive, without buffering the body.
        // That is what lets a FileResponse stream a download, and it is why each branch below must
        // dispose the response or hand it on.
        var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        var status = (int)response.StatusCode;
        // The error text is read before the response is disposed. A 401, for example, becomes an
        // ApiException with StatusCode 401 and the server's text, which LoadAsync in
        // GlobalStateService catches in order to clear the profile.
        if (!response.IsSuccessStatusCode)
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            response.Dispose();
            throw new ApiException($"The HTTP status code of the response was not expected ({status}).", status, text);
        }

        // The response is not disposed on this branch, because the FileResponse takes both the
        // stream and the response, and disposing it closes both. The using below would close the
        // stream under the caller.
        if (typeof(T) == typeof(FileResponse))
        {
            return (T)(object)new FileResponse(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false), response);
        }

        // Covers both of the remaining branches, so the response is released even when JSON
        // reading throws.
        using (response)
        {
            // Calls that answer no content use T = object. The body is never read, and the
            // Task<object> is returned as a plain Task, so the null result is never seen.
            if (typeof(T) == typeof(object))
            {
                return default!;
            }

            // A JSON null body becomes an ApiException that carries the success status and no
            // response text. A body that is not valid JSON for T throws the serializer's own
            // exception instead.
            return await response.Content.ReadFromJsonAsync<T>(_settings.Value, cancellationToken).ConfigureAwait(false)
                ?? throw new ApiException("Response was null which was not expected.", status, null);
        }
    }
}

public partial class LoginClient : ClientBase
{
    /// <summary>
    /// The session key comes back as a JSON string read by SendAsync&lt;string&gt;; a rejected
    /// login surfaces as ApiException with the server's status.
    /// </summary>
    public LoginClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient) { }

    /// <summary>Logs in with a local account; answers the session key.</summary>
    public Task<string> LocalLoginAsync(string username, string password, bool rememberMe, CancellationToken cancellationToken = default)
        => SendAsync<string>(HttpMethod.Post, "api/login/local", new LoginRequest { Username = username, Password = password, RememberMe = rememberMe }, cancellationToken);
}

public partial class CurrentProfileClient : ClientBase
{
    /// <summary>
    /// GlobalStateService sets ApiKey on this client before calling SingleAsync, so the profile
    /// read is the one behind that key.
    /// </summary>
    public CurrentProfileClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient) { }

    public Task<Profile> SingleAsync(CancellationToken cancellationToken = default)
        => SendAsync<Profile>(HttpMethod.Get, "api/currentprofile", null, cancellationToken);

    /// <summary>
    /// The ApiKey model goes out as a JSON body of the form {"key":…,"displayName":…}; the answer's
    /// body is never read.
    /// </summary>
    public Task AddApiKeyAsync(ApiKey apiKey, CancellationToken cancellationToken = default)
        => SendAsync<object>(HttpMethod.Post, "api/currentprofile/apikeys", apiKey, cancellationToken);
}

public partial class ConfigurationClient : ClientBase
{
    public ConfigurationClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient) { }

    /// <summary>
    /// GlobalStateService calls this right after the profile, on the same HttpClient, and keeps
    /// both results only when the key has not changed in the meantime.
    /// </summary>
    public Task<Configuration> SingleAsync(CancellationToken cancellationToken = default)
        => SendAsync<Configuration>(HttpMethod.Get, "api/configuration", null, cancellationToken);
}

/// <summary>The calls every library with content items answers under api/{library}.</summary>
public abstract partial class LibraryClientBase<TPageable> : ClientBase
{
    /// <summary>
    /// The route segment placed into every shared call's path, for example "booklibrary" in
    /// api/booklibrary/contentitems.
    /// </summary>
    protected readonly string Library;

    protected LibraryClientBase(string library, string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient) => Library = library;

    /// <summary>One page of content items; skip is a page index. Each view in views (comma separated) must pass.</summary>
    public Task<TPageable> ContentItemsListAsync(int? skip = null, int? take = null, string? orderBy = null, string? text = null, string? views = null, string? initial = null, int? year = null, long? minRating = null, long? maxRating = null, string? genres = null, string? tags = null, string? excludeTags = null, string? ids = null, string? id = null, string? seriesId = null, string? authors = null, string? language = null, string? excludeIds = null, CancellationToken cancellationToken = default)
        => SendAsync<TPageable>(HttpMethod.Get, Url($"api/{Library}/contentitems", ("skip", skip), ("take", take), ("orderBy", orderBy), ("text", text), ("views", views), ("initial", initial), ("year", year), ("minRating", minRating), ("maxRating", maxRating), ("genres", genres), ("tags", tags), ("excludeTags", excludeTags), ("ids", ids), ("id", id), ("seriesId", seriesId), ("authors", authors), ("language", language), ("excludeIds", excludeIds)), null, cancellationToken);

    /// <summary>
    /// The read flag travels in the query and there is no body, for example POST
    /// api/booklibrary/contentitems/abc/markas?read=false.
    /// </summary>
    public Task ContentItemMarkAsAsync(string id, bool read, CancellationToken cancellationToken = default)
        => SendAsync<object>(HttpMethod.Post, Url($"api/{Library}/contentitems/{Id(id)}/markas", ("read", read)), null, cancellationToken);

    /// <summary>
    /// A DELETE with neither query nor body; the id is escaped so that it stays one segment.
    /// </summary>
    public Task ContentItemRemoveAsync(string id, CancellationToken cancellationToken = default)
        => SendAsync<object>(HttpMethod.Delete, $"api/{Library}/contentitems/{Id(id)}", null, cancellationToken);
}

public partial class ComicLibraryClient : LibraryClientBase<IssuePageable>
{
    /// <summary>
    /// Fixes the shared calls to api/comiclibrary, and the comic-only calls below spell out the
    /// same segment themselves.
    /// </summary>
    public ComicLibraryClient(string baseUrl, HttpClient httpClient) : base("comiclibrary", baseUrl, httpClient) { }

    public Task<BaseItemLibraryStatistics> StatisticsAsync(CancellationToken cancellationToken = default)
        => SendAsync<BaseItemLibraryStatistics>(HttpMethod.Get, "api/comiclibrary/statistics", null, cancellationToken);

    /// <summary>One page of series; skip is a page index, readStatus the views each series must pass.</summary>
    public Task<SeriesPageable> ContainerItemsListAsync(int? skip = null, int? take = null, string? search = null, string? readStatus = null, string? id = null, CancellationToken cancellationToken = default)
        => SendAsync<SeriesPageable>(HttpMethod.Get, Url("api/comiclibrary/containeritems", ("skip", skip), ("take", take), ("search", search), ("readStatus", readStatus), ("id", id)), null, cancellationToken);

    public Task ContainerItemMarkAsAsync(string id, bool read, CancellationToken cancellationToken = default)
        => SendAsync<object>(HttpMethod.Post, Url($"api/comiclibrary/containeritems/{Id(id)}/markas", ("read", read)), null, cancellationToken);

    public Task ContainerItemRemoveAsync(string id, CancellationToken cancellationToken = default)
        => SendAsync<object>(HttpMethod.Delete, $"api/comiclibrary/containeritems/{Id(id)}", null, cancellationToken);

    /// <summary>
    /// The ComicVine id is sent as a query value, for example …/comicvineid?comicVineId=4050 on a
    /// PUT.
    /// </summary>
    public Task ContainerItemSetComicVineIdAsync(string id, int comicVineId, CancellationToken cancellationToken = default)
        => SendAsync<object>(HttpMethod.Put, Url($"api/comiclibrary/containeritems/{Id(id)}/comicvineid", ("comicVineId", comicVineId)), null, cancellationToken);

    public Task ContentItemReorgAsync(string id, CancellationToken cancellationToken = default)
        => SendAsync<object>(HttpMethod.Post, $"api/comiclibrary/contentitems/{Id(id)}/reorg", null, cancellationToken);

    public Task ContentItemClearCacheAsync(string id, CancellationToken cancellationToken = default)
        => SendAsync<object>(HttpMethod.Post, $"api/comiclibrary/contentitems/{Id(id)}/clearcache", null, cancellationToken);

    /// <summary>
    /// The page count is sent as a query value on a PUT, with no body.
    /// </summary>
    public Task ContentItemUpdateReadPagesAsync(string id, int readPages, CancellationToken cancellationToken = default)
        => SendAsync<object>(HttpMethod.Put, Url($"api/comiclibrary/contentitems/{Id(id)}/readpages", ("readPages", readPages)), null, cancellationToken);
}

public partial class BookLibraryClient : LibraryClientBase<BookPageable>
{
    public BookLibraryClient(string baseUrl, HttpClient httpClient) : base("booklibrary", baseUrl, httpClient) { }

    public Task<List<string>> AuthorsAsync(CancellationToken cancellationToken = default)
        => SendAsync<List<string>>(HttpMethod.Get, "api/booklibrary/authors", null, cancellationToken);

    /// <summary>The page's HTML; pageNumber counts from 1.</summary>
    public Task<BookPage> ContentItemPageAsync(string id, int pageNumber, CancellationToken cancellationToken = default)
        => SendAsync<BookPage>(HttpMethod.Get, $"api/booklibrary/contentitems/{Id(id)}/pages/{pageNumber}", null, cancellationToken);

    /// <summary>
    /// The page number goes into the path and the paragraph index into the query, for example
    /// …/pages/3/firstvisibleparagraph?paragraphIndex=12.
    /// </summary>
    public Task ContentItemUpdateFirstVisibleParagraphAsync(string id, int pageNumber, int paragraphIndex, CancellationToken cancellationToken = default)
        => SendAsync<object>(HttpMethod.Put, Url($"api/booklibrary/contentitems/{Id(id)}/pages/{pageNumber}/firstvisibleparagraph", ("paragraphIndex", paragraphIndex)), null, cancellationToken);

    /// <summary>
    /// The caller owns the returned FileResponse and must dispose it; until then the HTTP response
    /// and its stream stay open.
    /// </summary>
    public Task<FileResponse> ContentItemDownloadAsync(string id, CancellationToken cancellationToken = default)
        => SendAsync<FileResponse>(HttpMethod.Get, $"api/booklibrary/contentitems/{Id(id)}/download", null, cancellationToken);

    public Task<BookReadingPosition> ContentItemReadingPositionAsync(string id, CancellationToken cancellationToken = default)
        => SendAsync<BookReadingPosition>(HttpMethod.Get, $"api/booklibrary/contentitems/{Id(id)}/readingposition", null, cancellationToken);

    /// <summary>
    /// The position goes out as a JSON body, serialized with its runtime type.
    /// </summary>
    public Task ContentItemUpdateReadingPositionAsync(string id, BookReadingPosition position, CancellationToken cancellationToken = default)
        => SendAsync<object>(HttpMethod.Put, $"api/booklibrary/contentitems/{Id(id)}/readingposition", position, cancellationToken);
}

public partial class MovieLibraryClient : LibraryClientBase<MoviePageable>
{
    /// <summary>
    /// Adds no calls of its own: only the shared content item calls, under api/movielibrary.
    /// </summary>
    public MovieLibraryClient(string baseUrl, HttpClient httpClient) : base("movielibrary", baseUrl, httpClient) { }
}

public partial class MusicLibraryClient : ClientBase
{
    /// <summary>
    /// Not a LibraryClientBase, so it has none of the shared content item calls, only the tracks
    /// and albums routes below.
    /// </summary>
    public MusicLibraryClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient) { }

    /// <summary>A shuffled page (page counts from 1) of the tracks that pass the filter; ids picks tracks by id.</summary>
    public Task<List<Track>> TracksAsync(string? ids = null, string? views = null, string? includeArtistNames = null, string? includeAlbumNames = null, bool? onlyWithVideo = null, int? page = null, CancellationToken cancellationToken = default)
        => SendAsync<List<Track>>(HttpMethod.Get, Url("api/musiclibrary/tracks", ("ids", ids), ("views", views), ("includeArtistNames", includeArtistNames), ("includeAlbumNames", includeAlbumNames), ("onlyWithVideo", onlyWithVideo), ("page", page)), null, cancellationToken);

    /// <summary>
    /// The JSON object is read as a map from string keys to lists of strings.
    /// </summary>
    public Task<Dictionary<string, List<string>>> AlbumsByArtistsAsync(CancellationToken cancellationToken = default)
        => SendAsync<Dictionary<string, List<string>>>(HttpMethod.Get, "api/musiclibrary/albumsbyartists", null, cancellationToken);

    /// <summary>Adds rating (a vote, +1 or -1) to the track's rating.</summary>
    public Task RateTrackAsync(string id, int rating, CancellationToken cancellationToken = default)
        => SendAsync<object>(HttpMethod.Post, Url($"api/musiclibrary/tracks/{Id(id)}/rate", ("rating", rating)), null, cancellationToken);

    /// <summary>
    /// The Genius id is sent as a query value on a PUT.
    /// </summary>
    public Task SetGeniusLyricsIdAsync(string id, int geniusLyricsId, CancellationToken cancellationToken = default)
        => SendAsync<object>(HttpMethod.Put, Url($"api/musiclibrary/tracks/{Id(id)}/geniuslyricsid", ("geniusLyricsId", geniusLyricsId)), null, cancellationToken);
}

public partial class NotesClient : ClientBase
{
    public NotesClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient) { }

    /// <summary>
    /// The answer is read as BaseNote, so only the title and the base model fields are filled.
    /// </summary>
    public Task<List<BaseNote>> ListAsync(CancellationToken cancellationToken = default)
        => SendAsync<List<BaseNote>>(HttpMethod.Get, "api/notes", null, cancellationToken);
}

public partial class ApiBridgeClient : ClientBase
{
    public ApiBridgeClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient) { }

    /// <summary>
    /// The name is escaped into the query; if it were null, Url would drop the parameter entirely.
    /// </summary>
    public Task<List<ComicVineVolumeSearchResult>> SearchVolumesByNameAsync(string name, CancellationToken cancellationToken = default)
        => SendAsync<List<ComicVineVolumeSearchResult>>(HttpMethod.Get, Url("api/apibridge/comicvine/volumes", ("name", name)), null, cancellationToken);

    /// <summary>
    /// The title is sent before the artist; both are query values, each escaped.
    /// </summary>
    public Task<List<GeniusTrackSearchResult>> SearchTrackByArtistAndTitleAsync(string title, string artist, CancellationToken cancellationToken = default)
        => SendAsync<List<GeniusTrackSearchResult>>(HttpMethod.Get, Url("api/apibridge/genius/tracks", ("title", title), ("artist", artist)), null, cancellationToken);
}
