/*
 * Playlist-based player contract: callers load or edit MusicPlayerItem entries addressed by string
 * id, control playback, and observe track, play-state and end-of-list changes through events.
 */
namespace Bralarel.App.Services;

internal interface IMusicPlayer
{
    event EventHandler<string> CurrentTrackChanged;
    event EventHandler<bool> IsPlayingChanged;
    event EventHandler LastTrackReached;

    TimeSpan Position { get; }
    TimeSpan Duration { get; }
    double Volume { get; set; }

    void SetPlaylist(IEnumerable<MusicPlayerItem> items);
    void Append(IEnumerable<MusicPlayerItem> items);
    void Replace(string id, MusicPlayerItem item);
    void Remove(string id);
    void PlayItem(string id);
    void Play();
    void Pause();
    void Stop();
}
