// Stands in for the WinRT media types that Bralarel.App's Services/MusicPlayer uses
// (Windows.Media.Playback.MediaPlayer, MediaPlaybackSession, MediaPlaybackList, MediaPlaybackItem,
// Windows.Media.Core.MediaSource, Windows.Media.MediaPlaybackType), for net10.0 where there is no
// device. Only the members MusicPlayer calls. The list keeps its items and current item and moves on
// like the real one; the player "plays" by opening the item's URI (a failed request raises
// ItemFailed), advancing the position with the clock and moving to the next item at the end of the
// item's duration (read from a WAV header or an MP4 movie header; unknown otherwise). Events come off the calling thread,
// as the real ones do.
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using Windows.Media.Core;

namespace Windows.Media
{
    /// <summary>
    /// The real enumeration also has Video and Image; this stub has only Unknown and Music.
    /// </summary>
    public enum MediaPlaybackType { Unknown, Music }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Media.Core
{
    public sealed class MediaSource
    {
        private MediaSource(Uri uri) => Uri = uri;

        public Uri Uri { get; }

        public IDictionary<string, object> CustomProperties { get; } = new Dictionary<string, object>();

        public static MediaSource CreateFromUri(Uri uri) => new(uri);
    }
}

namespace Windows.Media.Playback
{
    using Windows.Foundation;

    /// <summary>
    /// The real enumeration also has Buffering between Opening and Playing; this stub never reports
    /// it.
    /// </summary>
    public enum MediaPlaybackState { None, Opening, Playing, Paused }

    public sealed class MusicDisplayProperties
    {
        public string Title { get; set; } = string.Empty;
        public string Artist { get; set; } = string.Empty;
        public string AlbumTitle { get; set; } = string.Empty;
    }

    public sealed class MediaItemDisplayProperties
    {
        public MediaPlaybackType Type { get; set; }
        public MusicDisplayProperties MusicProperties { get; } = new();
    }

    public sealed class MediaPlaybackItem(MediaSource source)
    {
        private MediaItemDisplayProperties _display = new();

        public MediaSource Source { get; } = source;

        public MediaItemDisplayProperties GetDisplayProperties() => _display;

        public void ApplyDisplayProperties(MediaItemDisplayProperties value) => _display = value;
    }

    /// <summary>
    /// The real arguments also carry OldItem and Reason; here only NewItem is given.
    /// </summary>
    public sealed class CurrentMediaPlaybackItemChangedEventArgs(MediaPlaybackItem? newItem)
    {
        public MediaPlaybackItem? NewItem { get; } = newItem;
    }

    /// <summary>
    /// Empty here, while the real arguments carry the failed Item and an Error, so handlers in this
    /// stub can't tell which item failed or why.
    /// </summary>
    public sealed class MediaPlaybackItemFailedEventArgs;

    public interface IMediaPlaybackSource;

    public sealed class MediaPlaybackList : IMediaPlaybackSource
    {
        public MediaPlaybackList() => Items = new ItemCollection(this);

        public bool AutoRepeatEnabled { get; set; }

        public Collection<MediaPlaybackItem> Items { get; }

        public MediaPlaybackItem? CurrentItem { get; private set; }

        public event TypedEventHandler<MediaPlaybackList, CurrentMediaPlaybackItemChangedEventArgs>? CurrentItemChanged;

        public event TypedEventHandler<MediaPlaybackList, MediaPlaybackItemFailedEventArgs>? ItemFailed;

        public MediaPlaybackItem? MoveTo(uint index)
        {
            SetCurrent(Items[(int)index]);
            return CurrentItem;
        }

        public MediaPlaybackItem? MoveNext()
        {
            if (Items.Count == 0) return null;
            var next = Items.IndexOf(CurrentItem!) + 1;
            if (next >= Items.Count)
            {
                if (!AutoRepeatEnabled) return null;
                next = 0;
            }
            SetCurrent(Items[next]);
            return CurrentItem;
        }

        internal void RaiseItemFailed() => ItemFailed?.Invoke(this, new MediaPlaybackItemFailedEventArgs());

        private void SetCurrent(MediaPlaybackItem? item)
        {
            if (item == CurrentItem) return;
            CurrentItem = item;
            ThreadPool.QueueUserWorkItem(_ => CurrentItemChanged?.Invoke(this, new CurrentMediaPlaybackItemChangedEventArgs(item)));
        }

        /// <summary>The current item follows the list: the first item added becomes current, a
        /// removed current item gives way to the one after it.</summary>
        private sealed class ItemCollection(MediaPlaybackList owner) : Collection<MediaPlaybackItem>
        {
            protected override void InsertItem(int index, MediaPlaybackItem item)
            {
                base.InsertItem(index, item);
                if (owner.CurrentItem == null) owner.SetCurrent(item);
            }

            protected override void SetItem(int index, MediaPlaybackItem item)
            {
                var wasCurrent = this[index] == owner.CurrentItem;
                base.SetItem(index, item);
                if (wasCurrent) owner.SetCurrent(item);
            }

            protected override void RemoveItem(int index)
            {
                var wasCurrent = this[index] == owner.CurrentItem;
                base.RemoveItem(index);
                if (wasCurrent) owner.SetCurrent(Count == 0 ? null : this[index < Count ? index : 0]);
            }

            protected override void ClearItems()
            {
                base.ClearItems();
                owner.SetCurrent(null);
            }
        }
    }

    public sealed class MediaPlaybackCommandManager
    {
        /// <summary>
        /// Stored only; on the real player it decides whether the system's transport controls
        /// follow this player.
        /// </summary>
        public bool IsEnabled { get; set; }
    }

    public sealed class MediaPlaybackSession
    {
        private MediaPlaybackState _state;

        public MediaPlaybackState PlaybackState
        {
            get => _state;
            internal set
            {
                if (_state == value) return;
                _state = value;
                ThreadPool.QueueUserWorkItem(_ => PlaybackStateChanged?.Invoke(this, null!));
            }
        }

        public TimeSpan Position { get; set; }

        public TimeSpan NaturalDuration { get; internal set; }

        public event TypedEventHandler<MediaPlaybackSession, object>? PlaybackStateChanged;
    }

    public sealed class MediaPlayer
    {
        private static readonly HttpClient _http = new();
        private static readonly TimeSpan _tick = TimeSpan.FromMilliseconds(250);
        private readonly Timer _timer;
        private MediaPlaybackList? _list;
        private MediaPlaybackItem? _opened;
        private bool _ready;
        private bool _playing;

        public MediaPlayer() => _timer = new Timer(_ => Tick(), null, _tick, _tick);

        /// <summary>
        /// Stored only: setting Source never starts playback here, whereas the real player starts
        /// by itself once the media is loaded when AutoPlay is true.
        /// </summary>
        public bool AutoPlay { get; set; }

        /// <summary>
        /// Stored only, since nothing is heard; on the real player it sets the output volume from 0
        /// to 1.
        /// </summary>
        public double Volume { get; set; } = 1;

        public MediaPlaybackSession PlaybackSession { get; } = new();

        public MediaPlaybackCommandManager CommandManager { get; } = new();

        public IMediaPlaybackSource? Source
        {
            get => _list;
            set
            {
                _list = value as MediaPlaybackList;
                if (_list != null) _list.CurrentItemChanged += (_, _) => OnItemChanged();
            }
        }

        public void Play()
        {
            _playing = true;
            if (_list?.CurrentItem is not { } item) return;
            if (_opened != item)
            {
                _opened = item;
                _ready = false;
                PlaybackSession.NaturalDuration = TimeSpan.Zero;
                PlaybackSession.PlaybackState = MediaPlaybackState.Opening;
                _ = OpenAsync(item);
                return;
            }
            // Until the item has opened it stays opening; OpenAsync moves it on to playing.
            PlaybackSession.PlaybackState = _ready ? MediaPlaybackState.Playing : MediaPlaybackState.Opening;
        }

        public void Pause()
        {
            _playing = false;
            if (PlaybackSession.PlaybackState != MediaPlaybackState.None)
                PlaybackSession.PlaybackState = MediaPlaybackState.Paused;
        }

        private void OnItemChanged()
        {
            PlaybackSession.Position = TimeSpan.Zero;
            // A new item goes on playing while the player is asked to play (also after an item failed).
            if (_playing) Play();
        }

        private async Task OpenAsync(MediaPlaybackItem item)
        {
            TimeSpan? duration;
            try
            {
                using var response = await _http.GetAsync(item.Source.Uri, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                await using var stream = await response.Content.ReadAsStreamAsync();
                var header = new byte[4096];
                var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false);
                duration = WavDuration(header.AsSpan(0, read)) ?? Mp4Duration(header.AsSpan(0, read));
            }
            catch
            {
                if (_opened != item) return;
                _opened = null;
                PlaybackSession.PlaybackState = MediaPlaybackState.None;
                _list?.RaiseItemFailed();
                return;
            }
            if (_opened != item) return;
            _ready = true;
            // A format that neither header reader recognises leaves NaturalDuration at zero, so
            // Tick never reaches an end and the item plays on forever, unlike the real player,
            // which moves on when the media ends.
            PlaybackSession.NaturalDuration = duration ?? TimeSpan.Zero;
            if (PlaybackSession.PlaybackState == MediaPlaybackState.Opening)
                PlaybackSession.PlaybackState = MediaPlaybackState.Playing;
        }

        private void Tick()
        {
            var session = PlaybackSession;
            if (session.PlaybackState != MediaPlaybackState.Playing) return;
            session.Position += _tick;
            if (session.NaturalDuration > TimeSpan.Zero && session.Position >= session.NaturalDuration
                && _list?.MoveNext() == null)
            {
                // The end of the last item with no repeat: playback stops there.
                session.Position = session.NaturalDuration;
                _playing = false;
                session.PlaybackState = MediaPlaybackState.Paused;
            }
        }

        /// <summary>Duration of an MP4 stream whose movie header (moov/mvhd) comes first: its duration over its time scale.</summary>
        private static TimeSpan? Mp4Duration(ReadOnlySpan<byte> h)
        {
            var i = h.IndexOf("mvhd"u8);
            if (i < 4 || h.Length < i + 36) return null;
            var v1 = h[i + 4] == 1;
            var scale = BinaryPrimitives.ReadUInt32BigEndian(h.Slice(i + (v1 ? 24 : 16), 4));
            var duration = v1 ? BinaryPrimitives.ReadUInt64BigEndian(h.Slice(i + 28, 8)) : BinaryPrimitives.ReadUInt32BigEndian(h.Slice(i + 20, 4));
            return scale > 0 ? TimeSpan.FromSeconds((double)duration / scale) : null;
        }

        /// <summary>Duration of a RIFF/WAVE stream: the data chunk's size over the format's byte rate.</summary>
        private static TimeSpan? WavDuration(ReadOnlySpan<byte> h)
        {
            if (h.Length < 12 || !h[..4].SequenceEqual("RIFF"u8) || !h[8..12].SequenceEqual("WAVE"u8)) return null;
            int byteRate = 0;
            for (var i = 12; i + 8 <= h.Length;)
            {
                var size = BitConverter.ToInt32(h.Slice(i + 4, 4));
                if (h.Slice(i, 4).SequenceEqual("fmt "u8) && i + 16 <= h.Length) byteRate = BitConverter.ToInt32(h.Slice(i + 16, 4));
                if (h.Slice(i, 4).SequenceEqual("data"u8))
                    return byteRate > 0 ? TimeSpan.FromSeconds((double)(uint)size / byteRate) : null;
                i += 8 + size + (size & 1);
            }
            return null;
        }
    }
}
