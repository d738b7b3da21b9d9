// The base models and the other types the clients and the app use, in the shape of the generated
// ones (System.Text.Json, camelCase names).
#nullable enable

namespace Bralarel.Client;

using System.Collections.Generic;
using System.Text.Json.Serialization;

public partial class BaseModel
{
    /// <summary>
    /// A string id; the clients escape it with Id() before putting it into a path.
    /// </summary>
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("updatedAt")] public System.DateTimeOffset? UpdatedAt { get; set; }
}

public partial class BaseItem : BaseModel
{
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("previewImageUrl")] public string? PreviewImageUrl { get; set; }
    [JsonPropertyName("year")] public int? Year { get; set; }
    /// <summary>
    /// Not nullable, so an answer without this field leaves the value at 0.
    /// </summary>
    [JsonPropertyName("progressPercent")] public double ProgressPercent { get; set; }
    [JsonPropertyName("progressFormatted")] public string? ProgressFormatted { get; set; }
}

public partial class ContentItem : BaseItem
{
    [JsonPropertyName("containerId")] public string? ContainerId { get; set; }
    [JsonPropertyName("fileName")] public string? FileName { get; set; }
    [JsonPropertyName("mainFileSize")] public long? MainFileSize { get; set; }
    /// <summary>
    /// Like Rating below, it reads as 0 when the field is absent.
    /// </summary>
    [JsonPropertyName("progress")] public long Progress { get; set; }
    [JsonPropertyName("rating")] public long Rating { get; set; }
}

public partial class ContentItemPageable : ContentItem
{
    /// <summary>
    /// Length is a 64-bit count that a pageable content item carries alongside Progress.
    /// </summary>
    [JsonPropertyName("length")] public long Length { get; set; }
}

public partial class Book : ContentItemPageable
{
    [JsonPropertyName("authors")] public List<string>? Authors { get; set; }
    [JsonPropertyName("toDevices")] public List<string>? ToDevices { get; set; }
}

public partial class BookPage
{
    [JsonPropertyName("pageNumber")] public int PageNumber { get; set; }
    [JsonPropertyName("content")] public string? Content { get; set; }
    /// <summary>
    /// Comes with the page, while ContentItemUpdateFirstVisibleParagraphAsync sends it back as a
    /// query value.
    /// </summary>
    [JsonPropertyName("firstVisibleParagraph")] public int FirstVisibleParagraph { get; set; }
}

public partial class BaseNote : BaseModel
{
    [JsonPropertyName("title")] public string? Title { get; set; }
}

public partial class BaseItemLibraryStatistics
{
    [JsonPropertyName("libraryName")] public string? LibraryName { get; set; }
    [JsonPropertyName("recent")] public List<BaseItem>? Recent { get; set; }
}

public partial class Pageable<T>
{
    /// <summary>
    /// Starts as an empty list, so an answer without "currentPage" still gives an empty list; an
    /// explicit JSON null would set the property to null.
    /// </summary>
    [JsonPropertyName("currentPage")] public List<T> CurrentPage { get; set; } = [];
    /// <summary>
    /// Counts the items across all pages, not only those in CurrentPage.
    /// </summary>
    [JsonPropertyName("totalItems")] public long TotalItems { get; set; }
    /// <summary>
    /// Starts empty, like CurrentPage, when the answer has no "initials".
    /// </summary>
    [JsonPropertyName("initials")] public List<string> Initials { get; set; } = [];
}

public partial class SeriesPageable : Pageable<Series> { }
public partial class IssuePageable : Pageable<Issue> { }
public partial class BookPageable : Pageable<Book> { }
public partial class MoviePageable : Pageable<Movie> { }

public partial class ApiKey
{
    /// <summary>
    /// Sent as the JSON body of AddApiKeyAsync; nothing in ClientBase reads it back from an answer.
    /// </summary>
    [JsonPropertyName("key")] public string? Key { get; set; }
    [JsonPropertyName("displayName")] public string? DisplayName { get; set; }
}

// Types the generated models name; nothing here reads their fields.
public partial class Session { }
public partial class PlayList { }
public partial class LinkedIdentity { }
public partial class RsaKey { }
public partial class Subtitle { }
public partial class ContentItemProfileRelation { }
public partial class StreamingConfig { }
public partial class OAuthClientConfig { }
public partial class ComicVineConfig { }
public partial class TmdbConfig { }
public partial class PushbulletConfig { }
public partial class WebShareConfig { }
public partial class GeniusLyricsConfig { }
public partial class OpenLibraryConfig { }

/// <summary>
/// The values are set explicitly and leave 2 to 4 unnamed. With default System.Text.Json options an
/// enum is read as its number, so an unnamed number still parses.
/// </summary>
public enum ContainerTypes
{
    Unknown = 0,
    Mp4 = 1,
    Wav = 5,
}

/// <summary>A ComicVine volume found through the server's API bridge.</summary>
public partial class ComicVineVolumeSearchResult
{
    /// <summary>
    /// An int key, unlike the string ids of the server's own models.
    /// </summary>
    [JsonPropertyName("key")] public int Key { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("moreData")] public string? MoreData { get; set; }
    [JsonPropertyName("imageUrl")] public string? ImageUrl { get; set; }
}

/// <summary>A Genius song found through the server's API bridge (Genius' own field names).</summary>
public partial class GeniusTrackSearchResult
{
    /// <summary>
    /// The property names keep the snake_case of the JSON fields they map to.
    /// </summary>
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("full_title")] public string? Full_title { get; set; }
    [JsonPropertyName("song_art_image_url")] public string? Song_art_image_url { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
}

public partial class LoginRequest
{
    /// <summary>
    /// This model is the JSON body of LocalLoginAsync.
    /// </summary>
    [JsonPropertyName("username")] public string? Username { get; set; }
    [JsonPropertyName("password")] public string? Password { get; set; }
    /// <summary>
    /// Always written, as false when unset, because it is not nullable.
    /// </summary>
    [JsonPropertyName("rememberMe")] public bool RememberMe { get; set; }
}

public partial class FileResponse : System.IDisposable
{
    /// <summary>
    /// Kept only so it can be disposed; its content is reached through Stream.
    /// </summary>
    private readonly System.IDisposable _response;

    public System.IO.Stream Stream { get; }

    /// <summary>
    /// Takes ownership of both: neither may be disposed elsewhere while Stream is still being read.
    /// </summary>
    public FileResponse(System.IO.Stream stream, System.IDisposable response)
    {
        Stream = stream;
        _response = response;
    }

    public void Dispose()
    {
        // The stream is closed before the response that produced it.
        Stream.Dispose();
        _response.Dispose();
    }
}

public partial class ApiException : System.Exception
{
    public int StatusCode { get; }

    /// <summary>
    /// The message carries the status and the response text, for example a 404 with body "nf" gives
    /// "…(404).\n\nStatus: 404\nResponse: \nnf". A null response leaves nothing after the last line
    /// break.
    /// </summary>
    public ApiException(string message, int statusCode, string? response)
        : base($"{message}\n\nStatus: {statusCode}\nResponse: \n{response}")
    {
        StatusCode = statusCode;
    }
}
