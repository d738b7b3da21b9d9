namespace Bralarel.App.Services;

/// <summary>
/// One entry of the music player's list: the track id it is addressed by, the stream URL, and what
/// the system media controls show.
/// </summary>
internal record MusicPlayerItem(string Id, string Url, string? Title, string? Artist, string? Album);
