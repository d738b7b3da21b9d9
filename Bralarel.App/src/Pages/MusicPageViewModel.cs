/*
 * Backs the music page: it loads tracks from the library server under the page's filter, mirrors
 * them into the music player's playlist, and offers commands to play, rate, download, share and
 * navigate from a track. The constructor wires player events, a one-second progress timer and
 * messenger updates, then on a background task restores stored state, loads tracks and loads
 * artist/album tags in that order, so the first query already uses the saved filter. Network calls
 * run off the UI thread, while changes to Tracks, the playlist and save/share UI are sent back to
 * the main thread. Tracks and the player playlist are kept aligned by track Id.
 */
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Helpers;
using Cloud.Dralenex.Shared.Maui.Services;
using Cloud.Dralenex.Shared.Shared.Helpers;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Bralarel.App.Services;
using System.Collections.ObjectModel;
using System.Diagnostics;
using Bralarel.App.Models;
using Bralarel.App.Views;
using Microsoft.Maui.Storage;

namespace Bralarel.App.Pages;

internal partial class MusicPageViewModel : ObservableObject
{
    /// <summary>
    /// View keys offered as filter checkboxes; only "exclude-low-rated" starts checked, and stored
    /// filter state may override that in LoadState.
    /// </summary>
    private static readonly List<string> _availableViews = ["exclude-low-rated", "only-high-rated"];

    private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The string passed to the model is the storage key its MergeFromStorage and SaveToStorage
    /// calls work under.
    /// </summary>
    [ObservableProperty]
    public partial LibraryFilterBoxModel Filter { get; set; } = new LibraryFilterBoxModel("MusicPageViewModel")
    {
        Views = [
            .._availableViews.Select(o => new CheckBoxExtendedModel(o)
            {
                IsChecked = o == "exclude-low-rated",
            })
        ],
        ShowInitials = false,
        ShowText = false,
    };
    /// <summary>
    /// Backing field for Volume; it starts at 0, which matters for LoadState below.
    /// </summary>
    private double _volume;
    /// <summary>
    /// Set while AppendTracksAsync runs, so repeated LastTrackReached events don't start
    /// overlapping appends.
    /// </summary>
    private bool _isAppendingTracks;

    private readonly GlobalStateService _globalStateService;
    private readonly MusicLibraryClient _musicLibraryClient;
    private readonly IFileSaver _fileSaver;
    private readonly IMessenger _messenger;
    private readonly IsWorkingService _isWorkingService;
    private readonly IMusicPlayer _musicPlayer;

    [ObservableProperty]
    public partial ObservableCollection<Track>? Tracks { get; set; }

    [ObservableProperty]
    public partial Track? CurrentTrack { get; set; }

    /// <summary>
    /// Hand-written rather than generated so that each real change is also pushed to the player and
    /// persisted; assigning the same value does nothing at all.
    /// </summary>
    public double Volume
    {
        get => _volume;
        set
        {
            if (_volume != value)
            {
                _volume = value;
                _musicPlayer.Volume = value;
                BaseStateService.SetToStorage("MusicPageViewModel.Volume", _volume);
                OnPropertyChanged(nameof(Volume));
            }
        }
    }

    [ObservableProperty]
    public partial double CurrentTrackProgress { get; set; }

    [ObservableProperty]
    public partial bool CurrentTrackIsPaused { get; set; } = true;

    public MusicPageViewModel(GlobalStateService globalStateService, IFileSaver fileSaver, IMessenger messenger, IsWorkingService isWorkingService, IMusicPlayer musicPlayer)
    {
        _fileSaver = fileSaver;
        _messenger = messenger;
        _globalStateService = globalStateService;
        _isWorkingService = isWorkingService;
        _musicPlayer = musicPlayer;
        // Maps the player's current Id back to a Track: first from the loaded list, else the old
        // CurrentTrack if it has the same Id (it may have left the list), else null. Progress
        // restarts at 0 for each change.
        _musicPlayer.CurrentTrackChanged += (_, id) =>
        {
            CurrentTrack = id == null
                ? null
                : Tracks?.FirstOrDefault(o => o.Id == id) ?? (CurrentTrack?.Id == id ? CurrentTrack : null);
            CurrentTrackProgress = 0;
        };
        _musicPlayer.IsPlayingChanged += (_, isPlaying) =>
        {
            CurrentTrackIsPaused = !isPlaying;
        };
        // When the playlist runs out, more tracks are fetched under the same filter and added at
        // the end; the call is not awaited.
        _musicPlayer.LastTrackReached += (_, _) =>
        {
            _ = Task.Run(AppendTracksAsync);
        };
        // The timer is created on the main thread; returning true from the callback keeps it
        // firing every second for the view model's lifetime.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            Application.Current!.Dispatcher.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                UpdateTrackProgress();
                return true;
            });
        });
        // Only Update events lead to a reload of that one track; other event types are just
        // logged.
        _messenger.Register<ItemEventMessage<Track>>(this, async (_, m) =>
        {
            _logger.Debug($"--> _messenger message received {m.EventType}");
            if (m.EventType == ItemEventType.Update)
            {
                await ReloadSingleItemAsync(m.Item);
            }
            _logger.Debug($"<-- _messenger message received {m.EventType}");
        });
        // One client is built per view model from the server URL and API key read at construction
        // time; later changes to the global state are not seen by it.
        _musicLibraryClient = new MusicLibraryClient(_globalStateService.ServerUrl, new HttpClient())
        {
            ApiKey = _globalStateService.ApiKey,
        };
        _ = Task.Run(async () =>
        {
            // State must come first: LoadTracksAsync reads Filter, which LoadState merges from
            // storage.
            LoadState();
            await LoadTracksAsync();
            await LoadTagsAsync();
        });
    }

    /// <summary>
    /// Restores volume and filter. Volume is also set on the player directly because, when the
    /// stored value equals the current 0, the Volume setter skips its update.
    /// </summary>
    private void LoadState()
    {
        using var ws = _isWorkingService.GetWorkingScope();
        Volume = BaseStateService.GetFromStorage("MusicPageViewModel.Volume", 0d);
        _musicPlayer.Volume = Volume;
        Filter.MergeFromStorage();
    }

    /// <summary>
    /// Exposed as an Action so a view can call it without going through the command.
    /// </summary>
    public Action LoadTracksAction => LoadTracks;

    [RelayCommand]
    public void LoadTracks()
    {
        _ = Task.Run(LoadTracksAsync);
    }

    /// <summary>
    /// Fetches tracks matching the filter and replaces both Tracks and the player playlist. A null
    /// result (load failed) leaves the current list and playlist as they are.
    /// </summary>
    private async Task LoadTracksAsync()
    {
        using var ws = _isWorkingService.GetWorkingScope();
        // Tag index 0 feeds artist names and index 1 album names, matching the two tag levels
        // built in LoadTagsAsync.
        var tracks = await Cloud.Dralenex.Shared.Maui.Helpers.TaskHelper.RetryAndSwallowException(_musicLibraryClient.TracksAsync(
            views: Filter.JoinedSelectedViews,
            includeArtistNames: Filter.JoinedSelectedTags(0),
            includeAlbumNames: Filter.JoinedSelectedTags(1),
            onlyWithVideo: true
        ), "messages.errorWhileLoadingItems");
        if (tracks != null)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // A new collection is built and assigned in one step, so the UI sees one property
                // change instead of an event per added track.
                var collection = new ObservableCollection<Track>();
                foreach (var t in tracks)
                {
                    collection.Add(t);
                }
                Tracks = collection;
                _musicPlayer.SetPlaylist(Tracks.Select(ToPlayerItem));
            });
        }
    }

    /// <summary>
    /// Asks the server again with the same filter and appends only tracks whose Id is not already
    /// listed. Example: list holds Ids 1 and 2, server returns 2 and 3, so only 3 goes to Tracks
    /// and the player.
    /// </summary>
    private async Task AppendTracksAsync()
    {
        if (_isAppendingTracks) return;
        _isAppendingTracks = true;
        try
        {
            var tracks = await Cloud.Dralenex.Shared.Maui.Helpers.TaskHelper.RetryAndSwallowException(_musicLibraryClient.TracksAsync(
            views: Filter.JoinedSelectedViews,
            includeArtistNames: Filter.JoinedSelectedTags(0),
            includeAlbumNames: Filter.JoinedSelectedTags(1),
            onlyWithVideo: true
        ), "messages.errorWhileLoadingItems");
            if (tracks == null) return;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                var newTracks = tracks.Where(o => !Tracks.Any(t => t.Id == o.Id)).ToList();
                newTracks.ForEach(Tracks.Add);
                _musicPlayer.Append(newTracks.Select(ToPlayerItem));
            });
        }
        finally
        {
            // Cleared in finally so a failed or empty fetch does not block later appends.
            _isAppendingTracks = false;
        }
    }

    [RelayCommand]
    public void LoadTags()
    {
        _ = Task.Run(LoadTagsAsync);
    }

    /// <summary>
    /// Builds a two-level tag tree: artists sorted by name at depth 0, each with its albums sorted
    /// at depth 1. Tags are fetched only once; if any exist the method returns without a request.
    /// </summary>
    private async Task LoadTagsAsync()
    {
        using var ws = _isWorkingService.GetWorkingScope();
        if (Filter.Tags.Count > 0) return;
        var result = await Cloud.Dralenex.Shared.Maui.Helpers.TaskHelper.RetryAndSwallowException(
            _musicLibraryClient.AlbumsByArtistsAsync(),
            "messages.errorWhileLoadingArtists"
        );
        if (result != null)
        {
            Filter.Tags = result.OrderBy((o) => o.Key).Select((o) => new CheckBoxExtendedModel
            {
                Label = o.Key,
                Value = o.Key,
                Type = Bralarel.Client.BaseTypes.Tag,
                Depth = 0,
                Children = o.Value.Order().Select((c) => new CheckBoxExtendedModel
                {
                    Label = c,
                    Value = c,
                    Type = Bralarel.Client.BaseTypes.Genre,
                    Depth = 1,
                }).ToList()
            }).ToList();
            // The tag panel is shown only after a successful load.
            Filter.ShowTags = true;
        }
    }

    public Action FilterChangedAction => FilterChanged;

    [RelayCommand]
    public void FilterChanged()
        => _ = Task.Run(FilterChangedAsync);

    /// <summary>
    /// The filter is saved before reloading, so the next start restores the same selection.
    /// </summary>
    private async Task FilterChangedAsync()
    {
        Filter.SaveToStorage();
        await LoadTracksAsync();
    }

    /// <summary>
    /// UI state is set before the player call, so the page shows the track as playing at once; the
    /// CurrentTrackChanged handler will set CurrentTrack again from the player.
    /// </summary>
    [RelayCommand]
    public void PlayTrack(Track track)
    {
        CurrentTrack = track;
        CurrentTrackIsPaused = false;
        _musicPlayer.PlayItem(track.Id);
    }

    [RelayCommand]
    public void PauseTrack()
    {
        _musicPlayer.Pause();
        CurrentTrackIsPaused = true;
    }

    /// <summary>
    /// With no current track, resume falls back to playing the first listed track; with an empty
    /// list it does nothing.
    /// </summary>
    [RelayCommand]
    public void ResumeTrack()
    {
        if (CurrentTrack != null)
        {
            _musicPlayer.Play();
            CurrentTrackIsPaused = false;
        }
        else if (Tracks?.Count > 0)
        {
            PlayTrack(Tracks[0]);
        }
    }

    [RelayCommand]
    public void StopTrack()
    {
        _musicPlayer.Stop();
        CurrentTrack = null;
        CurrentTrackIsPaused = true;
    }

    /// <summary>
    /// Progress is a fraction of duration, e.g. position 30 s of 120 s gives 0.25. A zero duration
    /// gives 0 instead of dividing by zero; paused or absent tracks leave the value untouched.
    /// </summary>
    private void UpdateTrackProgress()
    {
        if (CurrentTrack == null || CurrentTrackIsPaused) return;
        var durationMs = _musicPlayer.Duration.TotalMilliseconds;
        CurrentTrackProgress = durationMs == 0 ? 0 : _musicPlayer.Position.TotalMilliseconds / durationMs;
    }

    /// <summary>
    /// The player gets an absolute URL by prefixing the server URL to the track's raw stream path.
    /// </summary>
    private MusicPlayerItem ToPlayerItem(Track track)
        => new(track.Id, _globalStateService.ServerUrl + track.RawStreamUrl, track.Title, track.ArtistName, track.AlbumName);

    [RelayCommand]
    public void DownvoteTrack(Track track)
    {
        _ = Task.Run(async () => await DownvoteTrackAsync(track));
    }

    /// <summary>
    /// Rating is -1 here and 1 in UpvoteTrackAsync; on success the track is re-read, which may drop
    /// it from the list if it no longer matches.
    /// </summary>
    private async Task DownvoteTrackAsync(Track track)
    {
        using var ws = _isWorkingService.GetWorkingScope();
        var result = await Cloud.Dralenex.Shared.Maui.Helpers.TaskHelper.RetryAndSwallowException(_musicLibraryClient.RateTrackAsync(track.Id, -1), "messages.errorWhileRating");
        if (!result) return;
        await ReloadSingleItemAsync(track);
    }

    [RelayCommand]
    public void UpvoteTrack(Track track)
    {
        _ = Task.Run(async () => await UpvoteTrackAsync(track));
    }

    private async Task UpvoteTrackAsync(Track track)
    {
        using var ws = _isWorkingService.GetWorkingScope();
        var result = await Cloud.Dralenex.Shared.Maui.Helpers.TaskHelper.RetryAndSwallowException(_musicLibraryClient.RateTrackAsync(track.Id, 1), "messages.errorWhileRating");
        if (!result) return;
        await ReloadSingleItemAsync(track);
    }

    [RelayCommand]
    public void DownloadTrack(Track track)
    {
        _ = Task.Run(async () => await DownloadTrackAsync(track));
    }

    /// <summary>
    /// Downloads the raw stream and hands it to the platform file saver; one 60-second token covers
    /// both the download and the save, and a toast reports the outcome.
    /// </summary>
    private async Task DownloadTrackAsync(Track track)
    {
        using var ws = _isWorkingService.GetWorkingScope();
        using var cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var streamUrl = _globalStateService.ServerUrl + track.RawStreamUrl;
        using var httpClient = new HttpClient();
        using var stream = await httpClient.GetStreamAsync(streamUrl, cancellationToken.Token);
        // The file saver shows UI, so it runs on the main thread. This method waits for the save,
        // so the client and the stream stay open until it has read them.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var result = await _fileSaver.SaveAsync(track.FileName, stream, cancellationToken.Token);
            if (result.IsSuccessful)
            {
                await NotificationHelper.ShowToast("messages.fileSaved");
            }
            else
            {
                await NotificationHelper.ShowToast("messages.errorWhileSavingFile");
            }
        });
    }

    [RelayCommand]
    public void ShareTrack(Track track)
    {
        _ = Task.Run(async () => await ShareTrackAsync(track));
    }

    /// <summary>
    /// Shares the track by first writing StreamUrl (not RawStreamUrl) into the cache directory,
    /// then opening the share sheet for that file on the main thread.
    /// </summary>
    private async Task ShareTrackAsync(Track track)
    {
        using var ws = _isWorkingService.GetWorkingScope();
        var cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var streamUrl = _globalStateService.ServerUrl + track.StreamUrl;
        using var httpClient = new HttpClient();
        using var stream = await httpClient.GetStreamAsync(streamUrl, cancellationToken.Token);
        var tmpFilePath = GetCacheFilePath(track.FileName);
        Directory.CreateDirectory(Microsoft.Maui.Storage.FileSystem.CacheDirectory);
        await using var tmpFileStream = File.Create(tmpFilePath);
        await stream.CopyToAsync(tmpFileStream, cancellationToken.Token);
        // Closed before sharing so the file is fully written when the share target reads it.
        tmpFileStream.Close();
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(
                new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFileRequest
                {
                    Title = "Condivisione della traccia",
                    File = new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFile(tmpFilePath),
                });
        });
    }

    /// <summary>
    /// Resolves the file name inside the cache directory and throws when the full path lands
    /// outside it, e.g. "../x.mp3". The separator is appended so a sibling such as "cache2" does
    /// not pass a prefix check for "cache".
    /// </summary>
    private static string GetCacheFilePath(string fileName)
    {
        var cacheDirectory = Path.GetFullPath(Microsoft.Maui.Storage.FileSystem.CacheDirectory);
        var filePath = Path.GetFullPath(Path.Combine(cacheDirectory, fileName));
        var cacheDirectoryWithSeparator = Path.EndsInDirectorySeparator(cacheDirectory)
            ? cacheDirectory
            : cacheDirectory + Path.DirectorySeparatorChar;
        if (!filePath.StartsWith(cacheDirectoryWithSeparator, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Invalid file name: {fileName}");
        }
        return filePath;
    }

    /// <summary>
    /// Checks only the artist tag matching the track's artist and reloads; if no tag has that
    /// label, nothing changes.
    /// </summary>
    [RelayCommand]
    public void SameArtistAs(Track track)
    {
        CheckBoxExtendedModel? artistTag = Filter.Tags?.FirstOrDefault(o => o.Label == track.ArtistName);
        if (artistTag != null)
        {
            Filter.Tags.ForEach(o =>
            {
                o.IsChecked = false;
            });
            artistTag.IsChecked = true;
            FilterChanged();
        }
    }

    /// <summary>
    /// Selects the track's artist and, inside it, only the matching album, then reloads. If the
    /// album is not found, the artist is still checked but no reload is started.
    /// </summary>
    [RelayCommand]
    public void SameAlbumAs(Track track)
    {
        CheckBoxExtendedModel? artistTag = Filter.Tags?.FirstOrDefault(o => o.Label == track.ArtistName);
        if (artistTag != null)
        {
            Filter.Tags.ForEach(o =>
            {
                o.IsChecked = false;
            });
            artistTag.IsChecked = true;
            var album = artistTag.Children?.FirstOrDefault(o => o.Label == track.AlbumName);
            if (album != null)
            {
                artistTag.Children.ForEach(o =>
                {
                    o.IsChecked = false;
                });
                album.IsChecked = true;
                FilterChanged();
            }
        }
    }

    /// <summary>
    /// Opens the track's lyrics page URL in the system browser; the URL is assumed to be set.
    /// </summary>
    [RelayCommand]
    public static void OpenOnGeniusLyrics(Track track)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            var uri = new Uri(track.GeniusLyricsPageUrl!);
            await Browser.Default.OpenAsync(uri);
        });
    }

    /// <summary>
    /// Navigates to the lyrics viewer route, passing the track as the "track" navigation parameter.
    /// </summary>
    [RelayCommand]
    public static void OpenLyricsViewer(Track track)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Shell.Current.GoToAsync("lyricsviewer", animate: true, new Dictionary<string, object>
            {
                ["track"] = track,
            });
        });
    }

    [RelayCommand]
    public static void SearchOnGeniusLyrics(Track track)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Shell.Current.GoToAsync("searchongeniuslyrics", animate: true, new Dictionary<string, object>
            {
                ["track"] = track,
            });
        });
    }

    /// <summary>
    /// Re-reads one track by Id and updates it in place. An empty result removes it from Tracks and
    /// the player; a failed request or a track no longer in the list changes nothing.
    /// </summary>
    private async Task ReloadSingleItemAsync(Track track)
    {
        var result = await Cloud.Dralenex.Shared.Maui.Helpers.TaskHelper.RetryAndSwallowException(_musicLibraryClient.TracksAsync(
            ids: track.Id
        ), "messages.errorWhileLoadingItems");
        if (result != null)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                var index = Tracks.FindIndex(o => o.Id == track.Id);
                if (index > -1)
                {
                    if (result.Count == 0)
                    {
                        Tracks.RemoveAt(index);
                        _musicPlayer.Remove(track.Id);
                    }
                    else
                    {
                        Tracks[index] = result[0];
                    }
                }
            });
            OnPropertyChanged(nameof(Tracks));
        }
    }

    [RelayCommand]
    public void ReplaceTrack(Track track)
    {
        _ = Task.Run(async () => await ReplaceTrackAsync(track));
    }

    /// <summary>
    /// Swaps the given track for the first track of page 1 under the current filter, at the same
    /// position in Tracks and in the player. The index is taken before the request, and nothing
    /// happens if the track is missing or the page is empty.
    /// </summary>
    internal async Task ReplaceTrackAsync(Track track)
    {
        var index = Tracks.FindIndex(o => o.Id == track.Id);
        var result = await Cloud.Dralenex.Shared.Maui.Helpers.TaskHelper.RetryAndSwallowException(_musicLibraryClient.TracksAsync(
            page: 1,
            views: Filter.JoinedSelectedViews,
            includeArtistNames: Filter.JoinedSelectedTags(0),
            includeAlbumNames: Filter.JoinedSelectedTags(1),
            onlyWithVideo: true
        ), "messages.errorWhileLoadingItems");
        if (index > -1 && result?.Count > 0)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                Tracks[index] = result[0];
                _musicPlayer.Replace(track.Id, ToPlayerItem(result[0]));
            });
            OnPropertyChanged(nameof(Tracks));
        }
    }
}
