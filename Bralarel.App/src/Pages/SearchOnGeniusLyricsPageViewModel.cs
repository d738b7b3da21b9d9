/*
 * Looks up lyrics matches for one track through the API bridge and attaches the chosen match's id
 * to that track in the music library. Search and SelectResult each start a background task that
 * holds a working scope from IsWorkingService while it runs. Results is bound to the page, so it
 * is only changed on the main thread. After a successful selection, an update message for the
 * track is sent and the page navigates back one level. Track must be set before either command
 * runs, since both read it.
 */
using Bralarel.App.Models;
using Bralarel.App.Services;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Helpers;
using Cloud.Dralenex.Shared.Maui.Models;
using Cloud.Dralenex.Shared.Maui.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MauiIcons.Material.Outlined;
using System.Collections.ObjectModel;

namespace Bralarel.App.Pages;

partial class SearchOnGeniusLyricsPageViewModel : ObservableObject
{
    private readonly GlobalStateService _globalStateService;
    private readonly ApiBridgeClient _apiBridgeClient;
    private readonly MusicLibraryClient _musicLibraryClient;
    private readonly IMessenger _messenger;
    private readonly IsWorkingService _isWorkingService;

    [ObservableProperty]
    public partial Track Track { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<BaseItem> Results { get; set; } = [];

    [ObservableProperty]
    public partial List<DynamicCommand> Commands { get; set; }

    public SearchOnGeniusLyricsPageViewModel(GlobalStateService globalStateService, IMessenger messenger, IsWorkingService isWorkingService)
    {
        _globalStateService = globalStateService;
        _isWorkingService = isWorkingService;

        // Both clients share one HttpClient and copy the server URL and API key from global state
        // at construction, so later changes there are not seen by this instance.
        var httpClient = new HttpClient();
        _apiBridgeClient = new ApiBridgeClient(_globalStateService.ServerUrl, httpClient) { ApiKey = _globalStateService.ApiKey };
        _musicLibraryClient = new MusicLibraryClient(_globalStateService.ServerUrl, httpClient) { ApiKey = _globalStateService.ApiKey };
        _messenger = messenger;

        // SelectResultCommand is generated from the RelayCommand attribute on SelectResult, so
        // this per-item command passes the result item to SelectResult.
        this.Commands = [
            new()
            {
                DisplayName = "actions.chooseThis".Localize(),
                Command = this.SelectResultCommand,
                Icon = MaterialOutlinedIcons.Check
            }
        ];
    }

    [RelayCommand]
    public void Search()
    {
        // The command returns at once and the search runs off the UI thread.
        Task.Run(this.SearchAsync);
    }

    private async Task SearchAsync()
    {
        using var ws = _isWorkingService.GetWorkingScope();

        var tracks = await _apiBridgeClient
            .SearchTrackByArtistAndTitleAsync(this.Track.Title, this.Track.ArtistName)
            .RetryAndSwallowException("messages.errorWhileSearching");

        // A null result leaves the previous results on screen unchanged.
        if (tracks is not null)
        {
            // The results are bound, so they are replaced on the main thread.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                this.Results.Clear();
                foreach (var track in tracks)
                {
                    this.Results.Add(new BaseItem()
                    {
                        Title = track.Full_title,
                        PreviewImageUrl = track.Song_art_image_url,
                        Id = Convert.ToString(track.Id)
                    });
                }
            });
        }
    }

    [RelayCommand]
    public void SelectResult(BaseItem item)
    {
        Task.Run(async () => { await SelectResultAsync(item); });
    }

    private async Task SelectResultAsync(BaseItem item)
    {
        using var ws = _isWorkingService.GetWorkingScope();

        // Only a true result sends the update and leaves the page; otherwise the user stays on the
        // results.
        if (await _musicLibraryClient
            .SetGeniusLyricsIdAsync(this.Track.Id, Convert.ToInt32(item.Id))
            .RetryAndSwallowException("messages.errorWhileSettingGeniusLyricsId"))
        {
            _messenger.Send(new ItemEventMessage<Track>(this.Track, ItemEventType.Update));

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await Shell.Current.GoToAsync("../");
            });
        }
    }
}
