using Microsoft.Maui.ApplicationModel;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace Bralarel.App.Services;

/// <summary>
/// Windows music player backed by a Windows.Media.Playback.MediaPlayer and a MediaPlaybackList:
/// the MediaPlayer provides native playback state and position updates, and the playback list
/// handles track advancement.
///
/// List mutations are defined so the playing track and its position are preserved:
/// - Replace swaps a non-current track in place; for the current track the new item is inserted
///   after it and the old one is removed once playback leaves it.
/// - Remove on the current track is deferred likewise while playing.
/// - SetPlaylist keeps the current track in place and merges the new list around it.
/// </summary>
internal class MusicPlayer : IMusicPlayer
{
    private const string TrackIdProperty = "TrackId";

    private readonly MediaPlayer _player = new() { AutoPlay = false };
    private readonly MediaPlaybackList _list = new() { AutoRepeatEnabled = true };

    private readonly HashSet<string> _pendingRemovals = [];

    private bool _isStarted;
    private bool _isPlaying;
    private int _consecutiveErrors;

    public MusicPlayer()
    {
        _player.Source = _list;
        _player.CommandManager.IsEnabled = true;

        // Playback list and session events arrive off the main thread, so they are marshalled onto
        // it.
        _list.CurrentItemChanged += (_, args) =>
            MainThread.BeginInvokeOnMainThread(() => OnCurrentItemChanged(args.NewItem));

        _list.ItemFailed += (_, _) => MainThread.BeginInvokeOnMainThread(OnItemFailed);

        _player.PlaybackSession.PlaybackStateChanged += (session, _) =>
        {
            var state = session.PlaybackState;
            if (state == MediaPlaybackState.Playing)
            {
                MainThread.BeginInvokeOnMainThread(() => SetIsPlaying(true));
            }
            else if (state == MediaPlaybackState.Paused)
            {
                MainThread.BeginInvokeOnMainThread(() => SetIsPlaying(false));
            }
        };
    }

    public event EventHandler<string?>? CurrentTrackChanged;
    public event EventHandler<bool>? IsPlayingChanged;
    public event EventHandler? LastTrackReached;

    public TimeSpan Position => _player.PlaybackSession.Position;

    public TimeSpan Duration => _player.PlaybackSession.NaturalDuration;

    public double Volume
    {
        get => _player.Volume;
        set => _player.Volume = value;
    }

    public void SetPlaylist(IEnumerable<MusicPlayerItem> items)
    {
        Run(() =>
        {
            var incoming = items.Select(ToPlaybackItem).ToList();
            // A merge starts from a fresh list, so removals deferred against the old list no
            // longer apply.
            _pendingRemovals.Clear();

            var current = _list.CurrentItem;
            // Before playback has started, or with no current item, nothing is preserved: the list
            // is rebuilt from the incoming items in order.
            if (!_isStarted || current == null)
            {
                _list.Items.Clear();
                incoming.ForEach(_list.Items.Add);
                return;
            }

            var currentId = IdOf(current);

            // Drop everything but the current track (searching from the end keeps indices
            // valid while removing) so that playback is not interrupted.
            for (var i = _list.Items.Count - 1; i >= 0; i--)
            {
                if (_list.Items[i] != current)
                {
                    _list.Items.RemoveAt(i);
                }
            }

            // Tracks are matched by id, not by reference, because every incoming item is a new
            // MediaPlaybackItem. If the current id is found at index 2, incoming items 0 and 1 go
            // in front of the kept item and items 3 onward go after it, so the current track keeps
            // its place in the new order.
            var index = incoming.FindIndex(o => IdOf(o) == currentId);
            if (index > -1)
            {
                for (var i = 0; i < index; i++)
                {
                    _list.Items.Insert(i, incoming[i]);
                }

                incoming.Slice(index + 1, incoming.Count - (index + 1)).ForEach(_list.Items.Add);
            }
            else
            {
                // The current track is absent from the new playlist, so it stays at the head with
                // the whole new list after it until playback moves on, and is then removed.
                incoming.ForEach(_list.Items.Add);
                _pendingRemovals.Add(currentId!);
            }

            CheckLastTrack(current);
        });
    }

    public void Append(IEnumerable<MusicPlayerItem> items)
    {
        Run(() =>
        {
            foreach (var item in items)
            {
                _list.Items.Add(ToPlaybackItem(item));
            }
        });
    }

    public void Replace(string id, MusicPlayerItem item)
    {
        Run(() =>
        {
            var index = IndexOf(id);
            if (index < 0)
            {
                return;
            }

            if (_isStarted && _list.Items[index] == _list.CurrentItem)
            {
                // Removing or overwriting the playing item would interrupt playback, so the new
                // version goes right after it and the old one is dropped in OnCurrentItemChanged
                // once playback leaves it.
                _list.Items.Insert(index + 1, ToPlaybackItem(item));
                _pendingRemovals.Add(id);
            }
            else
            {
                // item is not playing, so swapping it in place does not affect playback.
                _list.Items[index] = ToPlaybackItem(item);
            }
        });
    }

    public void Remove(string id)
    {
        Run(() =>
        {
            var index = IndexOf(id);
            if (index < 0)
            {
                return;
            }

            if (_isStarted && _list.Items[index] == _list.CurrentItem)
            {
                _pendingRemovals.Add(id);
            }
            else
            {
                _list.Items.RemoveAt(index);
                CheckLastTrack(_list.CurrentItem);
            }
        });
    }

    public void PlayItem(string id)
    {
        Run(() =>
        {
            var index = IndexOf(id);
            if (index < 0)
            {
                return;
            }

            if (_list.CurrentItem != _list.Items[index])
            {
                _list.MoveTo((uint)index);
            }
            else
            {
                // Playing the item that is already current restarts it from the beginning.
                _player.PlaybackSession.Position = TimeSpan.Zero;
            }

            Start();
        });
    }

    public void Play() => Run(Start);

    public void Pause() => Run(() =>
    {
        _player.Pause();
        SetIsPlaying(false);
    });

    public void Stop() => Run(() =>
    {
        _player.Pause();
        _player.PlaybackSession.Position = TimeSpan.Zero;
        SetIsPlaying(false);
        // Clearing _isStarted makes later list changes rebuild the list freely and stops track and
        // last-track events until the next Start.
        _isStarted = false;
        CurrentTrackChanged?.Invoke(this, null);
    });
    
    private void Start()
    {
        if (_list.Items.Count == 0)
        {
            return;
        }

        _player.Play();
        SetIsPlaying(true);

        // The first Start reports the current track; later track changes come from
        // CurrentItemChanged.
        if (!_isStarted)
        {
            _isStarted = true;
            // CurrentItem can still be null before the list has picked an item, so the first item
            // is assumed.
            var current = _list.CurrentItem ?? _list.Items[0];
            CurrentTrackChanged?.Invoke(this, IdOf(current));
            CheckLastTrack(current);
        }
    }

    private void CheckLastTrack(MediaPlaybackItem? current)
    {
        if (!_isStarted || current == null || _list.Items.Count == 0)
        {
            return;
        }

        // LastTrackReached fires only while started, when the given item is last in the list;
        // because the list repeats, playback would otherwise wrap to the start.
        if (_list.Items[^1] == current)
        {
            LastTrackReached?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnCurrentItemChanged(MediaPlaybackItem? newItem)
    {
        // Deferred removals run only here, after playback has moved on; the new current item is
        // skipped even if its id is pending, so it is never removed while it plays. Searching from
        // the start finds the old version of a replaced track before its replacement after it.
        if (_pendingRemovals.Count > 0)
        {
            for (var i = 0; i < _list.Items.Count; i++)
            {
                // Each pending id is cleared on its first match, so only one item per id is
                // removed.
                if (_list.Items[i] != newItem && _pendingRemovals.Remove(IdOf(_list.Items[i])!))
                {
                    _list.Items.RemoveAt(i--);
                }
            }
        }

        if (_isStarted && newItem != null)
        {
            CurrentTrackChanged?.Invoke(this, IdOf(newItem));
            CheckLastTrack(newItem);
        }
    }

    private void OnItemFailed()
    {
        // Bail out instead of looping if every item in the list fails.
        if (++_consecutiveErrors >= _list.Items.Count)
        {
            _consecutiveErrors = 0;
            return;
        }

        _list.MoveNext();
    }

    private void SetIsPlaying(bool isPlaying)
    {
        // A confirmed Playing state from the session is what shows a track actually loaded, so
        // only then is the failure streak reset.
        if (isPlaying && _player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing)
        {
            _consecutiveErrors = 0;
        }

        // IsPlayingChanged fires only on a real change, because Start and Pause set the flag
        // directly and the session events set it again soon after.
        if (_isPlaying == isPlaying)
        {
            return;
        }

        _isPlaying = isPlaying;
        IsPlayingChanged?.Invoke(this, isPlaying);
    }

    private int IndexOf(string id)
    {
        for (var i = 0; i < _list.Items.Count; i++)
        {
            if (IdOf(_list.Items[i]) == id)
            {
                return i;
            }
        }

        return -1;
    }

    private static string? IdOf(MediaPlaybackItem? item) =>
        item?.Source.CustomProperties.TryGetValue(TrackIdProperty, out var value) == true
            ? value as string
            : null;

    private static MediaPlaybackItem ToPlaybackItem(MusicPlayerItem item)
    {
        var source = MediaSource.CreateFromUri(new Uri(item.Url));
        source.CustomProperties[TrackIdProperty] = item.Id;

        var playbackItem = new MediaPlaybackItem(source);
        var display = playbackItem.GetDisplayProperties();
        display.Type = Windows.Media.MediaPlaybackType.Music;
        display.MusicProperties.Title = item.Title ?? string.Empty;
        display.MusicProperties.Artist = item.Artist ?? string.Empty;
        display.MusicProperties.AlbumTitle = item.Album ?? string.Empty;
        playbackItem.ApplyDisplayProperties(display);
        return playbackItem;
    }

    /// <summary>
    /// All list and state changes run on the main thread, the same thread that handles the playback
    /// event callbacks, so they never interleave.
    /// </summary>
    private static void Run(Action action)
    {
        if (MainThread.IsMainThread)
        {
            action();
        }
        else
        {
            MainThread.BeginInvokeOnMainThread(action);
        }
    }
}
