/*
 * Keeps a paged, filterable list of movies from the movie library server. It loads pages into a
 * bound collection and offers per-item open, remove and mark-as-seen/not-seen actions. Each action
 * calls the server, then broadcasts an ItemEventMessage. This view model also listens for that
 * message: an Update reloads one row and a Delete removes it from Items. Server calls run off the
 * UI thread, and changes to the list are passed to the main thread. One semaphore keeps page loads
 * in order.
 */
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

using NLog;

using Bralarel.Client;

using Bralarel.App.Services;
using System.Net.Http;
using CommunityToolkit.Mvvm.Messaging;
using Bralarel.App.Models;
using Cloud.Dralenex.Shared.Maui.Services;
using Cloud.Dralenex.Shared.Maui.Helpers;
using System.Collections.Generic;
using Cloud.Dralenex.Shared.Maui.Models;
using Bralarel.App.Views;
using Cloud.Dralenex.Shared.Shared.Helpers;
using System.Linq;

namespace Bralarel.App.Pages;

internal partial class MoviesPageViewModel : ObservableObject
{
    private readonly Logger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Number of rows asked for per page; with 20, three loads fill rows 0 to 59.
    /// </summary>
    private readonly int _pageSize = 20;
    /// <summary>
    /// View names offered as checkboxes in the filter; their selection is sent joined as the views
    /// argument of every list query.
    /// </summary>
    private readonly static List<string> _availableViews = ["not-seen", "not-scraped", "published"];
    private readonly GlobalStateService _globalStateService;
    private readonly MovieLibraryClient _movieLibraryClient;
    private readonly IMessenger _messenger;
    private readonly IsWorkingService _isWorkingService;

    /// <summary>
    /// It is the paginated result that give us the next page
    /// </summary>
    private int _nextPageNumber = 0;
    /// <summary>
    /// Counts one, so only one LoadItemsPageAsync runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    [ObservableProperty]
    private ObservableCollection<BaseItem> items = [];
    [ObservableProperty]
    private List<DynamicCommand> commands;
    /// <summary>
    /// Starts with only "not-seen" checked; LoadState later merges any stored filter state on top
    /// of these defaults.
    /// </summary>
    [ObservableProperty]
    private LibraryFilterBoxModel filter = new("MoviesPageViewModel") 
    {
        Views = [.. _availableViews.Select(o => new CheckBoxExtendedModel(o) { IsChecked = o == "not-seen" })],
        ShowInitials = false,
        ShowText = false,
    };

    public MoviesPageViewModel(
        GlobalStateService globalStateService,
        IMessenger messenger,
        IsWorkingService isWorkingService)
    {
        _globalStateService = globalStateService;
        _isWorkingService = isWorkingService;
        HttpClient httpClient = new();

        // The server URL and API key are read once here, so this client keeps the values current
        // at construction.
        _movieLibraryClient = new MovieLibraryClient(_globalStateService.ServerUrl, httpClient)
        {
            ApiKey = _globalStateService.ApiKey,
        };

        _messenger = messenger;
        // Every ItemEventMessage<Movie> sent through this messenger reaches this handler,
        // including the ones this class sends after a remove or mark action.
        _messenger.Register<ItemEventMessage<Movie>>(this, (_, m) =>
        {
            _logger.Debug($"--> _messenger message received {m.EventType}");
            switch (m.EventType)
            {
                case ItemEventType.Update:
                {
                    // Started without awaiting, so the handler returns at once while the row is
                    // fetched again.
                    _ = ReloadSingleItemAsync(m.Item).ConfigureAwait(false);
                     break;
                }
                case ItemEventType.Delete:
                {
                    // Removes by item identity, so this only works when the message carries the
                    // same instance that is in Items.
                    Items.Remove(m.Item);
                    break;
                }
            }
            _logger.Debug($"<-- _messenger message received {m.EventType}");
        });

        Commands =
        [
            new DynamicCommand() { DisplayName = LocalizeHelper.Localize("actions.open"), Command = OpenMovieCommand, Icon = MauiIcons.Material.Outlined.MaterialOutlinedIcons.Open_in_browser, Color = KnownColors.Default },
            new DynamicCommand() { DisplayName = LocalizeHelper.Localize("actions.markAsSeen"), Command = MarkAsSeenCommand, Icon = MauiIcons.Material.Outlined.MaterialOutlinedIcons.Event_available, IsVisibleFunc = item => item is Movie movie && movie.ProgressPercent < .99 },
            new DynamicCommand() { DisplayName = LocalizeHelper.Localize("actions.markAsNotSeen"), Command = MarkAsNotSeenCommand, Icon = MauiIcons.Material.Outlined.MaterialOutlinedIcons.Event_busy, IsVisibleFunc = item => item is Movie movie && movie.ProgressPercent >= .99 },
            new DynamicCommand() { DisplayName = LocalizeHelper.Localize("actions.remove"), Command = RemoveCommand, Icon = MauiIcons.Material.Outlined.MaterialOutlinedIcons.Delete, Color = KnownColors.Error },
        ];

        // Filter state must be merged before the first load, so the first query uses the stored
        // filter and not the defaults.
        _ = Task.Run(async () =>
        {
            LoadState();
            await LoadItemsPageAsync(true);
        });
    }

    private void LoadState()
    {
        Filter.MergeFromStorage();
    }

    [RelayCommand]
    public void LoadItemsPage(bool reset = false)
    {
        _ = Task.Run(async () =>
        {
            await LoadItemsPageAsync(reset);
        });
    }

    private async Task LoadItemsPageAsync(bool reset = false)
    {
        // One load at a time: a second request waits for the one under way, so it asks for the
        // next page, and a reset never meets the rows of an older load.
        await _loadLock.WaitAsync();
        try
        {
            // reset can be used to restart the list from the first page
            _logger.Trace($"LoadItemsPageAsync reset: {reset} _nextPageNumber: {_nextPageNumber}.");

            // Clearing and rewinding to page 0 inside the lock means rows from an earlier load
            // cannot be added after the clear.
            if (reset)
            {
                await MainThread.InvokeOnMainThreadAsync(Items.Clear);
                _nextPageNumber = 0;
            }

            // The working scope covers the request and the list update, and ends when the try
            // block is left.
            using var _ = _isWorkingService.GetWorkingScope();

            // Page numbers start at 0; the same Filter.Text, views and tags are sent on every
            // page, so the filter must not change between pages of one list.
            MoviePageable? result = await TaskHelper.RetryAndSwallowException(
                _movieLibraryClient.ContentItemsListAsync(_nextPageNumber, _pageSize, null, Filter.Text, Filter.JoinedSelectedViews, null, null, null, null, null, Filter.JoinedSelectedTags(), null),
                "messages.errorWhileLoadingItems");

            // A null result leaves _nextPageNumber unchanged, so the next request asks for the
            // same page again.
            if (result is null)
            {
                return;
            }

            // Advanced before the rows are added, so after the first success the next request asks
            // for page 1.
            _nextPageNumber++;

            // The list is filled on the main thread that it binds from.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                foreach (Movie movie in result.CurrentPage)
                {
                    Items.Add(movie);
                }
            });

            // Not awaited, so the initials list may be replaced after the lock is released; each
            // load replaces it with the initials from the latest response.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Filter.Initials.Clear();
                foreach (string initial in result.Initials)
                    Filter.Initials.Add(initial);
            });
        }
        finally
        {
            _loadLock.Release();
        }
    }

    [RelayCommand]
    public void Reload()
    {
        _ = Task.Run(ReloadAsync);
    }

    private async Task ReloadAsync()
    {
        await LoadItemsPageAsync(true);
    }

    [RelayCommand]
    public void FilterChanged()
    {
        // Saved before reloading, so the next LoadState finds this filter.
        Filter.SaveToStorage();

        // Resets to page 0, because loaded pages were queried with the old filter.
        LoadItemsPage(true);
    }

    [RelayCommand]
    public void OpenMovie(Movie movie)
    {
        if (movie is not null)
        {
            // The movie is passed to the "movieviewer" route under the key "movie".
            MainThread.BeginInvokeOnMainThread(async () => await Shell.Current.GoToAsync("movieviewer", true, new Dictionary<string, object> { { "movie", movie } }));
        }
    }

    [RelayCommand]
    public void Remove(Movie movie)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // The server is only called after the user accepts the dialog; declining does nothing.
            if (await NotificationHelper.ShowAcceptDeclineDialog("ui.pleaseConfirm", $"messages.doYouConfirmRemovalSimple", "ui.yes", "ui.no"))
            {

                if (await TaskHelper.RetryAndSwallowException(
                    _movieLibraryClient.ContentItemRemoveAsync(movie.Id),
                    "messages.errorWhileRemovingItem"))
                {
                    // The row is not removed here; the Delete message, handled in the constructor,
                    // removes it from Items.
                    _messenger.Send(new ItemEventMessage<Movie>(movie, ItemEventType.Delete));
                }
            }
        });
    }

    [RelayCommand]
    public void MarkAsSeen(Movie movie)
    {
        _ = Task.Run(async () =>
        {
            await MarkAsSeenAsync(movie);
        });
    }

    private async Task MarkAsSeenAsync(Movie movie)
    {
        await MarkAs(movie, true);
    }

    [RelayCommand]
    public void MarkAsNotSeen(Movie movie)
    {
        _ = Task.Run(async () =>
        {
            await MarkAsNotSeenAsync(movie);
        });
    }

    private async Task MarkAsNotSeenAsync(Movie movie)
    {
        await MarkAs(movie, false);
    }

    /// <summary>
    /// The boolean goes straight to the server as the seen state; on success an Update message
    /// makes the list fetch the row again.
    /// </summary>
    private async Task MarkAs(Movie movie, bool read)
    {
        if (await TaskHelper.RetryAndSwallowException(
            _movieLibraryClient.ContentItemMarkAsAsync(movie.Id, read),
            "messages.errorWhileMarkingItem"))
        {
            _messenger.Send(new ItemEventMessage<Movie>(movie, ItemEventType.Update));
        }
    }

    [RelayCommand]
    public void ReloadSingleItem(Movie movie)
    {
        _ = Task.Run(async () =>
        {
            await ReloadSingleItemAsync(movie);
        });
    }

    private async Task ReloadSingleItemAsync(Movie movie)
    {
        _logger.Debug("--> ReloadSingleItem");
        // Asks for page 0 of size 1 with the current text and views plus this movie's id, so an
        // empty page means the movie no longer matches the filter.
        MoviePageable? result = await TaskHelper.RetryAndSwallowException(
            _movieLibraryClient.ContentItemsListAsync(0, 1, null, Filter.Text, Filter.JoinedSelectedViews, null, null, null, null, null, null, null, null, movie.Id, null),
            "messages.errorWhileLoadingItems");
        if (result != null)
        {
            _logger.Trace("--> ReloadSingleItem apply result");
            _logger.Trace("movie.Id == " + movie.Id);
            int i = Items.FindIndex(o => o.Id == movie.Id);
            _logger.Trace($"i == {i}");
            // A movie that is not in the list (index -1) is left out and not inserted.
            if (i > -1)
            {
                if (result.CurrentPage.Count == 0)
                {
                    Items.RemoveAt(i);
                    _logger.Trace("Item removed");
                }
                else
                {
                    movie = result.CurrentPage[0];
                    // The instance from the server replaces the old one at the same index, so
                    // later messages must carry this new instance for Delete to find it.
                    Items[i] = movie;
                    _logger.Trace("Item updated");
                }
            }
            _logger.Trace("<-- ReloadSingleItem apply result");
        }
        _logger.Debug("<-- ReloadSingleItem");
    }

    [RelayCommand]
    public void RemainingItemsThresholdReached()
    {
        // No reset: this takes the next page and appends it, waiting on the lock if a load is
        // already running.
        _ = Task.Run(async () =>
        {
            await LoadItemsPageAsync();
        });
    }
}
