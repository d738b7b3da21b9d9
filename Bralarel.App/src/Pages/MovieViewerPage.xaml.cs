/*
 * Shows a single movie: Shell navigation hands the page a "movie" query value, the page stores it
 * on its view model, and the view model derives the title and stream URL from it. Removal asks the
 * user to confirm, calls the library client with retries, then on success broadcasts a delete
 * message and navigates back.
 */
using Bralarel.App.Services;
using Bralarel.Client;
using Cloud.Dralenex.Shared.Maui.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Bralarel.App.Models;
using Cloud.Dralenex.Shared.Maui.Services;
using Cloud.Dralenex.Shared.Shared.Helpers;
using Microsoft.Maui.ApplicationModel;

namespace Bralarel.App.Pages;

internal partial class MovieViewerPage : ContentPage, IQueryAttributable
{
    public MovieViewerPageViewModel DefaultViewModel { get; set; }

    public MovieViewerPage(MovieViewerPageViewModel defaultViewModel)
    {
        DefaultViewModel = defaultViewModel;

        InitializeComponent();
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Passes the current movie as the fallback value, and a value of another type under
        // "movie" makes the cast throw.
        DefaultViewModel.CurrentMovie = (Movie?)IDictionaryHelper.GetValueByKeyOrDefault<string, object>(query, "movie", DefaultViewModel.CurrentMovie!);
    }
}

internal partial class MovieViewerPageViewModel : ObservableObject
{
    private readonly GlobalStateService _globalStateService;
    private readonly MovieLibraryClient _movieLibraryClient;
    private readonly RemoteResourceCacheService _remoteResourceCacheService;
    private readonly IMessenger _messenger;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageTitle))]
    [NotifyPropertyChangedFor(nameof(StreamUrl))]
    public partial Movie? CurrentMovie { get; set; }
    public string PageTitle => CurrentMovie?.Title ?? "";
    /// <summary>
    /// Read on each access; with no movie, concatenating null adds nothing and the result is just
    /// the server URL.
    /// </summary>
    public string StreamUrl => _globalStateService.ServerUrl + CurrentMovie?.RawStreamUrl;

    [RelayCommand]
    public void RemoveMovie()
    {
        // The dialog is dispatched to the main thread, so the command returns before the user
        // answers.
        MainThread.BeginInvokeOnMainThread(async () => {
            var yes = await NotificationHelper.ShowAcceptDeclineDialog(
                "ui.pleaseConfirm",
                "messages.doYouConfirmMovieRemoval",
                "ui.yes",
                "ui.no");

            if (yes)
            {
                bool success = await TaskHelper.RetryAndSwallowException(
                    _movieLibraryClient.ContentItemRemoveAsync(CurrentMovie!.Id),
                    "messages.errorWhileRemovingItem");

                // The delete message is sent only when removal succeeded, so lists keep a movie
                // that is still on the server.
                if (success)
                    _messenger.Send(new ItemEventMessage<Movie>(CurrentMovie!, ItemEventType.Delete));

                // On failure the page stays open; on success it pops two levels of navigation.
                if (success)
                    await Shell.Current.GoToAsync("../../", true);
            }
        });
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this client is ready when the library
    /// client is built there.
    /// </summary>
    private readonly HttpClient _httpClient = new();

    public MovieViewerPageViewModel(GlobalStateService globalStateService, RemoteResourceCacheService remoteResourceCacheService, IMessenger messenger)
    {
        _remoteResourceCacheService = remoteResourceCacheService;
        _globalStateService = globalStateService;
        _messenger = messenger;
        // Server URL and API key are copied into the client once here, unlike StreamUrl, which
        // rereads ServerUrl each time.
        _movieLibraryClient = new(_globalStateService.ServerUrl, _httpClient) { ApiKey = _globalStateService.ApiKey };
    }
}
