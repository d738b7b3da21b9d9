// Models the given files and the app name but that were not shipped: written here in the shape of
// the generated ones (System.Text.Json, camelCase names).
#nullable enable

namespace Bralarel.Client;

using System.Collections.Generic;
using System.Text.Json.Serialization;

public partial class BaseModel
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("createdAt")] public System.DateTimeOffset? CreatedAt { get; set; }
    [JsonPropertyName("updatedAt")] public System.DateTimeOffset? UpdatedAt { get; set; }
}

public partial class BaseItem : BaseModel
{
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("previewImageUrl")] public string? PreviewImageUrl { get; set; }
    [JsonPropertyName("year")] public int? Year { get; set; }
    [JsonPropertyName("progressPercent")] public double ProgressPercent { get; set; }
    [JsonPropertyName("progressFormatted")] public string? ProgressFormatted { get; set; }
}

public partial class ContentItem : BaseItem
{
    [JsonPropertyName("containerId")] public string? ContainerId { get; set; }
    [JsonPropertyName("fileName")] public string? FileName { get; set; }
    [JsonPropertyName("mainFileSize")] public long? MainFileSize { get; set; }
    [JsonPropertyName("progress")] public long Progress { get; set; }
    [JsonPropertyName("rating")] public long Rating { get; set; }
}

public partial class ContentItemPageable : ContentItem
{
    [JsonPropertyName("length")] public long Length { get; set; }
}

public partial class Book : ContentItemPageable
{
    [JsonPropertyName("authors")] public List<string>? Authors { get; set; }
    [JsonPropertyName("language")] public string? Language { get; set; }
    [JsonPropertyName("downloadUrl")] public string? DownloadUrl { get; set; }
    [JsonPropertyName("toDevices")] public List<string>? ToDevices { get; set; }
}

public partial class BookPage
{
    [JsonPropertyName("pageNumber")] public int PageNumber { get; set; }
    [JsonPropertyName("content")] public string? Content { get; set; }
    [JsonPropertyName("firstVisibleParagraph")] public int FirstVisibleParagraph { get; set; }
}

public partial class BaseNote : BaseModel
{
    [JsonPropertyName("title")] public string? Title { get; set; }
}

public partial class BaseItemLibraryStatistics
{
    [JsonPropertyName("libraryName")] public string? LibraryName { get; set; }
    [JsonPropertyName("containerItemsCount")] public long ContainerItemsCount { get; set; }
    [JsonPropertyName("contentItemsCount")] public long ContentItemsCount { get; set; }
    [JsonPropertyName("recent")] public List<BaseItem>? Recent { get; set; }
}

public partial class Pageable<T>
{
    [JsonPropertyName("currentPage")] public List<T> CurrentPage { get; set; } = [];
    [JsonPropertyName("totalItems")] public long TotalItems { get; set; }
    [JsonPropertyName("initials")] public List<string> Initials { get; set; } = [];
}

public partial class SeriesPageable : Pageable<Series> { }
public partial class IssuePageable : Pageable<Issue> { }
public partial class BookPageable : Pageable<Book> { }
public partial class MoviePageable : Pageable<Movie> { }

public partial class ApiKey
{
    [JsonPropertyName("key")] public string? Key { get; set; }
    [JsonPropertyName("displayName")] public string? DisplayName { get; set; }
    [JsonPropertyName("createdAt")] public System.DateTimeOffset? CreatedAt { get; set; }
}

public partial class Session
{
    [JsonPropertyName("key")] public string? Key { get; set; }
    [JsonPropertyName("expiresAt")] public System.DateTimeOffset? ExpiresAt { get; set; }
}

public partial class PlayList : BaseModel
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("trackIds")] public List<string>? TrackIds { get; set; }
}

public partial class LinkedIdentity
{
    [JsonPropertyName("provider")] public string? Provider { get; set; }
    [JsonPropertyName("subject")] public string? Subject { get; set; }
}

public partial class RsaKey
{
    [JsonPropertyName("displayName")] public string? DisplayName { get; set; }
    [JsonPropertyName("publicKey")] public string? PublicKey { get; set; }
}

public partial class Subtitle
{
    [JsonPropertyName("language")] public string? Language { get; set; }
    [JsonPropertyName("fileName")] public string? FileName { get; set; }
}

public partial class ContentItemProfileRelation
{
    [JsonPropertyName("profileId")] public string? ProfileId { get; set; }
    [JsonPropertyName("progress")] public long Progress { get; set; }
}

public partial class StreamingConfig
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("maxBitRate")] public int MaxBitRate { get; set; }
}

public partial class OAuthClientConfig
{
    [JsonPropertyName("clientId")] public string? ClientId { get; set; }
}

public partial class ComicVineConfig
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
}

public partial class TmdbConfig
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
}

public partial class PushbulletConfig
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
}

public partial class WebShareConfig
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
}

public partial class GeniusLyricsConfig
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
}

public partial class OpenLibraryConfig
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
}

public enum ContainerTypes
{
    Unknown = 0,
    Mp4 = 1,
    Mkv = 2,
    WebM = 3,
    Mp3 = 4,
    Wav = 5,
}

/// <summary>A ComicVine volume found through the server's API bridge.</summary>
public partial class ComicVineVolumeSearchResult
{
    [JsonPropertyName("key")] public int Key { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("moreData")] public string? MoreData { get; set; }
    [JsonPropertyName("imageUrl")] public string? ImageUrl { get; set; }
}

/// <summary>A Genius song found through the server's API bridge (Genius' own field names).</summary>
public partial class GeniusTrackSearchResult
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("full_title")] public string? Full_title { get; set; }
    [JsonPropertyName("song_art_image_url")] public string? Song_art_image_url { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
}

public partial class LoginRequest
{
    [JsonPropertyName("username")] public string? Username { get; set; }
    [JsonPropertyName("password")] public string? Password { get; set; }
    [JsonPropertyName("rememberMe")] public bool RememberMe { get; set; }
}

public partial class FileResponse : System.IDisposable
{
    private readonly System.IDisposable? _client;
    private readonly System.IDisposable? _response;

    public int StatusCode { get; }
    public IReadOnlyDictionary<string, IEnumerable<string>> Headers { get; }
    public System.IO.Stream Stream { get; }

    public FileResponse(int statusCode, IReadOnlyDictionary<string, IEnumerable<string>> headers, System.IO.Stream stream, System.IDisposable? client, System.IDisposable? response)
    {
        StatusCode = statusCode;
        Headers = headers;
        Stream = stream;
        _client = client;
        _response = response;
    }

    public void Dispose()
    {
        Stream.Dispose();
        _response?.Dispose();
        _client?.Dispose();
    }
}

public partial class ApiException : System.Exception
{
    public int StatusCode { get; }
    public string? Response { get; }

    public ApiException(string message, int statusCode, string? response, System.Exception? innerException = null)
        : base($"{message}\n\nStatus: {statusCode}\nResponse: \n{response}", innerException)
    {
        StatusCode = statusCode;
        Response = response;
    }
}
